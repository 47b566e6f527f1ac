/*
 * Turns a stream of simulator telemetry samples into a flight record: a phase state machine, block
 * and flight timers, fuel and distance totals, event log lines, named report fields, and rule
 * deductions that lower a 100-point score. Each Update call measures the time since the previous
 * sample and checks for refuelling, pauses and repositions. It then logs switch changes, advances
 * the phase and evaluates rules, and finally keeps the sample as _prev for the next call. Liftoff,
 * touchdown and on-block moments fill the Fields dictionary, and FinishFields refreshes the totals
 * that come from timers. Snap and Restore carry the state across a save, and Interrupt and Resume
 * bracket an outage whose length is kept apart from paused time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace VelleBex.Flight
{
    public sealed class Tracker
    {
        /// <summary>
        /// Kilograms per international pound; telemetry reports fuel and weight in pounds, while
        /// FuelKg, FuelStartKg and RefuelKg are kept in kilograms.
        /// </summary>
        public const double LbsToKg = 0.45359237;

        public const double RefuelMinKg = 2.0;

        /// <summary>
        /// A sample arriving more than this many seconds after the previous one is handled like a
        /// pause: its time counts as paused and no distance or teleport check is made across it.
        /// </summary>
        public const double GapSec = 5.0;

        private readonly FlightConfig _cfg;
        private Telemetry? _prev;
        private DateTime _prevAt;
        /// <summary>
        /// _clock sums every dt, paused time included, and is the timebase for rule cooldowns;
        /// _level, _desc, _gaUp and _airSince are seconds a condition has held without a break;
        /// _crz is the highest altitude seen while airborne.
        /// </summary>
        private double _clock, _level, _desc, _gaUp, _airSince, _crz;
        private bool _above10k, _afterGa, _seen;
        private DateTime? _taxiOut, _taxiInAt;
        /// <summary>
        /// _taxiFuelStart is in pounds, taken at taxi-out and subtracted from fuel at the takeoff
        /// roll to give taxi-fuel-used.
        /// </summary>
        private double _rampFuel, _toFuel, _taxiFuelStart;
        private int _moveSec;
        /// <summary>
        /// Block and flight seconds grow only on unpaused samples with no gap, so they can be
        /// shorter than the wall-clock span between the matching timestamps.
        /// </summary>
        private double _blockSec, _flightSec, _compSec, _gainSec;
        /// <summary>
        /// Counts each time compression is switched on below 10,000 ft, not the seconds spent
        /// compressed.
        /// </summary>
        private int _rateViol;
        /// <summary>
        /// Refuel detection stays off until this time, which is set 30 seconds past each pause, gap
        /// or resume so that fuel changes across an interruption are not scored as refuelling.
        /// </summary>
        private DateTime _fuelHold = DateTime.MinValue;

        /// <summary>
        /// Per rule id: seconds the condition has held continuously (_since), the _clock value of
        /// the last deduction (_cool), and rules already deducted during the current continuous
        /// stretch (_armed).
        /// </summary>
        private readonly Dictionary<string, double> _since = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _cool = new Dictionary<string, double>();
        private readonly HashSet<string> _armed = new HashSet<string>();
        /// <summary>
        /// Log lines not yet handed out by Drain; AllLog keeps every line.
        /// </summary>
        private readonly List<LogLine> _pending = new List<LogLine>();

        public string Phase { get; private set; } = "boarding";

        /// <summary>
        /// Looks up the short code for the current phase; LINQ First throws
        /// InvalidOperationException if Phase is not a key in Phases, so Phase must always be one
        /// of those names, including when it is restored from a snapshot.
        /// </summary>
        public string Status => Phases.First(p => p.Key == Phase).Status;

        public Profile Profile { get; private set; }

        public double PlannedFl { get; set; }

        /// <summary>
        /// Subtracts all deduction points from 100 and floors at zero, so 70 points of deductions
        /// give 30 and 130 points give 0.
        /// </summary>
        public int Score => Math.Max(0, 100 - Deductions.Sum(d => d.Item2));


        public DateTime? BlockOff { get; private set; }

        public DateTime? TakeOff { get; private set; }

        public DateTime? Landed { get; private set; }

        public DateTime? BlockOn { get; private set; }

        public double DistanceNm { get; private set; }

        public double FuelKg { get; private set; }

        public double? LandingFpm { get; private set; }

        public int Landings { get; private set; }

        public int Bounces { get; private set; }

        public int GoArounds { get; private set; }

        public int TeleportCount { get; private set; }

        public bool SlewUsed { get; private set; }

        public double PausedSeconds { get; private set; }

        public double TouchIas { get; private set; }

        public double TouchPitch { get; private set; }

        public double TouchBank { get; private set; }

        public double TouchFlaps { get; private set; }

        public double TouchWindDir { get; private set; }

        public double TouchWindKt { get; private set; }

        public double RefuelKg { get; private set; }

        public bool Crashed { get; private set; }

        public void MarkCrash() { Crashed = true; Log("e", "Aircraft crashed"); }

        public double OutageSeconds { get; private set; }


        public double BlockMinutes => _blockSec / 60.0;

        public double FlightMinutes => _flightSec / 60.0;

        /// <summary>
        /// NaN means no destination is set; the descent phase then skips the 30 nm proximity test.
        /// </summary>
        public double DestLat { get; set; } = double.NaN;

        public double DestLon { get; set; } = double.NaN;

        public List<Tuple<string, int>> Deductions { get; } = new List<Tuple<string, int>>();

        public static readonly PhaseDef[] Phases = new[]
        {
            new PhaseDef("boarding", "BST"), new PhaseDef("pushback", "PBT"), new PhaseDef("taxi", "TXI"),
            new PhaseDef("takeoff", "TOF"), new PhaseDef("climb", "ICL"), new PhaseDef("cruise", "ENR"),
            new PhaseDef("descent", "TEN"), new PhaseDef("approach", "APR"), new PhaseDef("final", "FIN"),
            new PhaseDef("landing", "LDG"), new PhaseDef("taxiin", "LAN"), new PhaseDef("onblock", "ONB"),
        };

        public List<LogLine> AllLog { get; } = new List<LogLine>();

        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();

        /// <summary>
        /// -1 marks that no fuel sample has been seen yet; the first Update replaces it.
        /// </summary>
        public double FuelStartKg { get; private set; } = -1;

        /// <summary>
        /// Highest sim rate seen, starting at normal speed.
        /// </summary>
        public double MaxSimRate { get; private set; } = 1.0;

        /// <summary>
        /// On/off states of named aircraft systems; Changes compares them with _sysPrev and logs a
        /// line only for keys listed in SysNames.
        /// </summary>
        public Dictionary<string, bool> Sys { get; } = new Dictionary<string, bool>();

        private readonly Dictionary<string, bool> _sysPrev = new Dictionary<string, bool>();

        public Tracker(FlightConfig cfg)
        {
            _cfg = cfg;
            // A profile for a null title is used until the first sample supplies the aircraft
            // title, when Update selects the profile again.
            Profile = cfg.ProfileFor(null);
        }

        // ---- geometry -------------------------------------------------

        public static double Nm(double la1, double lo1, double la2, double lo2)
        {
            // Haversine formula with the earth radius in nautical miles and a degrees-to-radians
            // factor; one degree of latitude gives about 3440.065 × 0.01745 ≈ 60.04 nm.
            const double r = 3440.065; const double d = 0.017453292519943295;
            double a = Math.Pow(Math.Sin((la2 - la1) * d / 2), 2) + Math.Cos(la1 * d) * Math.Cos(la2 * d) * Math.Pow(Math.Sin((lo2 - lo1) * d / 2), 2);
            return 2 * Math.Asin(Math.Sqrt(a)) * r;
        }

        static string N(double v, string f = "0.00") => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The Z is literal text; the value is formatted as given, with no time zone conversion.
        /// </summary>
        static string Iso(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Hours appear only from one hour up: 3725 seconds give "01h 02m 05s" and 125 seconds give
        /// "02m 05s".
        /// </summary>
        static string Dur(TimeSpan s) => s.TotalHours >= 1 ? string.Format("{0:00}h {1:00}m {2:00}s", (int)s.TotalHours, s.Minutes, s.Seconds)
                                                           : string.Format("{0:00}m {1:00}s", s.Minutes, s.Seconds);

        private void Log(string cat, string text)
        {
            // Entries take the time of the latest sample rather than the current clock, so lines
            // written during an Update share that sample's timestamp; the current UTC time is used
            // only before any sample exists.
            var l = new LogLine { At = _prevAt == default(DateTime) ? DateTime.UtcNow : _prevAt, Cat = cat, Text = text };
            _pending.Add(l); AllLog.Add(l);
        }

        /// <summary>Entries logged since the last drain, in order, for persistence.</summary>
        public List<LogLine> Drain() { var all = _pending.ToList(); _pending.Clear(); return all; }

        // ---------------------------------------------------------------

        public void SetMetar(string field, string raw)
        {
            // Empty reports are ignored; a new report for the same field replaces the stored one
            // and is also logged.
            if (string.IsNullOrEmpty(raw)) return;
            Fields[field] = raw;
            Log("e", raw);
        }

        private void Set(string phase) => Phase = phase;

        /// <summary>Consume one telemetry sample, taken at wall clock <paramref name="now"/>.</summary>
        public string Update(Telemetry t, bool paused, DateTime now)
        {
            var before = Phase;
            // The first sample after construction, restore or resume counts as one second;
            // otherwise intervals are floored at 0.2 s. Samples 1 s apart give dt 1, samples 50 ms
            // apart give 0.2, and samples 8 s apart give 8 and are flagged as a gap.
            double dt = _prev == null ? 1 : Math.Max(0.2, (now - _prevAt).TotalSeconds);
            bool gap = _prev != null && dt > GapSec;
            _prevAt = now;
            _clock += dt;

            bool onGround = t.OnGround > 0.5;
            double simSec = t.SimAbsSec;

            // One-time setup on the first sample ever; a restored tracker already has _seen set,
            // so this block is skipped after a restore.
            if (!_seen)
            {
                _seen = true;
                Profile = _cfg.ProfileFor(t.Title);
                _rampFuel = t.FuelLbs;
                Fields["aircraft"] = (t.Title ?? "").Trim(); Fields["simulator"] = "Microsoft Flight Simulator 2024";
                Fields["ramp-weight"] = N(t.TotalWeightLbs, "0.00");
                Fields["unlimited-fuel"] = t.UnlimitedFuel > 0.5 ? "On" : "Off";
                Log("e", "Started boarding at " + Iso(now) + ", aircraft: " + (t.Title ?? "").Trim());
            }

            double fuel = t.FuelLbs * LbsToKg;
            // Fuel must rise by more than the larger of 2 kg and 1% of the new total. At 5000 kg
            // the threshold is 50 kg, so a 40 kg rise is ignored and an 80 kg rise counts as a
            // refuel.
            bool refuel = Phase != "boarding" && Phase != "onblock" && FuelStartKg >= 0 && now >= _fuelHold
                          && (fuel - FuelKg) > Math.Max(2, fuel * 0.01);
            if (refuel)
            {
                RefuelKg += fuel - FuelKg;
                // Raising the start fuel by the added amount keeps start-minus-current equal to
                // fuel actually burned.
                FuelStartKg += fuel - FuelKg;
            }
            FuelKg = fuel;
            // While boarding, the start fuel follows the current fuel, so fuel loaded at the gate
            // is not treated as a refuel or as fuel burned.
            if (FuelStartKg < 0 || Phase == "boarding") { FuelStartKg = FuelKg; _rampFuel = t.FuelLbs; }

            if (t.Slew > 0.5) SlewUsed = true;
            if (t.UnlimitedFuel > 0.5) Fields["unlimited-fuel"] = "On";
            MaxSimRate = Math.Max(MaxSimRate, t.SimRate);

            // Paused and gap time goes only to PausedSeconds; block and flight timers advance only
            // on normal samples after the first.
            if (paused || gap)
            {
                PausedSeconds += dt;
                _fuelHold = now.AddSeconds(30);
            }
            else if (_prev != null)
            {
                if (BlockOff != null && BlockOn == null) _blockSec += dt;
                if (TakeOff != null && Landed == null) _flightSec += dt;
            }

            // Runs before _prev is replaced, because it compares the previous sample with this
            // one.
            Changes(t);

            if (_prev != null && !gap)
            {
                var p = _prev.Value;
                double step = Nm(p.Lat, p.Lon, t.Lat, t.Lon);
                // Real movement is bounded by airspeed; anything further is a reposition.
                double max = Math.Max(p.GsKt, t.GsKt) * Math.Max(1, t.SimRate) * dt / 3600;
                if (step > 2 && step > max * 3) TeleportCount++;
                else if (Phase != "boarding" && Phase != "onblock") DistanceNm += step;
            }

            if (t.AltFt > 10000) _above10k = true;
            if (!onGround) _crz = Math.Max(_crz, t.AltFt);
            // Paused and gap samples are excluded. At rate 4 for 10 s, _compSec gains 10 and
            // _gainSec gains 30.
            if (t.SimRate > 1.01 && !paused && !gap)
            {
                _compSec += dt;
                _gainSec += dt * (t.SimRate - 1);
                // Counts only the sample where compression starts below 10,000 ft, or the first
                // sample after construction, restore or resume.
                if (t.AltFt < 10000 && (_prev == null || _prev.Value.SimRate <= 1.01)) _rateViol++;
            }

            // Runs before Advance, so gate and threshold checks see the phase as it was before
            // this sample.
            StandStart(t);

            Advance(t, onGround, now, dt, simSec);
            // Rules run after Advance, so phase-based conditions use the phase this sample has
            // just entered; they also run on paused and gap samples.
            Rules(t, onGround, refuel, dt);

            _prev = t;
            // Returns the new phase name only when this sample changed the phase, otherwise null.
            return Phase != before ? Phase : null;
        }

        public AirportInfo DepAirport { get; set; }
        public AirportInfo ArrAirport { get; set; }

        private void Changes(Telemetry t)
        {
            if (_prev == null)
            {
                // The first sample has nothing to compare against, so only the system state is
                // recorded as the baseline.
                CopySys();
                return;
            }
            var p = _prev.Value;
            // Bits 1, 2, 4, 8, 16, 128 and 256 of Lights are read in the same order as the names
            // array below.
            bool[] lights = { (p.Lights & 1) != 0, (p.Lights & 2) != 0, (p.Lights & 4) != 0, (p.Lights & 8) != 0, (p.Lights & 16) != 0, (p.Lights & 128) != 0, (p.Lights & 256) != 0 };
            bool[] lightsNow = { (t.Lights & 1) != 0, (t.Lights & 2) != 0, (t.Lights & 4) != 0, (t.Lights & 8) != 0, (t.Lights & 16) != 0, (t.Lights & 128) != 0, (t.Lights & 256) != 0 };
            var names = new[] { "Navigation Lights", "Beacon Lights", "Landing Lights", "Taxi Lights", "Strobe Lights", "Wing Lights", "Logo Light" };
            if (Profile.Lights)
                for (int i = 0; i < 7; i++)
                    if (lights[i] != lightsNow[i]) Log("s", names[i] + " set to " + (lightsNow[i] ? "on" : "off"));
            if ((p.GearHandle > 0.5) != (t.GearHandle > 0.5)) Log("s", "Landing Gear set to " + (t.GearHandle > 0.5 ? "down" : "up"));
            if ((p.ParkBrake > 0.5) != (t.ParkBrake > 0.5)) Log("s", t.ParkBrake > 0.5 ? "Parking brake set" : "Parking brake released");
            // Flap positions are compared as whole indexes, so fractional movement within a detent
            // logs nothing.
            if ((int)p.FlapsIndex != (int)t.FlapsIndex) Log("s", "Flaps set to " + Profile.FlapText((int)t.FlapsIndex));
            foreach (var s in Sys)
                if (SysNames.TryGetValue(s.Key, out var nm) && _sysPrev.TryGetValue(s.Key, out var pv) && pv != s.Value) Log("s", nm + " set to " + (s.Value ? "on" : "off"));
            var engs = new[] { p.Eng1, p.Eng2, p.Eng3, p.Eng4 };
            var engsNow = new[] { t.Eng1, t.Eng2, t.Eng3, t.Eng4 };
            for (int i = 0; i < 4; i++)
                if ((engs[i] > 0.5) != (engsNow[i] > 0.5)) Log("s", "Engine " + (i + 1) + " is " + (engsNow[i] > 0.5 ? "on" : "off"));
            if ((p.Autopilot > 0.5) != (t.Autopilot > 0.5)) Log("s", "Autopilot set to " + (t.Autopilot > 0.5 ? "on" : "off"));
            // Changes of 0.01 or less are not logged.
            if (Math.Abs(p.SimRate - t.SimRate) > 0.01) Log("e", "Sim rate " + (t.SimRate > p.SimRate ? "increased" : "decreased") + " to " + N(t.SimRate, "0.##") + "x");
            if (p.AltFt < 10000 && t.AltFt >= 10000) Log("e", "Crossed above 10,000 feet");
            // Taken last so the next call compares against the states seen in this one.
            CopySys();
        }

        private void CopySys() { foreach (var s in Sys) _sysPrev[s.Key] = s.Value; }

        private void Advance(Telemetry t, bool onGround, DateTime now, double dt, double simSec)
        {
            switch (Phase)
            {
                case "boarding":
                    // A first sample already in the air skips every ground phase, and block-off
                    // and takeoff share the same timestamp.
                    if (!onGround)
                    {
                        Set("climb");
                        TakeOff = now; BlockOff = now; Log("e", "Started in the air");
                    }
                    else
                    {
                        // Three consecutive samples of motion is what moving means.
                        _moveSec = t.GsKt >= 1.0 ? _moveSec + 1 : 0;
                        // && binds tighter than ||: leaving boarding needs either three moving
                        // samples, or a brake-capable profile with the parking brake released,
                        // even if the aircraft is stopped.
                        if (_moveSec >= 3 || (Profile.Brake || Profile.Lvars.ContainsKey("brake")) && t.ParkBrake < 0.5)
                        {
                            // Above 5 kt the aircraft goes straight to taxi, but "Started
                            // pushback" is still logged first.
                            Set(t.GsKt > 5 ? "taxi" : "pushback");
                            BlockOff = now; Fields["blocks-off-time-real"] = Iso(now); Fields["blocks-off-time-sim"] = Sim(simSec);
                            Log("e", "Started pushback");
                            if (Phase == "taxi") TaxiOut(now, t);   // "Started taxi out" at the same moment
                        }
                    }
                    break;
                case "pushback":
                    if (t.GsKt > 5) { Set("taxi"); TaxiOut(now, t); }
                    break;
                case "taxi":
                    // 40 kt on the ground begins the takeoff roll; TakeOff stays null until the
                    // wheels leave the ground.
                    if (onGround && t.GsKt > 40)
                    {
                        Set("takeoff");
                        Log("e", "Taxi time was " + Dur(now - (_taxiOut ?? now)));
                        Log("e", "Started Takeoff");
                        Fields["taxi-out-time"] = Dur(now - (_taxiOut ?? now)); Fields["takeoff-roll-time-real"] = Iso(now);
                        Fields["takeoff-roll-time-sim"] = Sim(simSec); Fields["taxi-fuel-used"] = N(Math.Max(0, _taxiFuelStart - t.FuelLbs), "0.00");
                    }
                    else if (!onGround)
                    {
                        Set("takeoff"); LiftOff(t, now, simSec);
                    }
                    break;
                case "takeoff":
                    if (!onGround && TakeOff == null) LiftOff(t, now, simSec);
                    // Climb starts above 500 ft AGL or once the gear is raised; slowing below 25
                    // kt on the ground before liftoff returns to taxi as a rejected takeoff.
                    if (TakeOff != null && (t.AglFt > 500 || t.GearHandle < 0.5)) { Set("climb"); _level = 0; }
                    else if (onGround && t.GsKt < 25 && TakeOff == null) Set("taxi");
                    break;
                case "climb":
                    // Any sample with vertical speed of 300 fpm or more resets the level timer.
                    _level = Math.Abs(t.VsFpm) < 300 ? _level + dt : 0;
                    // && binds tighter than ||. With PlannedFl 35000, the aircraft at 34850 ft and
                    // 30 s level, cruise begins; without a plan match, 180 s level is needed.
                    // PlannedFl is compared directly with AltFt.
                    if (PlannedFl > 0 && Math.Abs(t.AltFt - PlannedFl) < 300 && _level >= 30 || _level >= 180)
                    {
                        Set("cruise"); _desc = 0;
                        Fields["toc-reached-real"] = Iso(now); Fields["toc-reached-sim"] = Sim(simSec); Log("e", "Top of climb");
                    }
                    // Sinking faster than 200 fpm for 60 s turns the climb into a descent; after a
                    // go-around or touch and go, 5 s of sink is enough to return to approach.
                    _desc = t.VsFpm < -200 ? _desc + dt : 0;
                    if (_afterGa && _desc >= 5) { Set("approach"); Log("e", "On approach"); _afterGa = false; ResetLow(); }
                    else if (_desc >= 60) { Set("descent"); Tod(now, simSec); }
                    break;
                case "cruise":
                    // _crz is the highest airborne altitude, so descent needs a 300 fpm sink held
                    // for 20 s while more than 500 ft below that peak.
                    bool desc = t.VsFpm < -300 && t.AltFt < (_crz - 500);
                    _desc = desc ? _desc + dt : 0;
                    if (_desc >= 20) { Set("descent"); Tod(now, simSec); }
                    break;
                case "descent":
                    bool arrived = !double.IsNaN(DestLat) && Nm(t.Lat, t.Lon, DestLat, DestLon) < 30;
                    // Approach begins on crossing below 10,000 ft after having been above it,
                    // within 30 nm of the destination, or below 3000 ft AGL on a flight that never
                    // reached 10,000 ft.
                    if ((_above10k && t.AltFt < 10000) || arrived || (!_above10k && t.AglFt < 3000))
                    { Set("approach"); Log("e", "On approach"); ResetLow(); }
                    // Climbing faster than 300 fpm for over a minute returns the flight to climb.
                    if (t.VsFpm > 300) { _level += dt; if (_level > 60) { Set("climb"); _level = 0; } }
                    else _level = 0;
                    break;
                case "approach":
                case "final":
                    // Touching the ground always counts as a landing; otherwise a go-around is
                    // checked before the switch to final.
                    if (onGround) Touchdown(t, now, simSec);
                    else if (GoAround(t, dt)) { }
                    else if (Phase == "approach" && t.AglFt < 3000 && t.GearHandle > 0.5 && t.FlapsIndex > 0)
                    { Set("final"); Log("e", "On final approach"); }
                    break;
                // Leaving the ground above 100 ft AGL is a touch and go that clears Landed; lower
                // airborne time counts bounces, and rolling below 30 kt on the ground starts taxi
                // in.
                case "landing":
                    if (!onGround)
                    {
                        // Only airborne again once clear of the runway.
                        if (t.AglFt > 100) { Set("climb"); _level = 0; _afterGa = true; _desc = 0; Log("e", "Touch and go"); Landed = null; }
                        else
                        {
                            // Count one distinct bounce, once.
                            _airSince += dt;
                            // Only airborne spells lasting at least one second can reach this
                            // window, so brief skips are not counted.
                            if (_airSince >= 1.0 && _airSince < 2.0) Bounces++;
                        }
                    }
                    else { _airSince = 0; if (t.GsKt < 30) { Set("taxiin"); _taxiInAt = now; Log("e", "Started taxi in"); Fields["taxi-in-start"] = Iso(now); } }
                    break;
                case "taxiin":
                    // On block needs the aircraft stopped with all engines off, and the beacon
                    // (bit 2) off when the profile tracks lights.
                    if (t.GsKt < 1 && !t.AnyEngine && (!Profile.Lights || (t.Lights & 2) == 0)) OnBlock(t, now, simSec);
                    break;
            }
        }

        /// <summary>
        /// Lowest AGL during the current approach; MaxValue means none has been seen yet.
        /// </summary>
        private double _lowAgl = double.MaxValue;

        private void ResetLow() { _lowAgl = double.MaxValue; _gaUp = 0; }

        private bool GoAround(Telemetry t, double dt)
        {
            // A go-around needs 10 s of continuous climb, more than 300 ft AGL and at least 500 ft
            // above the lowest point. Lowest at 400 ft and now at 950 ft after 12 s of climbing
            // qualifies; at 850 ft it does not.
            _lowAgl = Math.Min(_lowAgl, t.AglFt);
            _gaUp = t.VsFpm > 0 ? _gaUp + dt : 0;
            if (_gaUp < 10 || t.AglFt <= 300 || t.AglFt - _lowAgl < 500) return false;
            GoArounds++;
            Set("climb"); _level = 0; _desc = 0;
            _afterGa = true;
            Log("e", "Go-around");
            return true;
        }

        private void TaxiOut(DateTime now, Telemetry t) { _taxiOut = now; _taxiFuelStart = t.FuelLbs; Log("e", "Started taxi out"); }

        private void Tod(DateTime now, double simSec) { Fields["tod-reached-real"] = Iso(now); Fields["tod-reached-sim"] = Sim(simSec); Log("e", "Top of descent"); }

        /// <summary>
        /// Treats simulator absolute seconds as counted from 0001-01-01 UTC; zero, negative or
        /// out-of-range values give an empty string.
        /// </summary>
        private static string Sim(double sec) { try { return sec > 0 ? Iso(new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(sec)) : ""; } catch (ArgumentOutOfRangeException) { return ""; } }

        /// <summary>
        /// _tchEnd and _prevAlong hold the runway end and the along-track position from the last
        /// approach sample; _tch is the recorded threshold crossing height, NaN until one is seen.
        /// </summary>
        private RunwayEnd _tchEnd; double _prevAlong = double.NaN, _tch = double.NaN;
        /// <summary>
        /// Identity and last position from a restored snapshot, used by Snap and Interrupt until a
        /// new sample arrives.
        /// </summary>
        private string _title, _model; double _lastLat, _lastLon, _lastAlt;

        private void StandStart(Telemetry t)
        {
            // Own gate at departure, taken once.
            if (Phase == "boarding" && DepAirport != null && !Fields.ContainsKey("departure-gate"))
            {
                string g = DepAirport.NearestStand(t.Lat, t.Lon, 0.15);
                if (g != null) { Fields["departure-gate"] = g; Fields["start-location"] = g; Log("e", "Starting at gate " + g); }
            }
            if (ArrAirport == null || (Phase != "approach" && Phase != "final")) return;
            var e = ArrAirport.Best(t.Lat, t.Lon, t.HdgTrue);
            // Losing the runway end resets the along-track value, and NaN < 0 is false, so no
            // crossing can be reported on the next sample.
            if (e == null) { _prevAlong = double.NaN; return; }
            e.Place(t.Lat, t.Lon, out var along, out _);
            // The crossing is when the along-track position goes from negative to zero or more on
            // the same runway end as the previous sample.
            if (e == _tchEnd && _prevAlong < 0 && along >= 0)
            { _tch = t.AglFt; Log("e", "Threshold Crossing Height: " + N(t.AglFt, "0") + " ft"); }
            _tchEnd = e; _prevAlong = along;
        }

        private void RunwayFields(AirportInfo a, Telemetry t, string prefix)
        {
            var e = a?.Best(t.Lat, t.Lon, t.HdgTrue);
            if (e == null) return;
            // along and cl are in metres, going by the log text below; the fields multiply by
            // 3.28084 to report feet.
            e.Place(t.Lat, t.Lon, out var along, out var cl);
            Fields[prefix + "-runway"] = e.Name;
            Fields[prefix + "-heading-deviation"] = N(AirportInfo.Diff(t.HdgTrue, e.Hdg));
            Fields[prefix + "-centerline-deviation"] = N(Math.Abs(cl) * 3.28084);
            if (prefix == "arrival")
            {
                Fields["arrival-threshold-distance"] = N(along * 3.28084);
                if (!double.IsNaN(_tch)) Fields["arrival-threshold-crossing-height"] = N(_tch);
                Log("e", "Runway " + e.Name + ", threshold distance: " + N(along, "0") + " m");
            }
        }

        private void LiftOff(Telemetry t, DateTime now, double simSec)
        {
            // Runs before TakeOff is set, so the runway is matched at the liftoff position and
            // heading.
            RunwayFields(DepAirport, t, "takeoff");
            TakeOff = now; _toFuel = t.FuelLbs;
            Fields["takeoff-time-real"] = Iso(now); Fields["takeoff-time-sim"] = Sim(simSec);
            Fields["takeoff-speed"] = N(t.IasKt);
            // Pitch is stored with its sign reversed, as for TouchPitch at touchdown.
            Fields["takeoff-pitch"] = N(-t.PitchDeg);
            Fields["takeoff-bank"] = N(t.BankDeg);
            Fields["takeoff-roll"] = N(t.BankDeg);
            Fields["takeoff-g-force"] = N(t.GForce);
            Fields["takeoff-rate"] = N(t.VsFpm);
            Fields["takeoff-heading"] = N(t.HdgTrue, "0");
            Fields["takeoff-flaps"] = Profile.FlapText((int)t.FlapsIndex);
            Fields["takeoff-weight"] = N(t.TotalWeightLbs);
            Fields["takeoff-fuel"] = N(t.FuelLbs);
            Log("e", "Takeoff Time: " + Iso(now));
        }

        private void Touchdown(Telemetry t, DateTime now, double simSec)
        {
            Set("landing");
            Landed = now; Landings++;
            // A touchdown velocity of 3.5 ft/s gives -210 fpm; at 0.01 ft/s or less, the previous
            // sample's vertical speed is used, or this one's when there is no previous sample.
            double fpm = t.TouchdownFps > 0.01 ? -t.TouchdownFps * 60 : (_prev == null ? t.VsFpm : _prev.Value.VsFpm);
            LandingFpm = Math.Round(fpm, 2);
            TouchIas = t.IasKt; TouchPitch = -t.PitchDeg; TouchBank = t.BankDeg; TouchFlaps = t.FlapsPct;
            TouchWindDir = t.WindDir; TouchWindKt = t.WindKt;
            Fields["landing-rate"] = N(fpm); Fields["landing-speed"] = N(t.IasKt);
            Fields["landing-pitch"] = N(TouchPitch); Fields["landing-roll"] = N(t.BankDeg);
            Fields["landing-g-force"] = N(t.GForce); Fields["landing-flaps"] = Profile.FlapText((int)t.FlapsIndex);
            Fields["landing-heading"] = N(t.HdgTrue, "0"); Fields["landing-weight"] = N(t.TotalWeightLbs); Fields["landing-fuel"] = N(t.FuelLbs);
            Fields["landing-time-real"] = Iso(now); Fields["landing-time-sim"] = Sim(simSec);
            Log("e", "Landing rate: " + N(fpm, "0"));
            RunwayFields(ArrAirport, t, "arrival");
            // The hard-landing threshold is a rule parameter, reported as entered.
            var hard = _cfg.Rules.FirstOrDefault(r => r.Id == "HARD_LANDING" && r.Enabled);
            // Skips the delay, cooldown and repeat checks in Rules, so each touchdown over the
            // limit adds its own deduction. With a parameter of 600, a rate of -650 fpm is
            // deducted.
            if (hard != null && Math.Abs(fpm) > hard.Param) Hit(hard);
        }

        private void OnBlock(Telemetry t, DateTime now, double simSec)
        {
            Set("onblock");
            // 0.15 is the same search limit used for the departure gate.
            string stand = ArrAirport?.NearestStand(t.Lat, t.Lon, 0.15);
            if (stand != null) { Fields["arrival-gate"] = stand; Log("e", "Arrived at gate: " + stand); }
            BlockOn = now;
            Fields["blocks-on-time-real"] = Iso(now); Fields["blocks-on-time-sim"] = Sim(simSec);
            Fields["taxi-in-time"] = Dur(now - (_taxiInAt ?? now));
            // Totals are refreshed before on-block adds its own summary fields.
            FinishFields();
            Fields["sim-rate-max"] = N(MaxSimRate, "0.##");
            // Any teleport or any use of slew sets integrity to false.
            Fields["rules-integrity"] = TeleportCount == 0 && !SlewUsed ? "true" : "false";
            if (Bounces > 0) Fields["landing-bounces"] = Bounces.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Log("e", "Taxi In Time: " + Dur(now - (_taxiInAt ?? now)));
            Log("e", "Setting on block");
            Log("e", "Blocks on time: " + Iso(now));
        }

        /// <summary>
        /// Unlike Dur, the hour part is always shown.
        /// </summary>
        private static string Hms(double sec) { var t = TimeSpan.FromSeconds(sec); return string.Format("{0:00}h {1:00}m {2:00}s", (int)t.TotalHours, t.Minutes, t.Seconds); }

        /// <summary>
        /// Refreshes the derived totals and then reads one entry; the Dictionary indexer throws
        /// KeyNotFoundException for a missing key.
        /// </summary>
        public string FinishFieldsAnd(string key) { FinishFields(); return Fields[key]; }

        public void FinishFields()
        {
            // Derived fields are recomputed from the timers and counters on every call, so calling
            // this again simply overwrites them with current values.
            Fields["total-flight-time"] = Dur(TimeSpan.FromMinutes(FlightMinutes));
            Fields["total-pause-time"] = Hms(PausedSeconds);
            Fields["sim-rate-violations"] = _rateViol.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Fields["time-compressed"] = N(_compSec / 60, "0");
            Fields["time-gained"] = N(_gainSec / 60, "0");
            Fields["total-outage-time"] = Hms(OutageSeconds);
        }

        // ---- snapshot and restore ---------------------------------------------

        /// <summary>
        /// Capture the live tracker for the per-second timer. _prev is copied rather
        /// than shared, so a later Update cannot rewrite an in-flight save.
        /// </summary>
        public FlightSnap Snap(string shadowFile)
        {
            // Totals are refreshed first so the copied Fields match the timers saved alongside
            // them.
            FinishFields();
            var p = _prev;
            return new FlightSnap
            {
                SavedAt = _prevAt,
                Phase = Phase,
                Title = p?.Title?.Trim() ?? _title,
                AtcModel = p?.AtcModel?.Trim() ?? _model,
                ProfileName = Profile.Name,
                LastLat = p?.Lat ?? _lastLat,
                LastLon = p?.Lon ?? _lastLon,
                LastAlt = p?.AltFt ?? _lastAlt,
                BlockSec = _blockSec, FlightSec = _flightSec, PausedSec = PausedSeconds, OutageSec = OutageSeconds,
                BlockOff = BlockOff, BlockOn = BlockOn, TakeOff = TakeOff, Landed = Landed, TaxiOut = _taxiOut, TaxiIn = _taxiInAt,
                DistanceNm = DistanceNm, FuelStartKg = FuelStartKg, FuelKg = FuelKg, LandingFpm = LandingFpm,
                Landings = Landings, Bounces = Bounces, GoArounds = GoArounds, Teleports = TeleportCount, Slew = SlewUsed,
                MaxRate = MaxSimRate, RefuelKg = RefuelKg, PlannedFl = PlannedFl,
                DestLat = double.IsNaN(DestLat) ? 0 : DestLat, DestLon = double.IsNaN(DestLon) ? 0 : DestLon,
                Crz = _crz, TaxiFuelStart = _taxiFuelStart, Above10k = _above10k, AfterGa = _afterGa,
                TouchIas = TouchIas, TouchFlaps = TouchFlaps,
                ShadowFile = shadowFile, RateViolations = _rateViol, CompressedSec = _compSec, GainedSec = _gainSec,
                Hits = Deductions.Select(d => new SnapHit { Text = d.Item1, Points = d.Item2 }).ToList(),
                Log = AllLog.Select(l => new SnapLog { At = l.At, Cat = l.Cat, Text = l.Text }).ToList(),
                Fields = new Dictionary<string, string>(Fields),
            };
        }

        public static Tracker Restore(FlightSnap s, FlightConfig cfg)
        {
            // _prev stays null, so the first Update after restore counts one second and compares
            // nothing. Rule timers, cooldowns and the pending log start empty, so restored lines
            // are not drained again.
            var t = new Tracker(cfg)
            {
                Phase = s.Phase, _title = s.Title, _model = s.AtcModel, _lastLat = s.LastLat, _lastLon = s.LastLon, _lastAlt = s.LastAlt,
                _seen = true, _prevAt = s.SavedAt,
                _blockSec = s.BlockSec, _flightSec = s.FlightSec, PausedSeconds = s.PausedSec, OutageSeconds = s.OutageSec,
                BlockOff = s.BlockOff, BlockOn = s.BlockOn, TakeOff = s.TakeOff, Landed = s.Landed, _taxiOut = s.TaxiOut, _taxiInAt = s.TaxiIn,
                DistanceNm = s.DistanceNm, FuelStartKg = s.FuelStartKg, FuelKg = s.FuelKg, LandingFpm = s.LandingFpm,
                Landings = s.Landings, Bounces = s.Bounces, GoArounds = s.GoArounds, TeleportCount = s.Teleports, SlewUsed = s.Slew,
                MaxSimRate = s.MaxRate, RefuelKg = s.RefuelKg, PlannedFl = s.PlannedFl, _crz = s.Crz,
                _taxiFuelStart = s.TaxiFuelStart, _above10k = s.Above10k, _afterGa = s.AfterGa, TouchIas = s.TouchIas, TouchFlaps = s.TouchFlaps,
                _rateViol = s.RateViolations, _compSec = s.CompressedSec, _gainSec = s.GainedSec,
                Profile = cfg.Profiles.FirstOrDefault(p => p.Name == s.ProfileName) ?? cfg.ProfileFor(s.Title),
            };
            // Both zero means the destination was unset when saved, and it stays NaN.
            if (s.DestLat != 0 || s.DestLon != 0) { t.DestLat = s.DestLat; t.DestLon = s.DestLon; }
            t.Deductions.AddRange(s.Hits.Select(h => Tuple.Create(h.Text, h.Points)));
            t.AllLog.AddRange(s.Log.Select(l => new LogLine { At = l.At, Cat = l.Cat, Text = l.Text }));
            foreach (var f in s.Fields) t.Fields[f.Key] = f.Value;
            return t;
        }

        public bool Interrupted { get; private set; }

        public void Interrupt()
        {
            // Sets the flag and field and refreshes the totals before logging; the last position
            // comes from the latest sample or else the restored values.
            Interrupted = true;
            Fields["flight-interrupted"] = "true";
            FinishFields();
            var p = _prev;
            Log("e", "Flight interrupted at " + Iso(_prevAt) + ", last position " + N(p?.Lat ?? _lastLat, "0.0000") + "," + N(p?.Lon ?? _lastLon, "0.0000") + ", " + N(p?.AltFt ?? _lastAlt, "0") + " ft");
        }

        /// <summary>Resume with the outage written into Total outage time; nothing counts as paused or flying during it.</summary>
        public void Resume(DateTime now)
        {
            // The whole span since the last sample becomes outage; a clock that has moved
            // backwards gives zero.
            double outage = Math.Max(0, (now - _prevAt).TotalSeconds);
            OutageSeconds += outage;
            // Clearing _prev makes the next Update count one second and skip the distance and
            // teleport check across the outage.
            _prev = null;
            _prevAt = now;
            // Refuel detection stays off for 30 s, so fuel changed during the outage is not scored
            // as refuelling.
            _fuelHold = now.AddSeconds(30);
            FinishFields();
            Log("e", "Flight resumed after " + Hms(outage));
        }

        // ---- rules ----------------------------------------------------

        private void Hit(Rule r)
        {
            // Each deduction is stored by rule text; Rules uses that text to tell whether a rule
            // was already deducted.
            Deductions.Add(Tuple.Create(r.Text, r.Points));
            Log("r", "Rule Triggered - " + r.Text + ", -" + r.Points.ToString(System.Globalization.CultureInfo.InvariantCulture) + "pts");
        }

        /// <summary>
        /// A rule applies when it is enabled and has no requirement, or requires "lights" and the
        /// profile tracks lights.
        /// </summary>
        public IEnumerable<Rule> ActiveRules => _cfg.Rules.Where(r => r.Enabled && (string.IsNullOrEmpty(r.Needs) || r.Needs == "lights" && Profile.Lights));

        /// <summary>
        /// Phases in which the aircraft moves on the ground, used by the taxi rules.
        /// </summary>
        private static readonly string[] GroundMoving = { "pushback", "taxi", "taxiin" };

        /// <summary>
        /// Sys keys whose changes are logged, with the display names used in the log.
        /// </summary>
        private static readonly Dictionary<string, string> SysNames = new Dictionary<string, string>
        {
            { "battery", "Battery" }, { "apu", "APU" }, { "packs", "Packs" }, { "seatbelts", "Seatbelts" }, { "antiice", "Anti-Ice" },
        };

        private bool Cond(Rule r, Telemetry t, bool ground, bool refuel)
        {
            var lt = t.Lights;
            bool airborne = !ground;
            // Strobe, landing light and taxi speed rules apply only in these phases, not on the
            // runway during takeoff or landing.
            bool moving = GroundMoving.Contains(Phase);
            switch (r.Id)
            {
                case "BEACON_LIGHTS_ON_ENGINE_RUNNING": return t.AnyEngine && (lt & 2) == 0;
                case "STROBES_ON_IN_FLIGHT": return airborne && (lt & 16) == 0;
                case "STROBES_ON_TAXI": return moving && (lt & 16) != 0;
                // The parameter is an altitude with a 500 ft band. At 10000 the over rule needs
                // more than 10500 ft with landing lights on, and the under rule needs less than
                // 9500 ft with them off, so nothing fires between the two.
                case "LAND_LIGHTS_OVER_10K": return airborne && t.AltFt > r.Param + 500 && (lt & 4) != 0;
                case "LAND_LIGHTS_UNDER_10K": return airborne && t.AltFt < r.Param - 500 && (lt & 4) == 0;
                case "LAND_LIGHTS_OFF_TAXI": return moving && (lt & 4) != 0;
                case "EXCESS_TAXI_SPEED": return moving && t.GsKt > r.Param;
                // Airborne checks that ignore the first 50 or 300 ft AGL keep the ground roll and
                // flare out of the g-force and stall rules.
                case "EXCESS_GFORCE": return airborne && t.AglFt > 50 && t.GForce > r.Param;
                case "FUEL_REFILLED": return refuel;
                case "OVERSPEED_WARNING": return t.Overspeed > 0.5;
                case "EXCESS_BANK": return airborne && Math.Abs(t.BankDeg) > r.Param;
                case "EXCESS_PITCH": return airborne && Math.Abs(t.PitchDeg) > r.Param;
                case "SLEW_ACTIVATED": return t.Slew > 0.5;
                // Below the parameter AGL during approach or final, the gear must be down and the
                // flap index at least one.
                case "STABILIZED_APPROACH": return (Phase == "approach" || Phase == "final") && airborne && t.AglFt < r.Param && (t.GearHandle < 0.5 || t.FlapsIndex < 1);
                case "STALL_WARNING": return airborne && t.AglFt > 300 && t.Stall > 0.5;
            }
            return false;
        }

        private void Rules(Telemetry t, bool ground, bool refuel, double dt)
        {
            foreach (var r in ActiveRules)
            {
                if (r.Id == "HARD_LANDING") continue;   // applied from the measured rate at touchdown
                bool on = Cond(r, t, ground, refuel);
                if (!on)
                {
                    // Once the condition clears, both the continuous timer and the arming are
                    // reset.
                    _since.Remove(r.Id);
                    _armed.Remove(r.Id);
                    continue;
                }
                // With a 5 s delay and one-second samples, the deduction comes on the fifth true
                // sample in a row.
                _since.TryGetValue(r.Id, out var sofar);
                sofar += dt; _since[r.Id] = sofar;
                // An armed rule is deducted at most once per continuous stretch of its condition.
                if (sofar < r.Delay || _armed.Contains(r.Id)) continue;

                // Matching is by rule text, so a non-repeating rule is skipped once any deduction
                // with the same text exists, including ones restored from a snapshot.
                bool logged = Deductions.Any(d => d.Item1 == r.Text);
                _cool.TryGetValue(r.Id, out var last);
                // && binds tighter than ||: skip a rule already deducted that is not repeatable,
                // or one already deducted whose cooldown, measured on _clock, has not passed.
                if (logged && !r.Repeat || (logged && _clock - last < r.Cooldown)) continue;

                Hit(r);
                _cool[r.Id] = _clock;
                _armed.Add(r.Id);
            }
        }
    }
}
