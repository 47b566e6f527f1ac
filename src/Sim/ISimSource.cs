using System;
using System.Collections.Generic;
using System.Windows;
using VelleBex.Flight;

namespace VelleBex.Sim {
	public interface ISimSource : IDisposable {
		bool Connected { get; }
		bool Paused { get; }
		string SimName { get; }
		event Action<Telemetry> Sample;
		event Action<double, double> Touchdown;
		event Action Crashed;
		event Action<bool> ConnectionChanged;
		event Action<string> Log;
		/// <summary>
		/// RequestAirport returns nothing, so its result arrives through AirportReady.
		/// ProceduresReady carries procedure lists the same way.
		/// </summary>
		event Action<List<object>> ProceduresReady;
		event Action<AirportInfo> AirportReady;
		void Start();
		bool RequestProcedures(string icao);
		void RequestAirport(string icao);
		// Tune one of the sim's COM radios.
		bool SetCom(int radio, bool stby, double mhz);
		// Which data set the simulator is actually flying on, and whether it is the one this build ships.
		object Airac();
		double LastTouchG { get; }
		double LastTouchLat { get; }
		double LastTouchLon { get; }
		double LastTouchHdg { get; }
	}
}
