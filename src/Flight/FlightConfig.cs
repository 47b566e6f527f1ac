using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VelleBex.Flight
{
    public sealed class LogLine
    {
        public DateTime At { get; set; }
        public string Cat { get; set; }
        public string Text { get; set; }
    }

    public sealed class PhaseDef
    {
        public PhaseDef(string key, string status) { Key = key; Status = status; }
        public string Key { get; }
        /// <summary>The status code the web expects for this phase.</summary>
        public string Status { get; }
    }

    /// <summary>One scoring rule; Tracker.Cond knows each Id.</summary>
    public sealed class Rule
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public int Points { get; set; }
        public double Param { get; set; }
        /// <summary>Seconds the condition must hold before the rule fires.</summary>
        public double Delay { get; set; }
        public bool Repeat { get; set; }
        public double Cooldown { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>Empty, or "lights" for rules that apply only to profiles tracking lights.</summary>
        public string Needs { get; set; }
    }

    /// <summary>What is tracked for aircraft whose title matches one of the patterns.</summary>
    public sealed class Profile
    {
        public string Name { get; set; }
        /// <summary>Title substrings, ignoring case. The default profile has none.</summary>
        public List<string> Match { get; set; } = new List<string>();
        public bool Lights { get; set; }
        public bool Brake { get; set; }
        /// <summary>Detent names by flaps handle index.</summary>
        public List<string> Flaps { get; set; } = new List<string>();
        public Dictionary<string, LvarFn> Lvars { get; set; } = new Dictionary<string, LvarFn>();

        public string FlapText(int index) =>
            index >= 0 && index < Flaps.Count ? Flaps[index] : index.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Rules, aircraft profiles and resume limits, read from flight.json.</summary>
    public sealed class FlightConfig
    {
        public List<Rule> Rules { get; set; } = new List<Rule>();
        public List<Profile> Profiles { get; set; } = new List<Profile>();
        public double ResumeMaxMinutes { get; set; }
        public double ResumeMaxNm { get; set; }

        public static FlightConfig Load(string dir) =>
            JsonSerializer.Deserialize<FlightConfig>(File.ReadAllText(Path.Combine(dir, "flight.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        /// <summary>
        /// The first profile with a pattern found in the title, ignoring case; otherwise, and for a
        /// null title, the default profile.
        /// </summary>
        public Profile ProfileFor(string title) =>
            (title == null ? null : Profiles.FirstOrDefault(p => p.Match.Any(m => title.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)))
            ?? Profiles.FirstOrDefault(p => p.Match.Count == 0);
    }
}
