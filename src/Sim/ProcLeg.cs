/*
 * Marshals a fix name inline in eight characters, followed by latitude and longitude doubles.
 */
using System.Runtime.InteropServices;

namespace VelleBex.Sim;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ProcLeg
{
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
	public string Fix;

	public double Lat;

	public double Lon;
}
