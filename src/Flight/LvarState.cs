/*
 * Turns per-profile local-variable conditions into light, parking-brake and system flags. Names
 * gathers every variable name the expressions refer to, without duplicates, so the caller knows
 * which values to read. Apply tests each flag's expressions against the latest values through
 * Test. Lights are packed into a bitmask on the telemetry, "brake" sets ParkBrake, and any other
 * flag goes into the sys dictionary. _state keeps each flag's last value from one Apply call to
 * the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VelleBex.Flight
{
    public sealed class LvarFn
    {
        /// <summary>
        /// The outer list is OR-ed and each inner list AND-ed. An empty outer list makes the flag
        /// false, while an empty inner group counts as true.
        /// </summary>
        public List<List<string>> Any { get; set; } = new List<List<string>>();
        /// <summary>
        /// If any of these expressions is true, the flag is frozen at its stored value instead of
        /// being evaluated.
        /// </summary>
        public List<string> Unknown { get; set; } = new List<string>();
    }

    /// <summary>Evaluates LVAR-flag definitions. Each flag is an OR of AND-groups;
    /// while an unknown expression holds, the previous state is kept.</summary>
    public sealed class LvarState
    {
        /// <summary>
        /// The name is matched lazily up to the first operator, and &gt;= is tried before = and
        /// &gt;. So "X&gt;=2" gives name "X", operator "&gt;=" and value 2. An expression with any
        /// other operator, such as "&lt;", does not match.
        /// </summary>
        private static readonly Regex Expr = new Regex(@"^(.+?)(>=|!=|=|>)(-?[0-9.]+)$");

        /// <summary>
        /// Persists per flag key across Apply calls. A frozen flag with no entry yet reads as
        /// false, because TryGetValue defaults to false.
        /// </summary>
        private readonly Dictionary<string, bool> _state = new Dictionary<string, bool>();

        /// <summary>
        /// A failed match yields an empty group 1, so the Where drops expressions that don't parse.
        /// Distinct removes names shared between flags.
        /// </summary>
        public static IEnumerable<string> Names(Profile p) =>
            p.Lvars.Values.SelectMany(f => f.Any.SelectMany(g => g).Concat(f.Unknown))
                .Select(e => Expr.Match(e).Groups[1].Value).Where(n => n.Length > 0).Distinct();

        private static bool Test(string e, IDictionary<string, double> v)
        {
            var m = Expr.Match(e);
            // A malformed expression, or a variable missing from v, counts as false rather than
            // throwing.
            if (!m.Success || !v.TryGetValue(m.Groups[1].Value, out var got)) return false;
            // InvariantCulture keeps "0.5" parsing with a dot whatever the machine locale.
            var want = double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            switch (m.Groups[2].Value)
            {
                case ">=": return got >= want;
                case ">": return got > want;
                // Equality uses a 0.001 tolerance: got 1.0004 against want 1 counts as equal, so
                // "!=" is false.
                case "!=": return Math.Abs(got - want) > 0.001;
                default: return Math.Abs(got - want) <= 0.001;
            }
        }

        /// <summary>Sets <paramref name="t"/> flags and fills <paramref name="sys"/> with system overrides.</summary>
        public void Apply(Profile p, IDictionary<string, double> v, ref Telemetry t,
            Dictionary<string, bool> sys)
        {
            // Cleared before the early return, so overrides from the previous call never survive.
            sys.Clear();
            // With no definitions or no values, t and _state stay untouched.
            if (p.Lvars.Count == 0 || v == null || v.Count == 0) return;
            int lights = 0; bool any = false;
            foreach (var kv in p.Lvars)
            {
                var def = (!kv.Value.Unknown.Any(e => Test(e, v))) &&
                          kv.Value.Any.Any(g => g.All(e => Test(e, v)));
                // Replaces the fresh result with the stored one while an Unknown expression holds.
                if (kv.Value.Unknown.Any(e => Test(e, v))) _state.TryGetValue(kv.Key, out def);
                _state[kv.Key] = def;
                // Example: nav and strobe true give lights = 1 | 16 = 17.
                if (Bits.TryGetValue(kv.Key, out var bit))
                { any = true; if (def) lights |= bit; }
                else if (kv.Key == "brake") t.ParkBrake = def ? 1 : 0;
                else sys[kv.Key] = def;
            }
            // LightStates is only overwritten when the profile defines at least one light flag;
            // otherwise the sim's own value stays.
            if (any)
            {
                t.LightStates = lights;
                // LightSwitches overrides LightStates in the read-back; zero it
                // so the bitmask is what the tracker and snapshot see.
                t.LightSwitches = 0;
            }
        }

        /// <summary>
        /// Each light name owns one bit of the LightStates mask, and true flags are OR-ed together.
        /// </summary>
        private static readonly Dictionary<string, int> Bits = new Dictionary<string, int>
        {
            { "nav", 1 }, { "beacon", 2 }, { "landing", 4 }, { "taxi", 8 }, { "strobe", 16 },
            { "wing", 128 }, { "logo", 256 },
        };
    }
}
