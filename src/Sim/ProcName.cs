/*
 * Wraps one name marshaled inline as an eight-character fixed buffer, null terminator included.
 */
using System.Runtime.InteropServices;

namespace VelleBex.Sim;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ProcName
{
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
	public string Name;
}
