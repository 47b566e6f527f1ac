/*
 * Turns polled X-Plane values into one Telemetry snapshot and detects touchdowns. XPlaneMap names
 * the datarefs to poll, as Numbers and Texts. Build reads the numeric values from a dictionary,
 * converts metric units to feet, knots and pounds, and packs the light switches into a bit mask.
 * XPlaneTouch is a stateful tracker that is fed one frame at a time. It records the sink rate on
 * the first ground frame after flight, collects peak G for half a second, and then returns one
 * Result. Its Fps property holds the same sink rate in ft/s that Build accepts as touchFps.
 */
using System;
using System.Collections.Generic;
using VelleBex.Flight;

namespace VelleBex.Sim
{
    // X-Plane dataref names and the unit converters that turn them into Telemetry.
    public static class XPlaneMap
    {
        /// <summary>
        /// Title, Tail and Model are read as strings rather than numbers; Build replaces a null
        /// value with an empty string.
        /// </summary>
        public const string Title = "sim/aircraft/view/acf_ui_name";
        public const string Tail = "sim/aircraft/view/acf_tailnum";
        public const string Model = "sim/aircraft/view/acf_ICAO";
        public const string Lat = "sim/flightmodel/position/latitude";
        public const string Lon = "sim/flightmodel/position/longitude";
        public const string Elevation = "sim/flightmodel/position/elevation"; // MSL, m
        public const string Agl = "sim/flightmodel/position/y_agl";
        public const string Ias = "sim/flightmodel/position/indicated_airspeed"; // kt
        public const string Gs = "sim/flightmodel/position/groundspeed"; // m/s
        public const string Hdg = "sim/flightmodel/position/true_psi"; // deg true
        /// <summary>
        /// This value is already in feet per minute, so Build copies it into VsFpm unchanged;
        /// LocalVy is in m/s and Build does not use it.
        /// </summary>
        public const string Vs = "sim/flightmodel/position/vh_ind_fpm";
        public const string LocalVy = "sim/flightmodel/position/local_vy"; // m/s, +up
        public const string Pitch = "sim/flightmodel/position/true_theta"; // negated into PitchDeg
        public const string Roll = "sim/flightmodel/position/true_phi"; // negated into BankDeg
        public const string Fuel = "sim/flightmodel/weight/m_fuel_total"; // kg
        public const string Weight = "sim/flightmodel/weight/m_total"; // kg
        public const string Flaps = "sim/cockpit2/controls/flap_handle_request_ratio"; // 0..1
        /// <summary>
        /// Build multiplies this count by the Flaps ratio and rounds to get FlapsIndex; a ratio of
        /// 0.5 with 4 detents gives round(2.0) = 2.
        /// </summary>
        public const string Detents = "sim/aircraft/controls/acf_flap_detents"; // detent count
        public const string Autopilot = "sim/cockpit2/autopilot/servos_on";
        public const string Days = "sim/time/local_date_days"; // days since Jan 1
        public const string Zulu = "sim/time/zulu_time_sec"; // Zulu seconds into day
        public const string Gear = "sim/cockpit2/controls/gear_handle_down"; // 0/1
        public const string ParkBrake = "sim/flightmodel/controls/parkbrake"; // 0..1
        public const string OnGround = "sim/flightmodel/failures/onground_any"; // 0/1
        /// <summary>
        /// Build clamps SimRate to at least 1, so a missing value (read as 0) or a slowed sim both
        /// report 1.
        /// </summary>
        public const string SimSpeed = "sim/time/sim_speed"; // 1 = real time
        public const string Paused = "sim/time/paused";
        public const string Replay = "sim/time/is_in_replay";
        // Replay and path override both count as Slew.
        public const string Override = "sim/operation/override/override_planepath";
        public const string Engine = "sim/flightmodel/engine/ENGN_running"; // 1 = running
        public const string WindDir = "sim/weather/aircraft/wind_now_direction_degt";
        public const string WindMs = "sim/weather/aircraft/wind_now_speed_msc";
        public const string G = "sim/flightmodel2/misc/gforce_normal";
        public const string Stall = "sim/cockpit2/annunciators/stall_warning";
        public const string Overspeed = "sim/flightmodel/failures/over_vne";
        public const string Crashed = "sim/flightmodel2/misc/has_crashed";
        // Light bits: nav 1, beacon 2, landing 4, taxi 8, strobe 16.
        public const string Nav = "sim/cockpit2/switches/navigation_lights_on";
        public const string Beacon = "sim/cockpit2/switches/beacon_on";
        public const string Landing = "sim/cockpit2/switches/landing_lights_on";
        public const string Taxi = "sim/cockpit2/switches/taxi_light_on";
        public const string Strobe = "sim/cockpit2/switches/strobe_lights_on";
        // Frequencies come in kHz and are divided by 1000 into MHz.
        public const string Com1 = "sim/cockpit2/radios/actuators/com1_frequency_hz_833";
        public const string Com1Stby = "sim/cockpit2/radios/actuators/com1_standby_frequency_hz_833";
        public const string Com2 = "sim/cockpit2/radios/actuators/com2_frequency_hz_833";
        public const string Com2Stby = "sim/cockpit2/radios/actuators/com2_standby_frequency_hz_833";
        public const string ComTx = "sim/cockpit2/radios/actuators/audio_com_selection"; // 6 = COM1, 7 = COM2
        public const string Com1Rx = "sim/cockpit2/radios/actuators/audio_selection_com1";
        public const string Com2Rx = "sim/cockpit2/radios/actuators/audio_selection_com2";

        /// <summary>
        /// Equals 3.28084 ft per m times 60 s per min, which turns m/s into ft/min.
        /// </summary>
        public const double FpmPerMs = 196.85;
        const double KtPerMs = 1.94384, FtPerM = 3.28084, LbsPerKg = 2.20462;

        /// <summary>
        /// Only these two names are treated as arrays.
        /// </summary>
        public static bool IsArray(string name) => name == Override || name == Engine;

        // Up to four engines; index 0 is the bare dataref name.
        public const int Engines = 4;
        /// <summary>
        /// Eng(3) gives "sim/flightmodel/engine/ENGN_running[3]", which Build reads into Eng4; an
        /// engine name missing from the polled values reads as 0.
        /// </summary>
        public static string Eng(int index) =>
            index == 0 ? Engine : Engine + "[" + index + "]";

        // Sim clock in absolute seconds: Jan 1 of the given year, plus whole days into
        // the year, plus the Zulu time of day.
        public static double AbsSec(int year, double days, double zulu) =>
            (new DateTime(year, 1, 1) - new DateTime(1, 1, 1)).TotalSeconds
            + Math.Floor(days) * 86400 + zulu;

        // COM radios 1..2 within the 118-137 MHz band.
        public static bool IsCom(int radio, double mhz) =>
            (radio == 1 || radio == 2) && mhz >= 118 && mhz < 137;

        /// <summary>
        /// Every read goes through Sm, so a missing dataref yields 0 instead of throwing. The date
        /// dataref counts days only from Jan 1, so SimAbsSec borrows the year from the current UTC
        /// clock. For example, days 45.7 and zulu 3600 give midnight Jan 1 + 45 × 86400 + 3600
        /// seconds.
        /// </summary>
        public static Telemetry Build(IReadOnlyDictionary<string, double> v, string title, string tail, string model,
                double touchFps)
        {
            double Sm(string k) => v.TryGetValue(k, out var x) ? x : 0;
            // With nav and strobe on, f = 1 | 16 = 17; each switch counts as on above 0.5, and the
            // same mask fills both LightStates and LightSwitches.
            int f = (Sm(Nav) > 0.5 ? 1 : 0) | (Sm(Beacon) > 0.5 ? 2 : 0) | (Sm(Landing) > 0.5 ? 4 : 0)
                    | (Sm(Taxi) > 0.5 ? 8 : 0) | (Sm(Strobe) > 0.5 ? 16 : 0);
            // ComTx 6 sets Com1Tx to 1 and 7 sets Com2Tx to 1; any other value leaves both at 0.
            // Pitch and roll are negated so that their signs flip relative to X-Plane.
            return new Telemetry
            {
                Title = title ?? "",
                AtcId = tail ?? "",
                AtcModel = model ?? "",
                Lat = Sm(Lat), Lon = Sm(Lon),
                AltFt = Sm(Elevation) * FtPerM,
                AglFt = Sm(Agl) * FtPerM,
                IasKt = Sm(Ias),
                GsKt = Sm(Gs) * KtPerMs,
                HdgTrue = Sm(Hdg),
                VsFpm = Sm(Vs),
                FuelLbs = Sm(Fuel) * LbsPerKg,
                FlapsPct = Sm(Flaps) * 100,
                GearHandle = Sm(Gear),
                ParkBrake = Sm(ParkBrake) > 0.5 ? 1 : 0,
                OnGround = Sm(OnGround),
                SimRate = Math.Max(1, Sm(SimSpeed)),
                Slew = (Sm(Replay) > 0.5 || Sm(Override) > 0.5) ? 1 : 0,
                TouchdownFps = touchFps,
                Eng1 = Sm(Engine), Eng2 = Sm(Eng(1)), Eng3 = Sm(Eng(2)), Eng4 = Sm(Eng(3)),
                TotalWeightLbs = Sm(Weight) * LbsPerKg,
                SimAbsSec = AbsSec(DateTime.UtcNow.Year, Sm(Days), Sm(Zulu)),
                FlapsIndex = Math.Round(Sm(Flaps) * Sm(Detents)),
                Autopilot = Sm(Autopilot),
                WindDir = Sm(WindDir),
                LightStates = f, LightSwitches = f,
                WindKt = Sm(WindMs) * KtPerMs,
                PitchDeg = -Sm(Pitch), BankDeg = -Sm(Roll),
                GForce = Sm(G),
                Stall = Sm(Stall),
                Overspeed = Sm(Overspeed),
                Com1 = Sm(Com1) / 1000, Com1Stby = Sm(Com1Stby) / 1000,
                Com2 = Sm(Com2) / 1000, Com2Stby = Sm(Com2Stby) / 1000,
                Com1Tx = Sm(ComTx) == 6 ? 1 : 0, Com1Rx = Sm(Com1Rx),
                Com2Tx = Sm(ComTx) == 7 ? 1 : 0, Com2Rx = Sm(Com2Rx),
            };
        }

        // Numeric datarefs to poll, in order.
        public static readonly string[] Numbers =
        {
            Lat, Lon, Elevation, Agl, Ias, Gs, Hdg, Vs, LocalVy, Pitch, Roll, Fuel, Flaps,
            Gear, ParkBrake, OnGround, SimSpeed, Paused, Replay, Override, Engine, WindDir,
            WindMs, G, Stall, Overspeed, Crashed, Nav, Beacon, Landing, Taxi, Strobe,
            Com1, Com1Stby, Com2, Com2Stby, ComTx, Com1Rx, Com2Rx, Weight, Detents,
            Autopilot, Days, Zulu,
        };
        /// <summary>
        /// Polled separately from Numbers because these values are strings and are passed to Build
        /// as parameters.
        /// </summary>
        public static readonly string[] Texts = { Title, Tail, Model };
    }

    // Touchdown detection: sink rate at touchdown and peak G over a short window after it.
    public sealed class XPlaneTouch
    {
        /// <summary>
        /// How long after touchdown the G values keep feeding the peak before the result is
        /// returned.
        /// </summary>
        static readonly TimeSpan PeakWindow = TimeSpan.FromSeconds(0.5);

        /// <summary>
        /// DateTime.MinValue means "not set"; this holds the start of the current airborne stretch.
        /// </summary>
        DateTime _airSince = DateTime.MinValue;
        DateTime _touchAt = DateTime.MinValue;
        /// <summary>
        /// The most recent airborne sink rate in ft/s, overwritten on each airborne frame.
        /// </summary>
        double _airFps;
        double _peak;

        // Sink rate (ft/s) captured at the last touchdown.
        public double Fps { get; private set; }

        /// <summary>
        /// Fpm is negative for a descent, and Valid marks a landing that met the minimum airtime
        /// and sink-rate checks.
        /// </summary>
        public struct Result { public double Fpm, G; public bool Valid; }

        // The first ground frame takes the last airborne sink rate; the peak G window
        // runs 0.5s after that before a result is returned.
        public Result? Update(bool ground, double vyMs, double g, bool ignore, DateTime now)
        {
            // Clears both timestamps, so a pending touchdown is dropped and the next airborne
            // frame starts timing afresh; Fps keeps its old value.
            if (ignore) { _airSince = _touchAt = DateTime.MinValue; return null; }
            if (!ground)
            {
                if (_airSince == DateTime.MinValue) _airSince = now;
                // For vy = −1.5 m/s: 1.5 × 196.85 / 60 ≈ 4.92 ft/s. Climbing gives a negative
                // value, which is clamped to 0.
                _airFps = Math.Max(0, -vyMs * XPlaneMap.FpmPerMs / 60);
            }
            else if (_airSince != DateTime.MinValue && _touchAt == DateTime.MinValue)
            { _touchAt = now; _peak = 0; Fps = _airFps; }
            // Ground frames with no earlier airborne frame, such as starting on a runway, never
            // arm a touchdown, so they return null.
            if (_touchAt == DateTime.MinValue) return null;
            // The peak includes the touchdown frame and every later frame in the window, even if
            // the aircraft bounces back into the air.
            _peak = Math.Max(_peak, g);
            if (now - _touchAt < PeakWindow) return null;
            // With Fps 4.92, Fpm = −round(295.2) = −295. Valid needs at least 1 s between going
            // airborne and touchdown, and a sink rate above 0.01 ft/s.
            var r = new Result { Fpm = -Math.Round(Fps * 60), G = _peak,
                Valid = (_touchAt - _airSince).TotalSeconds >= 1 && Fps > 0.01 };
            // If the aircraft is airborne when the window ends, as after a bounce, the airborne
            // timer restarts now. The next touchdown then needs another full second of flight to
            // count as Valid.
            _airSince = ground ? DateTime.MinValue : now;
            _touchAt = DateTime.MinValue;
            return r;
        }
    }
}
