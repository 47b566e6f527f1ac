/*
 * Packs two ints into eight bytes in declared order, without padding.
 */
using System.Runtime.InteropServices;

namespace VelleBex.Sim;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ProcRunway
{
	public int Num;

	public int Des;
}
