using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using VelleBex.Flight;

namespace VelleBex.Web
{
    /// <summary>One queued ACARS write (method + path + raw JSON body), replayed on next flush if a
    /// send fails. 400-class responses are dropped by the queue (Laravel rejects range violations
    /// and state transitions the plugin can't fix; otherwise sanity-range errors would wedge every
    /// queued write forever) — 401 and transport failures propagate so a logged-out session keeps
    /// everything while offline.</summary>
    public sealed class QueueOp
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public string Body { get; set; }
    }

    /// <summary>Pilot side of the ACARS contract sent to /api/pireps. Failed writes go to a durable
    /// queue (replayed on next successful flush, persisted to disk so a crash/restart can't drop
    /// them) and the next flush replays them in order before the new write, so a transient or
    /// mid-flight write can't lose a status/log.</summary>
    public sealed class AcarsLink
    {
        private readonly AmberApi _api;
        private readonly string _file;
        private readonly List<QueueOp> _q;
        // Flush's continuations run on pool threads while the UI thread adds writes, so every
        // use of _q and its file holds this lock.
        private readonly object _lock = new object();
        private bool _busy; // overlapping clock ticks must not replay the same op concurrently
        public int Pending { get { lock (_lock) return _q.Count; } }

        /// <summary>
        /// A null queueFile keeps the queue in memory only: Load returns an empty list and Save
        /// does nothing.
        /// </summary>
        public AcarsLink(AmberApi api, string queueFile)
        {
            _api = api;
            _file = queueFile;
            _q = Load(queueFile);
        }

        private static List<QueueOp> Load(string f)
        {
            // A missing, unreadable or malformed file, or one holding JSON null, starts an empty
            // queue instead of failing construction.
            try { return (f != null && File.Exists(f)) ? (JsonSerializer.Deserialize<List<QueueOp>>(File.ReadAllText(f)) ?? new List<QueueOp>()) : new List<QueueOp>(); }
            catch { return new List<QueueOp>(); }
        }
        private void Save()
        {
            if (_file == null) return;
            // The whole queue is rewritten after every change. A failed write is swallowed, so the
            // ops stay queued in memory and reach disk with the next successful Save.
            lock (_lock) { try { File.WriteAllText(_file, JsonSerializer.Serialize(_q)); } catch { } }
        }

        /// <summary>
        /// Nothing is sent here; every write goes through the queue and only Flush delivers it. The
        /// body is serialized now, so later changes to the caller's dictionary don't alter the
        /// queued write. A null body is stored as null, so Send attaches no content.
        /// </summary>
        private void Add(string method, string path, object body)
        { lock (_lock) { _q.Add(new QueueOp { Method = method, Path = path, Body = body == null ? null : JsonSerializer.Serialize(body) }); Save(); } }

        public void Status(string id, string status) { Add("PUT", "api/pireps/" + id + "/update", new Dictionary<string, object> { { "status", status } }); }
        public void Position(string id, Dictionary<string, object> p) { Add("POST", "api/pireps/" + id + "/acars/position", new { positions = new[] { p } }); }
        /// <summary>
        /// The timestamp is formatted exactly as passed, with no zone conversion or offset, so the
        /// caller decides which clock it represents.
        /// </summary>
        public void Log(string id, string text, double lat, double lon, DateTime at)
        { Add("POST", "api/pireps/" + id + "/acars/logs", new { logs = new[] { new { log = text, lat = lat, lon = lon, at = at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) } } }); }
        public void Cancel(string id) { Add("DELETE", "api/pireps/" + id + "/cancel", null); }

        /// <summary>First non-transport rejection (a queued write under earlier different code would
        /// otherwise be retried, and swallowed, forever).</summary>
        public string LastError { get; private set; }

        /// <summary>Drain the queue in order. Returns false if offline or not signed in (the whole
        /// queue, including everything new, waits for the next attempt); a 400-class rejection is
        /// dropped and the drain continues — Laravel rejects range violations and state conflicts
        /// the plugin can't fix, and one bad op must not wedge every queued write forever. 401 and
        /// transport failures still propagate and keep the queue intact.</summary>
        public async Task<bool> Flush()
        {
            // A second caller during a drain gets false, the same answer as offline; FilePirep treats
            // both as a reason to stop.
            if (_busy) { return false; }
            _busy = true;
            try
            {
                while (Pending > 0)
                {
                    // The head op is removed only after it was delivered or dropped, so a failure
                    // leaves it first and later writes can't overtake it.
                    QueueOp op;
                    lock (_lock) op = _q[0];
                    // Any 4xx except 401 and 429 falls through to RemoveAt and the drain
                    // continues. 401, 429, 5xx, HttpRequestException and TaskCanceledException
                    // (which includes the 20 s client timeout) end the drain with false and keep
                    // the op. Any other exception type leaves Flush with the op still queued.
                    try { await _api.Send(new HttpMethod(op.Method), op.Path, op.Body).ConfigureAwait(false); }
                    catch (ApiException ex) when (ex.Status >= 400 && ex.Status < 500 && ex.Status != 401 && ex.Status != 429) { LastError = ex.Message; }
                    catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TaskCanceledException) { LastError = ex.Message; return false; }
                    // Saving after each removal means a crash mid-drain can repeat at most the one
                    // op that was delivered but not yet saved as gone.
                    lock (_lock) { _q.RemoveAt(0); Save(); }
                }
                return true;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Prefile bypasses the queue, so failures reach the caller. The response must carry
        /// data.id as a JSON string, otherwise GetProperty or GetString throws.
        /// </summary>
        public async Task<string> Prefile(Dictionary<string, object> body)
        {
            var r = await _api.SendJson(HttpMethod.Post, "api/pireps/prefile", JsonSerializer.Serialize(body)).ConfigureAwait(false);
            return r.GetProperty("data").GetProperty("id").GetString();
        }

        /// <summary>Returns the new state (4 = GRADED, 5 = DENIED) or null if unknown.</summary>
        public async Task<int?> FilePirep(string id, Dictionary<string, object> body)
        {
            // Flush first so position/log writes queued in the air beat the state-3 conflict check.
            if (!await Flush().ConfigureAwait(false)) throw new IOException("queue");
            // The /file response body is not read; the resulting state comes from a separate GET
            // of the pirep.
            await _api.SendJson(HttpMethod.Post, "api/pireps/" + id + "/file", JsonSerializer.Serialize(body)).ConfigureAwait(false);
            var r = await _api.SendJson(HttpMethod.Get, "api/pireps/" + id, null).ConfigureAwait(false);
            // Null when data.state is missing or not a number; any other number is returned as is,
            // not only 4 or 5.
            return (r.TryGetProperty("data", out var d) && d.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.Number) ? s.GetInt32() : null;
        }

        /// <summary>Lb per kg for fuel conversion in the filing body.</summary>
        private const double KgToLbs = 2.2046226218487757;

        /// <summary>/file body: distance/flight_time/fuel_used/landing_rate per the phpVMS 7
        /// PirepFiling rules (distance >= 0, flight_time >= 0, fuel_used >= 0,
        /// landing_rate -3000..50), plus block times and score. Custom fields go out as fields so
        /// the pirep screen shows them; the phantom flight-interrupted key and empty values are
        /// stripped.</summary>
        public static Dictionary<string, object> FileBody(Tracker t, string notes)
        {
            // Example: 5000 kg at start and 3200 kg now gives 1800 × 2.2046 = 3968.3 lb. Fuel that
            // rose in flight clamps to 0 to keep fuel_used >= 0. Math.Round uses banker's
            // rounding, so 83.5 minutes sends 84 and 82.5 sends 82. A missing touchdown sends 0,
            // which lies inside -3000..50.
            var b = new Dictionary<string, object>
            {
                { "distance", Math.Round(t.DistanceNm, 1) },
                { "flight_time", (int)Math.Round(t.FlightMinutes) },
                { "fuel_used", Math.Round(Math.Max(0, t.FuelStartKg - t.FuelKg) * KgToLbs, 1) }, // fuel is lb in phpVMS
                { "landing_rate", t.LandingFpm ?? 0 }, // null = no touchdown heard (skipped)
                { "score", t.Score },
                { "source_name", AmberApi.SourceName },
                { "fields", t.Fields.Where(f => f.Key != "flight-interrupted" && f.Value != "").ToDictionary(f => f.Key, f => f.Value) }
            };
            // null = time not captured (built off-airport / watcher attached late) —
            // omit and leave phpVMS's own block times to win.
            if (t.BlockOff.HasValue) b["block_off_time"] = t.BlockOff.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (t.BlockOn.HasValue) b["block_on_time"] = t.BlockOn.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Notes are left out entirely when empty rather than sent as an empty string.
            if (!string.IsNullOrEmpty(notes)) b["notes"] = notes;
            return b;
        }

        /// <summary>/prefile body from a /bid element by element — cloning the whole element would
        /// ship unconsumed keys (plans, airport relations, simbrief size/person counts) straight
        /// into validation. fares is {id,count} pairs, not the /bid {id,name,factor} rows.</summary>
        public static Dictionary<string, object> PrefileBody(JsonElement bid, string route, double? levelFt, string alt, double? blockFuelLbs, double? zfwLbs, double? plannedNm, int? plannedMin, int aircraftId)
        {
            // flight and its id, airline_id and airport keys are required: a missing key throws
            // KeyNotFoundException, and a non-string id throws on GetString. flight_number goes
            // through ToString, so a numeric or string value both come out as text.
            var f = bid.GetProperty("flight");
            var b = new Dictionary<string, object>
            {
                { "airline_id", f.GetProperty("airline_id").GetInt32() },
                { "aircraft_id", aircraftId }, // PirepController::$rules: exists + subfleet check
                { "flight_id", f.GetProperty("id").GetString() },
                { "flight_number", f.GetProperty("flight_number").ToString() },
                { "dpt_airport_id", f.GetProperty("dpt_airport_id").GetString() },
                { "arr_airport_id", f.GetProperty("arr_airport_id").GetString() },
                { "source_name", AmberApi.SourceName }
            };
            if (f.TryGetProperty("route_code", out var ro) && ro.ValueKind == JsonValueKind.String) b["route_code"] = ro.GetString();
            // Any non-null route_leg is sent as text, so a numeric leg of 2 becomes "2".
            if (f.TryGetProperty("route_leg", out var lg) && lg.ValueKind != JsonValueKind.Null) b["route_leg"] = lg.ToString();
            if (f.TryGetProperty("flight_type", out var ft) && ft.ValueKind == JsonValueKind.String) b["flight_type"] = ft.GetString();
            if (!string.IsNullOrEmpty(route)) b["route"] = route;
            // These comparisons are on nullable values, so null, zero and negative numbers all
            // leave the key out instead of sending null.
            if (levelFt > 0) b["level"] = levelFt; // PirepController::$rules level is 'numeric' — never null
            if (!string.IsNullOrEmpty(alt)) b["alt_airport_id"] = alt;
            if (blockFuelLbs > 0) b["block_fuel"] = blockFuelLbs; // pounds, per phpVMS PirepController::$rules
            if (zfwLbs > 0) b["zfw"] = zfwLbs;
            if (plannedNm > 0) b["planned_distance"] = plannedNm;
            if (plannedMin > 0) b["planned_flight_time"] = plannedMin;
            if (f.TryGetProperty("simbrief", out var simbrief) && simbrief.ValueKind == JsonValueKind.Object)
            {
                // The simbrief id must be a JSON string here; GetString throws on any other kind.
                if (simbrief.TryGetProperty("id", out var sid)) b["simbrief_id"] = sid.GetString();
                if (simbrief.TryGetProperty("subfleet", out var sub) && sub.ValueKind == JsonValueKind.Object
                    && sub.TryGetProperty("fares", out var fares) && fares.ValueKind == JsonValueKind.Array)
                {
                    var fl = new List<object>();
                    foreach (var fa in fares.EnumerateArray())
                    {
                        // Fare rows without a numeric count are skipped; the id still has to be an
                        // integer or GetInt32 throws.
                        if (fa.TryGetProperty("id", out var fi) && fa.TryGetProperty("count", out var fc) && fc.ValueKind == JsonValueKind.Number)
                            fl.Add(new { id = fi.GetInt32(), count = fc.GetInt32() });
                    }
                    // fares is omitted when no usable row was found, not sent as an empty array.
                    if (fl.Count > 0) b["fares"] = fl;
                }
            }
            return b;
        }

        /// <summary>Aircraft for prefile: the bid's own simbrief assignment wins — the same
        /// "SimBrief OFP wins" rule the reconcile step uses — then the flight-level one.</summary>
        public static int? AircraftId(JsonElement bid)
        {
            // Order: flight.simbrief.aircraft_id, then the bid's own top-level aircraft_id; null
            // when neither is a number. A bid without flight throws.
            if (bid.GetProperty("flight").TryGetProperty("simbrief", out var bs)
                && bs.ValueKind == JsonValueKind.Object && bs.TryGetProperty("aircraft_id", out var bai) && bai.ValueKind == JsonValueKind.Number)
                return bai.GetInt32();
            return (bid.TryGetProperty("aircraft_id", out var fai) && fai.ValueKind == JsonValueKind.Number) ? fai.GetInt32() : null;
        }
    }
}
