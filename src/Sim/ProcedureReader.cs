/*
 * Reads an airport's departure, arrival and approach procedures through SimConnect facility data
 * and flattens them into a list of plain objects. Define must run first, registering the record
 * structs and sending the nested field layout under one definition id. Request clears state and
 * asks for one airport. Each incoming record is passed to Item, which either creates a node keyed
 * by its request id or adds leg fixes to its parent's node. Result then emits procedures in
 * arrival order, folds transitions into their parents and clears the shared state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace VelleBex.Sim {

    public sealed class ProcedureReader {
        enum Id {
            Airport = 100
        }

        public void Define(SimConnect s) {
            s.RegisterFacilityDataDefineStruct<ProcName>(SIMCONNECT_FACILITY_DATA_TYPE.DEPARTURE);
            s.RegisterFacilityDataDefineStruct<ProcName>(SIMCONNECT_FACILITY_DATA_TYPE.ARRIVAL);
            s.RegisterFacilityDataDefineStruct<ProcName>(SIMCONNECT_FACILITY_DATA_TYPE.ENROUTE_TRANSITION);
            s.RegisterFacilityDataDefineStruct<ProcName>(SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_TRANSITION);
            s.RegisterFacilityDataDefineStruct<ProcRunway>(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY_TRANSITION);
            s.RegisterFacilityDataDefineStruct<ProcApproach>(SIMCONNECT_FACILITY_DATA_TYPE.APPROACH);
            s.RegisterFacilityDataDefineStruct<ProcLeg>(SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LEG);
            s.RegisterFacilityDataDefineStruct<ProcLeg>(SIMCONNECT_FACILITY_DATA_TYPE.FINAL_APPROACH_LEG);

            // Every OPEN here has a matching CLOSE, so the list mirrors the facility hierarchy:
            // airport, then procedures, then transitions and legs.
            var order = new List<string> { "OPEN AIRPORT" };
            // Adds a leg block carrying only the fix ident and coordinates; it is used for both
            // ordinary and final approach legs.
            void WithLegs(string k) { order.Add("OPEN " + k); order.Add("FIX_ICAO"); order.Add("FIX_LATITUDE"); order.Add("FIX_LONGITUDE"); order.Add("CLOSE " + k); }
            // Builds a departure or arrival block: its name, common legs, runway transitions and
            // enroute transitions, each with its own legs.
            void Routing(string k) {
                order.Add("OPEN " + k); order.Add("NAME"); WithLegs("APPROACH_LEG");
                order.Add("OPEN RUNWAY_TRANSITION"); order.Add("RUNWAY_NUMBER"); order.Add("RUNWAY_DESIGNATOR"); WithLegs("APPROACH_LEG"); order.Add("CLOSE RUNWAY_TRANSITION");
                order.Add("OPEN ENROUTE_TRANSITION"); order.Add("NAME"); WithLegs("APPROACH_LEG"); order.Add("CLOSE ENROUTE_TRANSITION");
                order.Add("CLOSE " + k);
            }
            Routing("DEPARTURE");
            Routing("ARRIVAL");
            order.Add("OPEN APPROACH");
            order.Add("TYPE"); order.Add("SUFFIX"); order.Add("RUNWAY_NUMBER"); order.Add("RUNWAY_DESIGNATOR");
            order.Add("OPEN APPROACH_TRANSITION"); order.Add("NAME"); WithLegs("APPROACH_LEG"); order.Add("CLOSE APPROACH_TRANSITION");
            WithLegs("FINAL_APPROACH_LEG");
            order.Add("CLOSE APPROACH");
            order.Add("CLOSE AIRPORT");

            // Entries are sent in list order, so the nesting reaches SimConnect exactly as it was
            // built above.
            foreach (string name in order) s.AddToFacilityDefinition(Id.Airport, name);
        }

        public void Request(SimConnect s, string icao) {
            // Clears leftovers so records from an earlier, unfinished request are not mixed into
            // this one.
            _nodes.Clear(); _order.Clear();
            s.RequestFacilityData(Id.Airport, Id.Airport, icao, ""); 
        }

        /// Procedure node list: every procedure becomes one node with the
        /// ordered fix coordinates of its legs, and APP nodes carry the
        /// approach ident ("GPS Y 23L", "ILS X 22R") and runway.
        readonly Dictionary<uint, Node> _nodes = new Dictionary<uint, Node>();
        /// <summary>
        /// Records the order in which nodes were created, which Result follows instead of
        /// dictionary enumeration.
        /// </summary>
        readonly List<uint> _order = new List<uint>();

        sealed class Node {
            public string Kind;     // SID / STAR / APP
            public string Name = "";
            public string Runway = "";
            /// <summary>
            /// Request id of the enclosing record, used by Result to attach a transition to its
            /// procedure.
            /// </summary>
            public uint Parent;
            /// <summary>
            /// Each point is latitude, longitude and the trimmed fix ident.
            /// </summary>
            public List<object[]> Pts = new List<object[]>();
        }

        /// <summary>
        /// For example, Rwy(4, 2) gives "04R" and Rwy(22, 0) gives "22"; a zero or negative number
        /// gives "".
        /// </summary>
        internal static string Rwy(int num, int des) {
            if (num <= 0) return "";
            string d = des == 1 ? "L" : des == 2 ? "R" : des == 3 ? "C" : "";
            return num.ToString("00") + d;
        }
        /// <summary>
        /// Codes not listed here, including 6, fall back to "APP".
        /// </summary>
        static string AppType(int t) {
            switch (t) {
                case 1: return "GPS"; case 2: return "VOR"; case 3: return "NDB";
                case 4: return "ILS"; case 5: return "LOC"; case 7: return "LDA";
                case 8: return "VOR/DME"; case 9: return "NDB/DME"; case 10: return "RNAV";
                case 11: return "LOC BC"; default: return "APP";
            }
        }

        public void Item(SIMCONNECT_RECV_FACILITY_DATA d) {
            if (d.Data == null || d.Data.Length == 0) return;
            var kind = (SIMCONNECT_FACILITY_DATA_TYPE)d.Type;
            object o = d.Data[0];
            // A leg joins the node whose request id is this record's parent. Legs whose latitude
            // and longitude are both within 0.0001 degrees of zero are dropped, and a leg whose
            // parent node is not yet stored is lost.
            if (o is ProcLeg lg) {
                if (_nodes.TryGetValue(d.ParentUniqueRequestId, out var n)
                    && (Math.Abs(lg.Lat) > 0.0001 || Math.Abs(lg.Lon) > 0.0001))
                    n.Pts.Add(new object[] { Math.Round(lg.Lat, 5), Math.Round(lg.Lon, 5), (lg.Fix ?? "").Trim() });
                return;
            }
            var node = new Node { Parent = d.ParentUniqueRequestId };
            if (o is ProcName pn) {
                node.Name = (pn.Name ?? "").Trim();
                // Enroute and approach transitions also arrive as name records and become "T"
                // nodes.
                node.Kind = kind == SIMCONNECT_FACILITY_DATA_TYPE.DEPARTURE ? "SID"
                          : kind == SIMCONNECT_FACILITY_DATA_TYPE.ARRIVAL ? "STAR" : "T";
            } else if (o is ProcRunway pw) {
                node.Kind = "T"; node.Runway = Rwy(pw.Num, pw.Des); node.Name = node.Runway;
            } else if (o is ProcApproach ap) {
                node.Kind = "APP"; node.Runway = Rwy(ap.Num, ap.Des);
                // For example, type 4, suffix 'X', runway 22 and designator 2 give "ILS X 22R"; a
                // suffix outside A–Z is left out.
                node.Name = (AppType(ap.Type) + (ap.Suffix >= 'A' && ap.Suffix <= 'Z' ? " " + (char)ap.Suffix : "")
                             + " " + node.Runway).Trim();
            } else return;
            _nodes[d.UniqueRequestId] = node;
            _order.Add(d.UniqueRequestId);
        }

        /// Ordered array: SIDs, STARs and APP procedures with their ordered
        /// fix lists; transitions fold into their parent.
        public List<object> Result() {
            var byParent = new Dictionary<uint, List<object>>();
            var rwys = new Dictionary<uint, List<string>>();
            var result = new List<object>();
            // First pass: one entry for each non-transition node, with its own legs as an unnamed
            // first group.
            foreach (uint id in _order) {
                Node n = _nodes[id];
                if (n.Kind == "T") continue;
                var f = new List<object>();
                var r = new List<string>();
                if (n.Runway != "") r.Add(n.Runway);
                if (n.Pts.Count > 0) f.Add(new { n = "", f = n.Pts });
                byParent[id] = f; rwys[id] = r;
                // The entry holds the same list objects as byParent and rwys, so changes made in
                // the second pass appear in the result.
                result.Add(new { k = n.Kind, n = n.Name, r = r, f = f });
            }
            // Second pass: each transition adds its legs as a named group and its runway once. A
            // transition whose parent is not a top-level node is skipped.
            foreach (uint id in _order) {
                Node n = _nodes[id];
                if (n.Kind != "T" || !byParent.TryGetValue(n.Parent, out var f)) continue;
                if (n.Pts.Count > 0) f.Add(new { n = n.Name, f = n.Pts });
                if (n.Runway != "" && !rwys[n.Parent].Contains(n.Runway)) rwys[n.Parent].Add(n.Runway);
            }
            // State is cleared here, so a second call without a new request returns an empty list.
            _nodes.Clear(); _order.Clear();
            return result;
        }
    }
}
