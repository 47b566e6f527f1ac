/*
 * Packs two doubles, latitude then longitude, into sixteen unpadded bytes.
 */
using System.Runtime.InteropServices;

namespace VelleBex.Sim;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ApHead
{
	public double Lat;

	public double Lon;
}
