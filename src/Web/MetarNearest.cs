using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using VelleBex.Flight;

namespace VelleBex.Web
{
    /// <summary>One station's latest observation near the aircraft.</summary>
    public sealed class Metar
    {
        public string Station { get; set; }
        public string ForIcao { get; set; }
        public string Raw { get; set; }
        public string Taf { get; set; }
        public string Category { get; set; }
        public double DistNm { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string ObsTime { get; set; }
    }

    /// <summary>Nearest METAR/TAF via the public aviationweather.gov JSON API — used when SimConnect
    /// has no weather station data (sim weather often carries no METAR string). Cached 10 minutes per
    /// location so reopening the window is instant.</summary>
    public sealed class MetarService : IDisposable
    {
        private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri("https://aviationweather.gov/"), Timeout = TimeSpan.FromSeconds(15) };
        private readonly Dictionary<string, Tuple<DateTime, Metar>> _cache = new Dictionary<string, Tuple<DateTime, Metar>>();
        private readonly Dictionary<string, Tuple<DateTime, List<Metar>>> _areaCache = new Dictionary<string, Tuple<DateTime, List<Metar>>>();

        public MetarService() { _http.DefaultRequestHeaders.UserAgent.ParseAdd("VelleBex/0.0.5"); }

        /// <summary>Station ident first (when supplied) — crew tools quote the named station, so don't
        /// let a closer different station win; the coordinate box is the fallback.</summary>
        public async Task<Metar> Nearest(string icao, double lat, double lon)
        {
            // The key combines the ident with position rounded to 0.1 degree, e.g. 48.149 becomes
            // 48.1, so small movements reuse a result while ident and box-only lookups never share
            // an entry.
            string key = (icao ?? "") + "|" + Math.Round(lat, 1).ToString(CultureInfo.InvariantCulture) + "|" + Math.Round(lon, 1).ToString(CultureInfo.InvariantCulture);
            // Null results are cached too, so a failed or too-distant lookup is not retried for 10
            // minutes for that key.
            lock (_cache) { if (_cache.TryGetValue(key, out var hit) && (DateTime.UtcNow - hit.Item1).TotalMinutes < 10) return hit.Item2; }
            Metar best = null;
            if (!string.IsNullOrEmpty(icao)) best = Pick(await Get("api/data/metar?format=json&taf=true&ids=" + Uri.EscapeDataString(icao)).ConfigureAwait(false), lat, lon);
            if (best == null || best.DistNm > 60) // no exact report near us — nearest airport in the ±1.5°×1.0° box
            {
                // Box order is min lat, min lon, max lat, max lon.
                string box = string.Format(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00},{2:0.00},{3:0.00}", lat - 1.0, lon - 1.5, lat + 1.0, lon + 1.5);
                best = Pick(await Get("api/data/metar?format=json&taf=true&bbox=" + box).ConfigureAwait(false), lat, lon);
            }
            // The ident query can return a report far from the aircraft — a crew tool needs the
            // airport beside you, so anything past 60 nm gives way to the box, and a box result
            // past 60 nm is dropped rather than presented as current.
            if (best != null) { best.ForIcao = icao; if (best.DistNm > 60) best = null; }
            // ForIcao holds the requested ident even when the box fallback chose a different
            // Station.
            lock (_cache) { _cache[key] = Tuple.Create(DateTime.UtcNow, best); }
            return best;
        }

        public async Task<List<Metar>> Area(double lat, double lon)
        {
            // Area uses whole-degree keys (48.6 becomes 49) and a ±2°×±3° box clamped to valid
            // coordinates, so neighbouring positions share one download.
            string key = Math.Round(lat).ToString(CultureInfo.InvariantCulture) + "|" + Math.Round(lon).ToString(CultureInfo.InvariantCulture);
            lock (_areaCache) { if (_areaCache.TryGetValue(key, out var old) && (DateTime.UtcNow - old.Item1).TotalMinutes < 10) return old.Item2; }
            string box = string.Format(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00},{2:0.00},{3:0.00}", Math.Max(-90, lat - 2), Math.Max(-180, lon - 3), Math.Min(90, lat + 2), Math.Min(180, lon + 3));
            var data = await Get("api/data/metar?format=json&bbox=" + box).ConfigureAwait(false);
            // A failed download returns null without caching, so the next call tries again; an
            // empty array is cached as an empty list.
            if (!data.HasValue || data.Value.ValueKind != JsonValueKind.Array) return null;
            var rows = new List<Metar>();
            foreach (var m in data.Value.EnumerateArray())
            {
                if (!m.TryGetProperty("lat", out var la) || !m.TryGetProperty("lon", out var lo) || la.ValueKind != JsonValueKind.Number || lo.ValueKind != JsonValueKind.Number) continue;
                rows.Add(new Metar { Station = Str(m, "icaoId"), Raw = Str(m, "rawOb"), Category = Str(m, "fltCat"), ObsTime = Str(m, "reportTime"), Lat = la.GetDouble(), Lon = lo.GetDouble() });
                // At most 150 stations are kept per area.
                if (rows.Count >= 150) break;
            }
            // The area cache is emptied completely once it holds 30 entries, which bounds its size
            // without tracking age.
            lock (_areaCache) { if (_areaCache.Count >= 30) _areaCache.Clear(); _areaCache[key] = Tuple.Create(DateTime.UtcNow, rows); }
            return rows;
        }

        /// <summary>
        /// Every failure, including timeouts, HTTP errors and malformed JSON, comes back as null;
        /// callers can't tell it from no data.
        /// </summary>
        private async Task<JsonElement?> Get(string path)
        {
            try
            {
                string txt = await _http.GetStringAsync(path).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(txt)) return null;
                using (var doc = JsonDocument.Parse(txt)) return doc.RootElement.Clone();
            }
            catch { return null; }
        }

        private static Metar Pick(JsonElement? arr, double lat, double lon)
        {
            if (!arr.HasValue || arr.Value.ValueKind != JsonValueKind.Array) return null;
            Metar best = null;
            double bestD = double.MaxValue;
            foreach (var m in arr.Value.EnumerateArray())
            {
                // Reports without numeric coordinates can't be ranked by distance and are skipped.
                if (!m.TryGetProperty("lat", out var la) || !m.TryGetProperty("lon", out var lo) || la.ValueKind != JsonValueKind.Number || lo.ValueKind != JsonValueKind.Number) continue;
                double d = Tracker.Nm(lat, lon, la.GetDouble(), lo.GetDouble());
                // Strictly closer only: on equal distance the earlier report stays.
                if (d >= bestD) continue;
                bestD = d;
                best = new Metar { Lat = la.GetDouble(), Lon = lo.GetDouble(), Station = Str(m, "icaoId"), Raw = Str(m, "rawOb"), Taf = Str(m, "rawTaf"), Category = Str(m, "fltCat"), ObsTime = Str(m, "reportTime"), DistNm = Math.Round(d, 1) };
            }
            return best;
        }

        /// <summary>
        /// Missing or non-string fields give "", never null.
        /// </summary>
        private static string Str(JsonElement e, string name) { return e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : ""; }

        public void Dispose() { _http.Dispose(); }
    }
}
