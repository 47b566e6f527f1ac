/*
 * Packs position, heading, length and four ints into forty unpadded bytes, in declared order.
 */
using System.Runtime.InteropServices;

namespace VelleBex.Sim;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ApRunway
{
	public double Lat;

	public double Lon;

	public float Hdg;

	public float Len;

	public int N1;

	public int D1;

	public int N2;

	public int D2;
}
