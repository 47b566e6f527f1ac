using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.FlightSimulator.SimConnect;

namespace VelleBex.Sim;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ProcName
{
	/// <summary>
	/// The whole record is one inline 8-byte text buffer with no length prefix.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
	public string Name;
}
