/*
 * Returns "old" when the snapshot is older than ResumeMaxMinutes, "wait" while no telemetry is
 * available, "type" for a different aircraft, "far" beyond ResumeMaxNm, and otherwise "ok".
 */
using System;

namespace VelleBex.Flight
{
    public static class Recovery
    {
        /// <summary>Decides whether a saved flight may resume.</summary>
        public static string Decide(FlightSnap s, DateTime now, Telemetry? t,
            FlightConfig cfg, out double minutes, out double nm)
        {
            minutes = (now - s.SavedAt).TotalMinutes;
            // nm stays 0 on the "old" and "wait" returns.
            nm = 0;
            if (minutes > cfg.ResumeMaxMinutes) return "old";
            if (t == null) return "wait";
            var tt = t.Value;
            nm = Tracker.Nm(s.LastLat, s.LastLon, tt.Lat, tt.Lon);
            var atc = (s.AtcModel ?? "").Trim();
            var dataAtc = (tt.AtcModel ?? "").Trim();
            // ATC models are compared case-insensitively only when both are non-blank. Otherwise
            // the snapshot's profile name is compared with the profile chosen for the current
            // title.
            var same = atc.Length > 0 && dataAtc.Length > 0
                ? string.Equals(atc, dataAtc, StringComparison.OrdinalIgnoreCase)
                : s.ProfileName == cfg.ProfileFor(tt.Title).Name;
            if (!same) return "type";
            return nm > cfg.ResumeMaxNm ? "far" : "ok";
        }
    }
}
