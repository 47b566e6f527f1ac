using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace VelleBex.Web
{
    /// <summary>SimBrief flight plans (OFP): the pilot's newest one from SimBrief's public XML
    /// fetcher, or the booking briefing the airline web returns in the same XML.</summary>
    public static class SimBrief
    {
        private const double KgToLbs = 2.2046226218487757;

        /// <summary>A SimBrief pilot id: 1 to 10 digits.</summary>
        public static bool ValidId(string id) => id != null && System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9]{1,10}$");

        public static async Task<object> Latest(string id)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("VelleBex/0.0.24");
                return Parse(await http.GetStringAsync("https://www.simbrief.com/api/xml.fetcher.php?userid=" + Uri.EscapeDataString(id)).ConfigureAwait(false));
            }
        }

        /// <summary>
        /// The OFP as the page gets it under "ofp". Weights are pounds, converted when the plan is
        /// in kilograms. Throws when the text is no OFP or the fetch reported an error.
        /// </summary>
        public static object Parse(string text)
        {
            var ofp = XDocument.Parse(text).Root;
            if (ofp == null || ofp.Name.LocalName != "OFP") throw new InvalidDataException("no OFP");
            var status = V(ofp, "fetch", "status");
            if (status != null && !status.Equals("Success", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(status);
            double w = (V(ofp, "params", "units") ?? "").StartsWith("kg", StringComparison.OrdinalIgnoreCase) ? KgToLbs : 1;
            return new
            {
                ok = true,
                flight = (V(ofp, "general", "icao_airline") ?? "") + (V(ofp, "general", "flight_number") ?? ""),
                dep = Place(ofp.Element("origin")),
                arr = Place(ofp.Element("destination")),
                alt = V(ofp, "alternate", "icao_code"),
                route = V(ofp, "general", "route"),
                level = D(V(ofp, "general", "initial_altitude")),
                nm = D(V(ofp, "general", "route_distance")),
                // est_time_enroute is in seconds.
                min = (int)Math.Round(D(V(ofp, "times", "est_time_enroute")) / 60),
                icao = V(ofp, "aircraft", "icaocode"),
                blockFuel = Math.Round(D(V(ofp, "fuel", "plan_ramp")) * w),
                zfw = Math.Round(D(V(ofp, "weights", "est_zfw")) * w),
                airac = V(ofp, "params", "airac")
            };
        }

        private static object Place(XElement e) => new
        {
            icao = e?.Element("icao_code")?.Value,
            name = e?.Element("name")?.Value,
            lat = D(e?.Element("pos_lat")?.Value),
            lon = D(e?.Element("pos_long")?.Value)
        };

        private static string V(XElement root, string section, string name) => root.Element(section)?.Element(name)?.Value?.Trim();

        /// <summary>Missing or non-numeric values give 0.</summary>
        private static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
