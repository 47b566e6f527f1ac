/*
 * Drives Tracker with scripted telemetry, one second per sample through the Flight helper, and
 * asserts the phases, scoring and measures it reports. Further tests cover saving a snapshot and
 * restoring from it, the Recovery verdicts, Lvar-driven lights, brake and systems, profile
 * matching, and runway and stand geometry. Most tests use the config shipped under ui/data, so
 * they also pin values in it, such as its rule count and the delays its rules fire after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VelleBex.Flight;
using Xunit;

namespace VelleBex.Tests
{
    public class FlightTests
    {
        /// <summary>The config the app ships, as MainWindow loads it from ui/data.</summary>
        static readonly FlightConfig Shipped = FlightConfig.Load(Path.Combine(AppContext.BaseDirectory, "ui", "data"));

        /// <summary>Feeds one sample a second, moving north at the sample's ground speed.</summary>
        sealed class Flight
        {
            public readonly Tracker Trk;
            public Telemetry T;
            /// <summary>
            /// A fixed start time keeps every timing assertion repeatable.
            /// </summary>
            public DateTime Now = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            public readonly List<string> Phases = new List<string>();
            public double ExpectedNm;

            public Flight(FlightConfig cfg, bool onGround)
            {
                Trk = new Tracker(cfg);
                T = new Telemetry { Title = "Test Jet", AtcModel = "TJ1", Lat = 48.17, Lon = 17.21, FuelLbs = 10000, SimRate = 1, GForce = 1, OnGround = onGround ? 1 : 0 };
            }

            public void Run(int seconds)
            {
                for (int i = 0; i < seconds; i++)
                {
                    Now = Now.AddSeconds(1);
                    // At GsKt knots the aircraft moves GsKt/3600 nm each second, and one nm
                    // northward is one minute of latitude. At 150 kt that is about 0.0417 nm, or
                    // 0.000694° of latitude.
                    T.Lat += T.GsKt / 3600 / 60;
                    // The phase is read before Update, so the distance for a second counts only
                    // when the tracker was not in boarding or onblock going into that second.
                    if (Trk.Phase != "boarding" && Trk.Phase != "onblock") ExpectedNm += T.GsKt / 3600;
                    var p = Trk.Update(T, false, Now);
                    // Update returns a phase name only on the sample where the phase changes;
                    // otherwise null, which is skipped.
                    if (p != null) Phases.Add(p);
                }
            }
        }

        [Fact]
        public void FlightRunsFromBoardingToOnBlock()
        {
            // Parked with the brake set. The engine start below must not leave boarding while the
            // brake stays on.
            var f = new Flight(Shipped, true) { T = { ParkBrake = 1, LightStates = 1 } };
            f.Run(5);
            f.T.Eng1 = 1; f.T.LightStates = 3;
            f.Run(5);
            Assert.Equal("boarding", f.Trk.Phase);
            // Releasing the brake and rolling at 3 kt is expected to give pushback.
            f.T.ParkBrake = 0; f.T.GsKt = 3;
            f.Run(3);
            // Thirty seconds at taxi speed; the test later expects a taxi-out time of "00m 30s".
            f.T.GsKt = 15; f.T.LightStates = 11;
            f.Run(30);
            f.T.GsKt = 80; f.T.LightStates = 23;
            f.Run(10);
            // One sample airborne with the gear handle down, then one with it up.
            f.T.OnGround = 0; f.T.AglFt = 200; f.T.AltFt = 600; f.T.VsFpm = 1500; f.T.GsKt = f.T.IasKt = 150; f.T.GearHandle = 1;
            f.Run(1);
            f.T.GearHandle = 0; f.T.AglFt = 1500; f.T.AltFt = 2000;
            f.Run(1);
            // With a planned level of 5000 ft, level flight at 5000 ft is expected to become
            // cruise.
            f.Trk.PlannedFl = 5000;
            f.T.AltFt = 5000; f.T.AglFt = 4500; f.T.VsFpm = 0;
            f.Run(35);
            f.T.AltFt = 4000; f.T.AglFt = 3500; f.T.VsFpm = -1000;
            f.Run(25);
            f.T.AltFt = 2500; f.T.AglFt = 2000;
            f.Run(1);
            f.T.GearHandle = 1; f.T.FlapsIndex = 2; f.T.AglFt = 1500;
            f.Run(6);
            // The touchdown sample carries VsFpm -180, and the test expects that value as
            // LandingFpm.
            f.T.OnGround = 1; f.T.AglFt = 0; f.T.TouchdownFps = 3; f.T.GsKt = 130; f.T.VsFpm = -180;
            f.Run(1);
            f.T.GsKt = 60;
            f.Run(5);
            f.T.GsKt = 15; f.T.LightStates = 11; f.T.TouchdownFps = 0;
            f.Run(30);
            // Stopped, with engines off and the brake set, is expected to give onblock.
            f.T.GsKt = 0; f.T.Eng1 = 0; f.T.LightStates = 1; f.T.ParkBrake = 1;
            f.Run(1);

            // Boarding is the starting phase, so Update never reports it as a change and the list
            // begins at pushback.
            Assert.Equal(new[] { "pushback", "taxi", "takeoff", "climb", "cruise", "descent", "approach", "final", "landing", "taxiin", "onblock" }, f.Phases);
            var t = f.Trk;
            Assert.Equal("ONB", t.Status);
            Assert.Equal(-180, t.LandingFpm);
            Assert.Equal(1, t.Landings);
            Assert.Empty(t.Deductions);
            Assert.Equal(100, t.Score);
            Assert.InRange(t.DistanceNm, f.ExpectedNm * 0.99, f.ExpectedNm * 1.01);
            Assert.NotNull(t.BlockOn);
            Assert.InRange(t.FlightMinutes, 1, t.BlockMinutes);
            Assert.Equal("-180.00", t.Fields["landing-rate"]);
            Assert.Equal("Test Jet", t.Fields["aircraft"]);
            Assert.Equal("00m 30s", t.Fields["taxi-out-time"]);
            Assert.Contains("taxi-in-start", t.Fields.Keys);
            Assert.Contains(t.AllLog, l => l.Text == "Flaps set to 2");

            // Restored from a snapshot taken on block, the block time stays closed.
            var back = Tracker.Restore(JsonSerializer.Deserialize<FlightSnap>(JsonSerializer.Serialize(t.Snap(null))), Shipped);
            for (int i = 1; i <= 3; i++) back.Update(f.T, false, f.Now.AddSeconds(i));
            Assert.Equal(t.BlockMinutes, back.BlockMinutes);
        }

        [Fact]
        public void RuleFiresAfterItsDelayOnceWithoutRepeatAndHardLandingAtTouchdown()
        {
            // Airborne start, landing lights on, strobes off.
            var f = new Flight(Shipped, false) { T = { AltFt = 3000, AglFt = 2500, Eng1 = 1, LightStates = 7, GsKt = 150 } };
            f.Run(29);
            Assert.Empty(f.Trk.Deductions);
            // The deduction appears on the 30th second and not on the 29th, so the shipped rule
            // waits about 30 s.
            f.Run(1);
            Assert.Single(f.Trk.Deductions);
            f.Run(60);
            // One second with strobes on, then 40 s off again; the single deduction shows that
            // this rule does not fire a second time.
            f.T.LightStates = 23;
            f.Run(1);
            f.T.LightStates = 7;
            f.Run(40);
            Assert.Equal(new[] { "Strobe lights off in flight" }, f.Trk.Deductions.Select(d => d.Item1));

            f.T.VsFpm = -600;
            f.Run(61);
            Assert.Equal("approach", f.Trk.Phase);
            // TouchdownFps 12 is expected as -720 fpm, that is 12 × 60.
            f.T.OnGround = 1; f.T.AglFt = 0; f.T.TouchdownFps = 12;
            f.Run(1);
            Assert.Equal(-720, f.Trk.LandingFpm);
            Assert.Equal(Tuple.Create("Hard landing above 600 fpm", 15), f.Trk.Deductions.Last());
            // 100 less the 15 for the hard landing gives 85, so the score of 80 means the strobe
            // rule cost 5.
            Assert.Equal(80, f.Trk.Score);
        }

        [Fact]
        public void RepeatingRuleWaitsOutItsCooldown()
        {
            var f = new Flight(Shipped, false) { T = { AltFt = 3000, AglFt = 2500, Eng1 = 1, LightStates = 23, GsKt = 150, BankDeg = 40 } };
            // A 40° bank fires within 3 s. After a 1 s break and 10 s more of bank there is still
            // one deduction, so the cooldown has not run out. After 60 s level and 3 s banked, a
            // second deduction is expected.
            f.Run(3);
            Assert.Single(f.Trk.Deductions);
            f.T.BankDeg = 0; f.Run(1);
            f.T.BankDeg = 40; f.Run(10);
            Assert.Single(f.Trk.Deductions);
            f.T.BankDeg = 0; f.Run(60);
            f.T.BankDeg = 40; f.Run(3);
            Assert.Equal(2, f.Trk.Deductions.Count);
        }

        [Fact]
        public void RefuelTeleportAndGapAreCountedApart()
        {
            var f = new Flight(Shipped, false) { T = { AltFt = 3000, AglFt = 2500, Eng1 = 1, LightStates = 23, GsKt = 150 } };
            f.Run(5);
            // A 200 lb rise in one sample counts as a refuel of 200 × LbsToKg kg.
            f.T.FuelLbs += 200;
            f.Run(1);
            Assert.Equal(200 * Tracker.LbsToKg, f.Trk.RefuelKg, 6);
            Assert.Equal("Fuel added during the flight", f.Trk.Deductions.Single().Item1);
            // Burned fuel stays start minus current.
            Assert.Equal(f.Trk.FuelStartKg, f.Trk.FuelKg, 6);

            double nm = f.Trk.DistanceNm;
            // A jump of one degree of latitude, about 60 nm, in one second counts as a teleport
            // and adds nothing to the distance.
            f.T.Lat += 1;
            f.Run(1);
            Assert.Equal(1, f.Trk.TeleportCount);
            Assert.Equal(nm, f.Trk.DistanceNm, 6);

            double paused = f.Trk.PausedSeconds, flown = f.Trk.FlightMinutes;
            // Nine extra seconds plus the one Run adds make a 10 s gap. All of it is expected in
            // PausedSeconds and none in FlightMinutes.
            f.Now = f.Now.AddSeconds(9);
            f.Run(1);
            Assert.Equal(paused + 10, f.Trk.PausedSeconds, 6);
            Assert.Equal(flown, f.Trk.FlightMinutes, 6);
            // Within 30 s of the gap a fuel rise is no refuel.
            f.T.FuelLbs += 200;
            f.Run(1);
            Assert.Single(f.Trk.Deductions);
        }

        [Fact]
        public void LvarFlagsSetLightsBrakeAndSystems()
        {
            var p = new Profile
            {
                Name = "Lvar",
                Lvars = new Dictionary<string, LvarFn>
                {
                    ["landing"] = new LvarFn { Any = { new List<string> { "L:LDG>=1" } } },
                    ["beacon"] = new LvarFn { Any = { new List<string> { "L:BCN=1", "L:BAT!=0" } } },
                    ["strobe"] = new LvarFn { Any = { new List<string> { "L:STR=1" } }, Unknown = { "L:STR=2" } },
                    ["brake"] = new LvarFn { Any = { new List<string> { "L:PB>0" } } },
                    ["seatbelts"] = new LvarFn { Any = { new List<string> { "L:SB=1" } } },
                }
            };
            var sys = new Dictionary<string, bool>();
            // LightSwitches starts non-zero, so Lights reads the switches here until Apply clears
            // them.
            var t = new Telemetry { LightStates = 0, LightSwitches = 1 };
            var lv = new LvarState();
            lv.Apply(p, new Dictionary<string, double> { ["L:LDG"] = 2, ["L:BCN"] = 1, ["L:BAT"] = 0, ["L:STR"] = 1, ["L:PB"] = 1, ["L:SB"] = 1 }, ref t, sys);
            // The beacon's one AND-group fails on L:BAT.
            Assert.Equal(4 | 16, t.Lights);
            // With the switches cleared, Lights falls back to LightStates, which Apply has set.
            Assert.Equal(0, t.LightSwitches);
            Assert.Equal(1, t.ParkBrake);
            Assert.True(sys["seatbelts"]);
            // Each variable appears once, in the order the profile first names it.
            Assert.Equal(new[] { "L:LDG", "L:BCN", "L:BAT", "L:STR", "L:PB", "L:SB" }, LvarState.Names(p));

            // While the unknown expression holds, the strobe keeps its last state.
            lv.Apply(p, new Dictionary<string, double> { ["L:LDG"] = 0, ["L:STR"] = 2, ["L:PB"] = 0 }, ref t, sys);
            Assert.Equal(16, t.Lights);
            Assert.Equal(0, t.ParkBrake);
            Assert.False(sys["seatbelts"]);
        }

        [Fact]
        public void RecoveryDecidesFromASnapshotSavedAsJson()
        {
            var f = new Flight(Shipped, false) { T = { AltFt = 3000, AglFt = 2500, GsKt = 150 } };
            f.Run(5);
            var snap = JsonSerializer.Deserialize<FlightSnap>(JsonSerializer.Serialize(f.Trk.Snap(null)));
            var t = f.T;

            // Ten minutes later at the same position the snapshot may resume, reporting 10 minutes
            // and 0 nm.
            Assert.Equal("ok", Recovery.Decide(snap, f.Now.AddMinutes(10), t, Shipped, out var min, out var nm));
            Assert.Equal(10, min, 3);
            Assert.Equal(0, nm, 3);
            // Without telemetry the verdict is "wait".
            Assert.Equal("wait", Recovery.Decide(snap, f.Now, null, Shipped, out _, out _));
            // The "old" verdict at 121 minutes and "ok" at 10 show that the shipped
            // ResumeMaxMinutes lies between those two values.
            Assert.Equal("old", Recovery.Decide(snap, f.Now.AddMinutes(121), t, Shipped, out _, out _));
            t.AtcModel = "OTHER";
            Assert.Equal("type", Recovery.Decide(snap, f.Now, t, Shipped, out _, out _));
            // Without an ATC model on either side the profile decides.
            t.AtcModel = "";
            t.Lat += 1;
            // One degree of latitude is reported as about 60 nm, which is beyond the shipped
            // ResumeMaxNm.
            Assert.Equal("far", Recovery.Decide(snap, f.Now, t, Shipped, out _, out nm));
            Assert.Equal(60, nm, 0);

            var restored = Tracker.Restore(snap, Shipped);
            // Five seconds airborne at 3000 ft was enough for the tracker to reach climb, and the
            // restored tracker keeps that phase.
            Assert.Equal("climb", restored.Phase);
            Assert.Equal(f.Trk.DistanceNm, restored.DistanceNm);
        }

        [Fact]
        public void ProfileForMatchesTitlePatternsElseDefault()
        {
            var cfg = new FlightConfig
            {
                Profiles =
                {
                    new Profile { Name = "Default" },
                    new Profile { Name = "Airbus", Match = { "A320", "A321" }, Flaps = { "UP", "1" } },
                }
            };
            // "a321neo" contains "A321" when case is ignored.
            Assert.Equal("Airbus", cfg.ProfileFor("FlyByWire a321neo").Name);
            Assert.Equal("Default", cfg.ProfileFor("Cessna 172").Name);
            Assert.Equal("Default", cfg.ProfileFor(null).Name);
            Assert.Equal("UP", cfg.Profiles[1].FlapText(0));
            // Index 3 is past the two detents named, so its number is returned as text.
            Assert.Equal("3", cfg.Profiles[1].FlapText(3));
            Assert.Equal(16, Shipped.Rules.Count);
            Assert.Equal("Default", Shipped.ProfileFor("Any").Name);
        }

        [Fact]
        public void AirportFindsRunwayEndPlaceAndStand()
        {
            // The east-west size of a degree of longitude at 48° is 111120 × cos 48° m, so 27's
            // threshold sits 3000 m east of 09's.
            double cos = Math.Cos(48 * Math.PI / 180);
            var a = new AirportInfo
            {
                Icao = "LZIB",
                Ends =
                {
                    new RunwayEnd { Name = "09", Lat = 48, Lon = 17, Hdg = 90, LengthM = 3000 },
                    new RunwayEnd { Name = "27", Lat = 48, Lon = 17 + 3000 / (111120 * cos), Hdg = 270, LengthM = 3000 },
                    new RunwayEnd { Name = "13", Lat = 48.01, Lon = 17, Hdg = 130, LengthM = 2000 },
                },
                Stands = { new Stand { Name = "A1", Lat = 48.005, Lon = 17.01 }, new Stand { Name = "A2", Lat = 48.006, Lon = 17.01 } }
            };
            // 100 m past the 09 threshold, 10 m north: left of the centreline.
            double lat = 48 + 10 / 111120.0, lon = 17 + 100 / (111120 * cos);
            a.Ends[0].Place(lat, lon, out var along, out var cl);
            Assert.Equal(100, along, 3);
            Assert.Equal(-10, cl, 3);
            // From 27, heading 270°: de = 100 − 3000 = −2900 and dn = 10. With sin h = −1 and cos
            // h = 0, along = 2900 and cl = +10, to the right of the centreline.
            a.Ends[1].Place(lat, lon, out along, out cl);
            Assert.Equal(2900, along, 3);
            Assert.Equal(10, cl, 3);

            // Diff(95, 130) is −35, so 13 is outside the 30° window and 09 alone qualifies.
            Assert.Equal("09", a.Best(lat, lon, 95).Name);
            Assert.Equal("27", a.Best(lat, lon, 265).Name);
            // 110° is within 30° of both 09 and 13; 09's centreline passes nearer.
            Assert.Equal("09", a.Best(lat, lon, 110).Name);
            Assert.Null(a.Best(lat, lon, 200));
            Assert.Equal(-20, AirportInfo.Diff(350, 10));
            // Diff(80, 270): −190 % 360 is −190 in C#; adding 540 gives 350, 350 % 360 is 350, and
            // 350 − 180 is 170.
            Assert.Equal(170, AirportInfo.Diff(80, 270));

            // A1 is 0.0001° of latitude away, about 0.006 nm, and A2 0.0009° away, so A1 is
            // nearest and within 0.15 nm.
            Assert.Equal("A1", a.NearestStand(48.0051, 17.01, 0.15));
            // At 48.1 the nearest stand is about 5.7 nm off, beyond 0.15 nm, so the result is
            // null.
            Assert.Null(a.NearestStand(48.1, 17.01, 0.15));
        }
    }
}
