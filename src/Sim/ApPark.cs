/*
 * Packs two ints, a uint and two floats into twenty unpadded bytes.
 */
using System.Runtime.InteropServices;

namespace VelleBex.Sim;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ApPark
{
	public int Type;

	public int Name;

	public uint Number;

	public float X;

	public float Z;
}
