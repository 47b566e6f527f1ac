using System;
using System.IO;
using System.Text.RegularExpressions;

namespace VelleBex.Web
{
    /// <summary>AIRAC cycle handling. Cycles start every 28 days from a fixed reference date and are
    /// named by the 2-digit year plus the 2-digit cycle number within that year.</summary>
    public static class Airac
    {
        private static readonly DateTime Ref = new DateTime(2026, 10, 29);

        public static string Current(DateTime utc)
        {
            // Floor, not truncation, so dates before Ref still step back to the cycle start at or
            // before them: 10 days before gives -10/28 = -0.36, floor -1, so eff = Ref minus 28
            // days. Only the date part counts, so the cycle changes at 00:00 of the passed time.
            int idx = (int)Math.Floor((utc.Date - Ref).TotalDays / 28);
            DateTime eff = Ref.AddDays(idx * 28);
            // The year comes from the effective date, not from utc, and the number counts 28-day
            // blocks from 1 January: an effective date on day 30 gives (29 / 28) + 1 = 2, so "02".
            return (eff.Year % 100).ToString("00") + (((eff.DayOfYear - 1) / 28) + 1).ToString("00");
        }

        /// <summary>MSFS install layout: Store path first, Steam second.</summary>
        private static string PackagesPath()
        {
            string storeLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string standardRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] candidates =
            {
                Path.Combine(storeLocal, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt"),
                Path.Combine(standardRoaming, @"Microsoft Flight Simulator 2024\UserCfg.opt")
            };
            foreach (string cfg in candidates)
            {
                if (!File.Exists(cfg)) continue;
                // A file that exists but lacks InstalledPackagesPath falls through to the next
                // candidate; null when none yields one.
                var m = Regex.Match(File.ReadAllText(cfg), "InstalledPackagesPath\\s+\"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            return null;
        }

        /// <summary>Installed Navigraph cycle in the Community folder vs the cycle current by date —
        /// a mismatch means the navdata is stale.</summary>
        public static object Read()
        {
            string sim = Current(DateTime.UtcNow);
            string nav = null, rev = null;
            try
            {
                string pkgDir = PackagesPath();
                string navInfo = pkgDir == null ? null : Path.Combine(pkgDir, @"Community\navigraph-nav-base\ContentInfo\navigraph-navdata\cycle.json");
                if (navInfo != null && File.Exists(navInfo))
                {
                    using (var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(navInfo)))
                    {
                        // Any failure here, including a missing cycle key or a non-string cycle or
                        // revision, leaves nav null, so match is false.
                        nav = doc.RootElement.GetProperty("cycle").GetString();
                        rev = doc.RootElement.TryGetProperty("revision", out var r) ? r.GetString() : null;
                    }
                }
            }
            catch { nav = null; }
            // match is true only when a navdata cycle was read and equals the date-based one.
            return new { simbrief = sim, navigraph = nav, revision = rev, match = (nav != null && nav == sim) };
        }
    }
}
