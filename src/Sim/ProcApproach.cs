/*
 * Packs four ints into sixteen bytes in declared order, without padding.
 */
using System.Runtime.InteropServices;

namespace VelleBex.Sim;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ProcApproach
{
	public int Type;

	public int Suffix;

	public int Num;

	public int Des;
}
