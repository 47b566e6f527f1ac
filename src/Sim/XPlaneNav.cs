using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelleBex.Flight;
using VelleBex.Web;

namespace VelleBex.Sim {
	/// <summary>Reads the sim's own nav data.</summary>
	public static class XPlaneNav {
		/// <summary>X-Plane's install root: the running sim first, else the last install
		/// recorded in Local AppData. The second source keeps a guide that starts before
		/// the sim usable.</summary>
		public static string Root() {
			// A module outside the process's reach throws here, so this attempt is only a best
			// effort before the marker file is tried.
			try {
				var p = Process.GetProcessesByName("X-Plane").FirstOrDefault();
				if (p != null) return Path.GetDirectoryName(p.MainModule.FileName);
			} catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException) { /* need elevation to read the module in */ }
			var marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "x-plane_install_12.txt");
			// The first line that names an existing directory wins; if none does, or the marker is
			// absent, the root is null.
			return File.Exists(marker) ? File.ReadLines(marker).Select(x => x.Trim()).FirstOrDefault(Directory.Exists) : null;
		}

		/// <summary>Default data, overridden file by file by Custom Data.</summary>
		static string Data(string root, string relative) {
			var custom = Path.Combine(root, "Custom Data", relative);
			// Custom Data overrides one file at a time, so each file can come from a different
			// set.
			return File.Exists(custom) ? custom : Path.Combine(root, "Resources", "default data", relative);
		}

		/// <summary>The data the sim is actually flying, and whether the bundled table still agrees.</summary>
		public static object Airac(string root) {
			var bundled = Web.Airac.Current(DateTime.UtcNow);
			string cycle = null, revision = null;
			try {
				var file = root == null ? null : Data(root, "cycle.json");
				if (file != null && File.Exists(file)) using (var d = JsonDocument.Parse(File.ReadAllText(file))) {
					cycle = d.RootElement.GetProperty("cycle").GetString();
					revision = d.RootElement.TryGetProperty("revision", out var r) ? r.GetString() : null;
				}
			} catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is KeyNotFoundException) { cycle = null; }
			return new { bundled, installed = cycle, revision, current = cycle == bundled };
		}

		/// <summary>One airport's terminal procedures, from the sim's own CIFP tables.
		/// The file is small; the nav data holding each fix's position is not, and
		/// only the lines the wanted procedures reference are kept.</summary>
		public static List<object> Procedures(string root, string icao) {
			var file = root == null ? null : Data(root, System.IO.Path.Combine("CIFP", icao + ".dat"));
			if (file == null || !File.Exists(file)) return [];
			var lines = File.ReadAllLines(file);
			// Field 4 of each CIFP line is a fix ident. Only these idents are kept from the large
			// fix and navaid files.
			var wanted = new HashSet<string>(lines.Select(x => x.Split(',')).Where(f => f.Length > 4).Select(f => f[4].Trim()));
			var fixes = new Dictionary<string, List<Fix>>();
			// Fixes first, then navaids.
			foreach (var l in File.ReadLines(Data(root, "earth_fix.dat"))) {
				var f = l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				// earth_fix columns: lat, lon, ident, then the terminal area that Point prefers.
				if (f.Length >= 5) AddFix(f[2], f[0], f[1], f[3], wanted, fixes);
			}
			// Navaid rows: 2 NDB, 3 VOR, 12 and 13 DME.
			foreach (var l in File.ReadLines(Data(root, "earth_nav.dat"))) {
				var f = l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				// Navaid rows put lat and lon in fields 1–2, the ident in 7 and the terminal area
				// in 8.
				if (f.Length >= 10 && (f[0] == "2" || f[0] == "3" || f[0] == "12" || f[0] == "13")) AddFix(f[7], f[1], f[2], f[8], wanted, fixes);
			}
			return Parse(lines, icao, fixes);
		}

		/// <summary>Fold the CIFP lines into procedures, each leg resolved to a position.</summary>
		public static List<object> Parse(IEnumerable<string> lines, string icao, IDictionary<string, List<Fix>> fixes) {
			var rwys = new Dictionary<string, double[]>();
			var built = new List<Proc>();
			var by = new Dictionary<string, Proc>();
			foreach (var raw in lines) {
				int i = raw.IndexOf(':');
				if (i < 0) continue;
				var head = raw.Substring(0, i);
				// A runway's threshold.
				if (head == "RWY") {
					var rw = Runway(raw.Substring(i + 1));
					// The key is the text between ':' and the first comma, e.g. RW27L. Runway()
					// succeeds only when a comma follows the ';', so that comma exists.
					if (rw != null) rwys[raw.Substring(i + 1).Substring(0, raw.IndexOf(',') - i - 1).Trim()] = rw;
					continue;
				}
				if (head != "SID" && head != "STAR" && head != "APPCH") continue;
				var f = raw.Substring(i + 1).Split(',');
				if (f.Length < 9) continue;
				var kind = head == "APPCH" ? "APP" : head;
				var name = f[2].Trim();
				var transition = f[3].Trim();
				var fix = f[4].Trim();
				var datum = f[8];
				if (!by.TryGetValue(kind + name, out var p)) { p = new Proc { Kind = kind, Name = name }; by[kind + name] = p; built.Add(p); }
				// Non-"A" approach routes are the final route. Once a final line with 'M' in
				// column 3 of field 8 closes it, later final lines are dropped. The flagged line
				// itself is kept.
				var closed = kind == "APP" && f[1].Trim() != "A";
				if (closed && p.Closed) continue;
				// "ALL" becomes the common segment "". A runway transition such as RW09B gives
				// segment "09", while Runways still records "09B".
				var seg = transition == "ALL" ? "" : transition.StartsWith("RW", StringComparison.Ordinal) ? transition.Substring(2).TrimEnd('B') : transition;
				if (!p.Segs.TryGetValue(seg, out var legs)) { p.Segs[seg] = legs = []; p.Order.Add(seg); }
				// An empty fix adds no leg, and a fix repeated on consecutive lines is kept once.
				// Runway-flagged legs resolve only through the runway table.
				if (fix.Length > 0 && (legs.Count == 0 || legs[legs.Count - 1].Fix != fix)) legs.Add(new Leg { Fix = fix, Runway = f[6] == "P" && f[7] == "G" });
				if (closed && datum.Length > 3 && datum[3] == 'M') p.Closed = true;
				if (transition.StartsWith("RW", StringComparison.Ordinal)) Runways(p, transition.Substring(2));
			}
			// This is the first runway threshold read. It is null when the file has no RWY lines,
			// and Point then takes the first match.
			var home = rwys.Select(x => x.Value).FirstOrDefault();
			var result = new List<object>();
			foreach (var p in built) {
				var title = p.Name;
				// An approach's title is built from its ident: type, optional suffix, then runway.
				if (p.Kind == "APP") {
					var m = AppId.Match(p.Name);
					if (m.Success) {
						var type = AppTypes.TryGetValue(m.Groups[1].Value[0], out var t) ? t : "APP";
						// For example, I27L becomes "ILS 27L" and R09-Y becomes "RNAV Y 09".
						title = (type + (m.Groups[3].Success ? " " + m.Groups[3].Value : "") + " " + m.Groups[2].Value).Trim();
						p.Rw.Add(m.Groups[2].Value);
					}
				}
				// A "B" runway stands for each parallel the airport has.
				var names = new HashSet<string>(rwys.Keys);
				// Runway "27B" expands to those of 27L, 27R and 27C present as RW keys, and it
				// vanishes if none are. Other names pass through unchanged.
				var rwSet = p.Rw.SelectMany(x => x.EndsWith("B", StringComparison.Ordinal) ? "LRC".Select(c => x.Substring(0, x.Length - 1) + c).Where(y => names.Contains("RW" + y)) : new[] { x }).Distinct().ToList();
				var tr = new List<object>();
				// The common segment sorts first. OrderBy is stable, so the rest keep their
				// first-seen order.
				foreach (var seg in p.Order.OrderBy(x => x.Length == 0 ? 0 : 1)) {
					// Legs that can't be placed are dropped, and a segment left with no points is
					// omitted.
					var pts = p.Segs[seg].Select(l => Point(l, icao, home, rwys, fixes)).Where(x => x != null).ToList();
					if (pts.Count > 0) tr.Add(new { name = seg, pts });
				}
				result.Add(new { kind = p.Kind, title, rwys = rwSet, transitions = tr });
			}
			return result;
		}

		static void Runways(Proc p, string name) { if (!p.Rw.Contains(name)) p.Rw.Add(name); }

		/// <summary>Coordinates for one leg: a runway from the airport record, otherwise the fix nearest home.
		/// Several files may give the same ident; those filed under this airport win.</summary>
		static object[] Point(Leg l, string icao, double[] home, IDictionary<string, double[]> rwys, IDictionary<string, List<Fix>> fixes) {
			if (rwys.TryGetValue(l.Fix, out var rw)) return new object[] { Math.Round(rw[0], 5), Math.Round(rw[1], 5), l.Fix };
			if (l.Runway || !fixes.TryGetValue(l.Fix, out var hits) || hits.Count == 0) return null;
			var local = hits.Where(x => x.Term == icao).ToList();
			var pool = local.Count > 0 ? local : hits;
			// Distance is summed degree differences. It only ranks candidates and measures
			// nothing.
			var best = home == null ? pool[0] : pool.OrderBy(x => Math.Abs(x.Lat - home[0]) + Math.Abs(x.Lon - home[1])).First();
			return new object[] { Math.Round(best.Lat, 5), Math.Round(best.Lon, 5), l.Fix };
		}

		/// <summary>A runway record's threshold position.</summary>
		static double[] Runway(string rest) {
			int i = rest.IndexOf(';');
			if (i < 0) return null;
			var f = rest.Substring(i + 1).Split(',');
			return f.Length >= 2 && Dms(f[0].Trim(), 2, out var la) && Dms(f[1].Trim(), 3, out var lo) ? [la, lo] : null;
		}

		/// <summary>Hemisphere letter, then degrees, minutes and hundredths of seconds, e.g. N47255950.</summary>
		static bool Dms(string s, int deg, out double v) {
			v = 0;
			// Length is hemisphere + deg digits + 2 minute digits + 4 hundredths-of-second digits.
			// N47255950 gives 47 + 25/60 + 59.50/3600 ≈ 47.433194.
			if (s.Length != deg + 7 || !long.TryParse(s.Substring(1), out _)) return false;
			v = int.Parse(s.Substring(1, deg)) + int.Parse(s.Substring(1 + deg, 2)) / 60.0 + int.Parse(s.Substring(3 + deg, 4)) / 100.0 / 3600;
			// Any first letter other than S or W is taken as positive.
			if (s[0] == 'S' || s[0] == 'W') v = -v;
			return true;
		}

		/// <summary>An airport's runways and stands from X-Plane's scenery: the custom packs in
		/// scenery_packs.ini order, then Global Airports.</summary>
		public static AirportInfo Airport(string root, string icao) {
			if (root == null) return null;
			var packs = new List<string>();
			var ini = Path.Combine(root, "Custom Scenery", "scenery_packs.ini");
			// The required space after SCENERY_PACK excludes SCENERY_PACK_DISABLED lines.
			if (File.Exists(ini)) foreach (var l in File.ReadLines(ini).Where(l => l.StartsWith("SCENERY_PACK ", StringComparison.Ordinal))) {
				var p = l.Substring(13).Trim();
				if (p.Length > 0 && p[0] != '*') packs.Add(Path.Combine(root, p, "Earth nav data", "apt.dat"));
			}
			// Global Airports is added last, so any custom pack listing the airport wins.
			packs.Add(Path.Combine(root, "Global Scenery", "Global Airports", "Earth nav data", "apt.dat"));
			foreach (var f in packs.Where(File.Exists)) {
				var a = ReadAirport(File.ReadLines(f), icao);
				// A pack that has the airport but no runways falls through to the next.
				if (a != null && a.Ends.Count > 0) return a;
			}
			return null;
		}

		/// <summary>Approach idents: a type letter, the runway and an optional suffix letter.
		/// Unknown type letters fall back to APP.</summary>
		static readonly Regex AppId = new(@"^([A-Z])([0-9]{2}[LRC]?)-?([A-Z])?$");
		static readonly Dictionary<char, string> AppTypes = new() {
			['B'] = "LOC BC", ['D'] = "VOR/DME", ['G'] = "IGS", ['H'] = "RNP", ['I'] = "ILS", ['J'] = "GLS",
			['L'] = "LOC", ['N'] = "NDB", ['P'] = "GPS", ['Q'] = "NDB/DME", ['R'] = "RNAV", ['S'] = "VOR",
			['T'] = "TACAN", ['U'] = "SDF", ['V'] = "VOR", ['X'] = "LDA"};

		/// <summary>Parse the fields the plan view uses out of already opened apt.dat lines.</summary>
		public static AirportInfo ReadAirport(IEnumerable<string> lines, string icao) {
			AirportInfo ap = null;
			foreach (var raw in lines) {
				if (raw.Length < 4 || raw[0] != '1' && raw[0] != '9') continue;
				// Row codes 1, 16 and 17 open an airport, seaplane base or heliport.
				bool apt = raw[1] == ' ' && raw[0] == '1' || raw.StartsWith("16 ", StringComparison.Ordinal) || raw.StartsWith("17 ", StringComparison.Ordinal);
				if (apt) {
					// The next airport header ends the one found.
					if (ap != null) return ap;
					// Splitting into 6 parts keeps a multi-word name in the last field. a[4] is
					// the ident.
					var a = raw.Split((char[])null, 6, StringSplitOptions.RemoveEmptyEntries);
					if (a.Length >= 5 && a[4] == icao) ap = new() { Icao = icao };
					continue;
				}
				if (ap == null) continue;
				if (raw.StartsWith("100 ", StringComparison.Ordinal)) AddRunway(ap, raw);
				else if (raw.StartsWith("1300 ", StringComparison.Ordinal)) {
					// Splitting into 7 parts keeps spaces in the stand name.
					var f = raw.Split((char[])null, 7, StringSplitOptions.RemoveEmptyEntries);
					if (f.Length == 7 && Num(f[1], out var la) && Num(f[2], out var lo)) ap.Stands.Add(new Stand { Name = f[6].Trim(), Lat = la, Lon = lo });
				} else if (raw.StartsWith("99", StringComparison.Ordinal)) break;
			}
			return ap;
		}

		static bool Num(string s, out double v) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

		static void AddRunway(AirportInfo a, string line) {
			var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (f.Length < 20 || !Num(f[9], out var la1) || !Num(f[10], out var lo1) || !Num(f[18], out var la2) || !Num(f[19], out var lo2)) return;
			// Flat-earth metres from the first end; the heading points from one end to the other.
			double cos = Math.Cos(la1 * Math.PI / 180), dn = (la2 - la1) * 111120, de = (lo2 - lo1) * 111120 * cos;
			// Atan2(east, north) measures clockwise from north. Adding 360 and then taking % 360
			// maps −90 to 270.
			double len = Math.Sqrt(dn * dn + de * de), hdg = (Math.Atan2(de, dn) * 180 / Math.PI + 360) % 360;
			a.Ends.Add(new RunwayEnd { Name = f[8], Lat = la1, Lon = lo1, Hdg = hdg, LengthM = len });
			a.Ends.Add(new RunwayEnd { Name = f[17], Lat = la2, Lon = lo2, Hdg = (hdg + 180) % 360, LengthM = len });
		}

		static void AddFix(string ident, string lat, string lon, string term, HashSet<string> wanted, Dictionary<string, List<Fix>> fixes) {
			if (!wanted.Contains(ident) || !double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out var la) || !double.TryParse(lon, NumberStyles.Float, CultureInfo.InvariantCulture, out var lo)) return;
			if (!fixes.TryGetValue(ident, out var hits)) fixes[ident] = hits = [];
			// Every occurrence of an ident is kept, and Point chooses among them.
			hits.Add(new Fix { Lat = la, Lon = lo, Term = term });
		}

		public sealed class Fix { public double Lat, Lon; public string Term; }
		sealed class Leg { public string Fix; public bool Runway; }
		sealed class Proc { public string Kind, Name; public List<string> Rw = []; public bool Closed; public List<string> Order = []; public Dictionary<string, List<Leg>> Segs = []; }
	}
}
