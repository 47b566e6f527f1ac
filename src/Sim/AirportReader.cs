using System;
using System.Collections.Generic;
using Microsoft.FlightSimulator.SimConnect;
using VelleBex.Flight;

namespace VelleBex.Sim {

    /// <summary>One airport's position, runways and parking, read from the sim's facility data.</summary>
    public sealed class AirportReader {
        enum Id {
            Airport = 200
        }

        public void Define(SimConnect s) {
            s.RegisterFacilityDataDefineStruct<ApHead>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
            s.RegisterFacilityDataDefineStruct<ApRunway>(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY);
            s.RegisterFacilityDataDefineStruct<ApPark>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING);
            // Inside each block the fields follow the field order of the struct registered for it.
            var order = new[] {
                "OPEN AIRPORT", "LATITUDE", "LONGITUDE",
                "OPEN RUNWAY", "LATITUDE", "LONGITUDE", "HEADING", "LENGTH",
                "PRIMARY_NUMBER", "PRIMARY_DESIGNATOR", "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR", "CLOSE RUNWAY",
                "OPEN TAXI_PARKING", "TYPE", "NAME", "NUMBER", "BIAS_X", "BIAS_Z", "CLOSE TAXI_PARKING",
                "CLOSE AIRPORT"
            };
            foreach (string name in order) s.AddToFacilityDefinition(Id.Airport, name);
        }

        /// <summary>
        /// Replies come in the order of the requests, so the departure and arrival may be asked
        /// for back to back.
        /// </summary>
        public void Request(SimConnect s, string icao) {
            _icaos.Enqueue(icao);
            s.RequestFacilityData(Id.Airport, Id.Airport, icao, "");
        }

        readonly Queue<string> _icaos = new Queue<string>();
        ApHead? _head;
        readonly List<ApRunway> _runways = new List<ApRunway>();
        readonly List<ApPark> _parking = new List<ApPark>();

        void Clear() { _head = null; _runways.Clear(); _parking.Clear(); }

        public void Item(SIMCONNECT_RECV_FACILITY_DATA d) {
            if (d.Data == null || d.Data.Length == 0) return;
            object o = d.Data[0];
            if (o is ApHead h) _head = h;
            else if (o is ApRunway r) _runways.Add(r);
            else if (o is ApPark p) _parking.Add(p);
        }

        /// <summary>
        /// The requested airport with two ends per runway and its stands, or null when no runway
        /// came. The collected records are cleared either way.
        /// </summary>
        public AirportInfo Result() {
            var icao = _icaos.Count > 0 ? _icaos.Dequeue() : null;
            try {
                if (_runways.Count == 0) return null;
                var a = new AirportInfo { Icao = icao };
                foreach (var r in _runways) {
                    // The record gives the runway's centre; each threshold lies half the length
                    // before it in its own landing direction.
                    double half = r.Len / 2.0, cos = Math.Cos(r.Lat * Math.PI / 180), h = r.Hdg * Math.PI / 180;
                    double dLat = half * Math.Cos(h) / 111120, dLon = half * Math.Sin(h) / (111120 * cos);
                    a.Ends.Add(new RunwayEnd { Name = ProcedureReader.Rwy(r.N1, r.D1), Lat = r.Lat - dLat, Lon = r.Lon - dLon, Hdg = r.Hdg, LengthM = r.Len });
                    a.Ends.Add(new RunwayEnd { Name = ProcedureReader.Rwy(r.N2, r.D2), Lat = r.Lat + dLat, Lon = r.Lon + dLon, Hdg = (r.Hdg + 180) % 360, LengthM = r.Len });
                }
                if (_head != null) {
                    var ap = _head.Value;
                    double cos = Math.Cos(ap.Lat * Math.PI / 180);
                    // Parking offsets are metres east (X) and north (Z) of the airport's position.
                    foreach (var p in _parking)
                        a.Stands.Add(new Stand { Name = StandName(p), Lat = ap.Lat + p.Z / 111120, Lon = ap.Lon + p.X / (111120 * cos) });
                }
                return a;
            } finally { Clear(); }
        }

        /// <summary>Gate names 12 to 37 are the lettered gates A to Z: "A12"; others give the number.</summary>
        static string StandName(ApPark p) =>
            (p.Name >= 12 && p.Name <= 37 ? ((char)('A' + p.Name - 12)).ToString() : "") + p.Number;
    }
}
