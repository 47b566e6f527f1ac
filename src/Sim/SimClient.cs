/*
 * Connects to the simulator through SimConnect, retrying every 5 s from a dispatcher timer. The
 * window behind _hwnd receives the WM_USER_SIMCONNECT message and must call Receive, which runs
 * the callbacks. OnOpen registers three data definitions: telemetry polled each second, a
 * per-frame contact block enabled only near the ground, and an LVAR probe rebuilt whenever the
 * aircraft title changes. OnData routes each reply by request id. Probe values go into LvarValues,
 * contact samples drive touchdown detection, and telemetry is raised through Sample. Close resets
 * the connection state so the next timer tick can reopen.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using Microsoft.FlightSimulator.SimConnect;
using VelleBex.Flight;

namespace VelleBex.Sim
{
    /// <summary>Talks to MSFS via SimConnect; messages are pumped through <see cref="Receive"/>.</summary>
    public sealed class SimClient : IDisposable
    {
        /// <summary>
        /// Passed to the SimConnect constructor; SimConnect posts this message to the window when
        /// data is waiting.
        /// </summary>
        public const int WM_USER_SIMCONNECT = 0x0402;

        /// <summary>
        /// Set only at the end of OnOpen and cleared only in Close.
        /// </summary>
        public bool Connected { get; private set; }
        /// <summary>
        /// Updated only from the Pause system event, and not reset by Close.
        /// </summary>
        public bool Paused { get; private set; }
        /// <summary>
        /// Kept until OnOpen replaces it with the name reported by the sim.
        /// </summary>
        public string SimName { get; private set; } = "MSFS";
        /// <summary>
        /// Fires with a "name=value " line, and only when that line differs from the previous one.
        /// </summary>
        public event Action<string> LProbe;
        public event Action Crashed;

        // One-shot facility reads (procedures/airport)
        public event Action<System.Collections.Generic.List<object>> ProceduresReady;
        /// <summary>
        /// Not raised when the airport reader's result is null.
        /// </summary>
        public event Action<Flight.AirportInfo> AirportReady;
        /// <summary>
        /// Example: a touchdown velocity of 2.5 ft/s is reported as -150.
        /// </summary>
        public event Action<double, double> Touchdown;            // fpm, G
        public event Action<Telemetry> Sample;
        public event Action<bool> ConnectionChanged;
        public event Action<string> Log;

        private readonly IntPtr _hwnd;
        private readonly DispatcherTimer _retry;
        private SimConnect _sc;
        /// <summary>
        /// UtcNow of the last telemetry sample. MinValue means none yet, so the watchdog cannot
        /// fire before the first sample arrives.
        /// </summary>
        private DateTime _last = DateTime.MinValue;

        /// <summary>
        /// Def values are SimConnect definition ids and Req values are the request ids OnData
        /// compares against.
        /// </summary>
        private enum Def { Tel = 0, Contact = 1, LProbe = 2 }
        private enum Req { Tel = 0, Contact = 1, LProbe = 2 }
        private enum Evt { Pause = 0, Sim = 1, Crashed = 2 }

        public SimClient(IntPtr hwnd)
        {
            _hwnd = hwnd;
            _retry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _retry.Tick += (s, e) => Tick();
        }

        /// <summary>
        /// Tries to connect at once, then leaves retries and the watchdog to the timer.
        /// </summary>
        public void Start()
        {
            Tick();
            _retry.Start();
        }

        /// <summary>
        /// With no handle it tries to open. If connected, having had data, unpaused and silent for
        /// over 60 s, it closes, and the next tick reopens. A handle that is still waiting for its
        /// open message is left alone.
        /// </summary>
        private void Tick()
        {
            if (_sc == null) TryOpen();
            else if (Connected && _last != DateTime.MinValue && (DateTime.UtcNow - _last).TotalSeconds > 60 && !Paused)
            {
                Log?.Invoke("No data for 60 s – reconnecting");
                Close();
            }
        }

        private void TryOpen()
        {
            try
            {
                // Throws COMException when the sim is not running, which the catch turns back into
                // "no handle".
                _sc = new SimConnect("VelleBex", _hwnd, WM_USER_SIMCONNECT, null, 0);
                _sc.OnRecvOpen += OnOpen;
                _sc.OnRecvQuit += (s, d) => Close();
                _sc.OnRecvException += (s, d) =>
                    Log?.Invoke("SimConnect exception " + d.dwException + " (send " + d.dwSendID + ", index " + d.dwIndex + ")");
                _sc.OnRecvSimobjectData += OnData;
                _sc.OnRecvEvent += OnEvent;
                // Request id 200 goes to the airport reader; every other id goes to the procedure
                // reader.
                _sc.OnRecvFacilityData += (s, d) => { if (d.UserRequestId == 200) _airport.Item(d); else _proc.Item(d); };
                _sc.OnRecvFacilityDataEnd += (s, d) =>
                {
                    if (d.RequestId == 200)
                    {
                        var ai = _airport.Result();
                        if (ai != null) AirportReady?.Invoke(ai);
                    }
                    else ProceduresReady?.Invoke(_proc.Result());
                };
            }
            catch (COMException) { _sc = null; }   // sim not running yet
        }

        private void OnOpen(SimConnect s, SIMCONNECT_RECV_OPEN d)
        {
            // Any application name containing "SunRise" is shown as "MSFS 2024"; otherwise the
            // name is shown with its major version.
            SimName = d.szApplicationName.IndexOf("SunRise", StringComparison.OrdinalIgnoreCase) >= 0 ? "MSFS 2024"
                : d.szApplicationName + " " + d.dwApplicationVersionMajor;
            void Add(string name, string unit, SIMCONNECT_DATATYPE type) =>
                s.AddToDataDefinition(Def.Tel, name, unit, type, 0, SimConnect.SIMCONNECT_UNUSED);
            // The Add calls must follow Telemetry's field order and types exactly, because
            // RegisterDataDefineStruct fills that struct sequentially.
            Add("TITLE", null, SIMCONNECT_DATATYPE.STRING256);
            Add("ATC ID", null, SIMCONNECT_DATATYPE.STRING32);
            Add("PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            Add("PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            Add("PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
            Add("PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64);
            Add("AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64);
            Add("GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64);
            Add("PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            Add("VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64);
            Add("FUEL TOTAL QUANTITY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64);
            Add("FLAPS HANDLE PERCENT", "percent", SIMCONNECT_DATATYPE.FLOAT64);
            Add("GEAR HANDLE POSITION", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("SIMULATION RATE", "number", SIMCONNECT_DATATYPE.FLOAT64);
            Add("IS SLEW ACTIVE", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second", SIMCONNECT_DATATYPE.FLOAT64);
            Add("GENERAL ENG COMBUSTION:1", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("AMBIENT WIND DIRECTION", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            Add("LIGHT ON STATES", "mask", SIMCONNECT_DATATYPE.FLOAT64);
            Add("AMBIENT WIND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64);
            Add("PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            Add("PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
            Add("G FORCE", "GForce", SIMCONNECT_DATATYPE.FLOAT64);
            Add("STALL WARNING", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("OVERSPEED WARNING", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("LIGHT STATES", "mask", SIMCONNECT_DATATYPE.FLOAT64);
            Add("GENERAL ENG COMBUSTION:2", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("GENERAL ENG COMBUSTION:3", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("GENERAL ENG COMBUSTION:4", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("TOTAL WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64);
            Add("ABSOLUTE TIME", "seconds", SIMCONNECT_DATATYPE.FLOAT64);
            Add("FLAPS HANDLE INDEX", "number", SIMCONNECT_DATATYPE.FLOAT64);
            Add("UNLIMITED FUEL", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("AUTOPILOT MASTER", "bool", SIMCONNECT_DATATYPE.FLOAT64);
            Add("ATC MODEL", null, SIMCONNECT_DATATYPE.STRING64);
            s.RegisterDataDefineStruct<Telemetry>(Def.Tel);
            // A new connection has no probe definition yet, so clearing the title makes the first
            // telemetry sample call DefineLvars.
            _lTitle = null;   // force LVAR (re-)definition
            // LVAR probe
            s.RegisterDataDefineStruct<LProbeData>(Def.LProbe);
            // These seven fields must match Contact's order: Ground, Fps, G, Slew, Lat, Lon, Hdg.
            s.AddToDataDefinition(Def.Contact, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            s.AddToDataDefinition(Def.Contact, "PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            s.AddToDataDefinition(Def.Contact, "G FORCE", "GForce", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            s.AddToDataDefinition(Def.Contact, "IS SLEW ACTIVE", "bool", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            s.AddToDataDefinition(Def.Contact, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            s.AddToDataDefinition(Def.Contact, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            s.AddToDataDefinition(Def.Contact, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            s.RegisterDataDefineStruct<Contact>(Def.Contact);
            s.RequestDataOnSimObject(Req.Tel, Def.Tel, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, 0, 0, 0, 0);
            s.SubscribeToSystemEvent(Evt.Pause, "Pause");
            s.SubscribeToSystemEvent(Evt.Sim, "Sim");
            s.SubscribeToSystemEvent(Evt.Crashed, "Crashed");

            _airport.Define(s);
            _proc.Define(s);
            // Connected is set only after all definitions and subscriptions are in place.
            Connected = true;
            ConnectionChanged?.Invoke(true);
            Log?.Invoke("Connected to " + SimName);
        }

        /// <summary>
        /// Mirrors whether the per-frame contact request is currently active.
        /// </summary>
        private bool _contactEnabled;
        private bool _contactWasAir;   // airborne seen since the last reset
        /// <summary>
        /// UtcNow of the first airborne contact frame in the current stretch.
        /// </summary>
        private DateTime _airSince = DateTime.MinValue;
        /// <summary>
        /// _lLast is the last probe line raised; _lTitle is the title the probe was defined for.
        /// </summary>
        private string _lLast, _lTitle;
        /// <summary>
        /// Slot i of the probe array holds the value of _lNames[i].
        /// </summary>
        private string[] _lNames = new string[0];
        /// <summary>
        /// At most this many LVARs are read, matching LProbeData's fixed array.
        /// </summary>
        public const int MaxL = 32;
        /// <summary>
        /// Supplies the LVAR names for an aircraft title. When null, no probe is defined.
        /// </summary>
        public Func<string, System.Collections.Generic.IEnumerable<string>> LvarsFor;
        /// <summary>
        /// Rebuilt on every probe reply and emptied whenever the probe is redefined.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, double> LvarValues { get; } =
            new System.Collections.Generic.Dictionary<string, double>();

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct LProbeData { [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxL)] public double[] V; }

        private void OnData(SimConnect s, SIMCONNECT_RECV_SIMOBJECT_DATA d)
        {
            if (d.dwRequestID == (uint)Req.LProbe && d.dwData != null && d.dwData.Length > 0)
            {
                var v = ((LProbeData)d.dwData[0]).V;
                var line = new StringBuilder();
                LvarValues.Clear();
                // Example: names a and b with values 1 and 0 give "a=1 b=0 ". Padded slots beyond
                // _lNames are ignored.
                for (int i = 0; i < _lNames.Length; i++) { LvarValues[_lNames[i]] = v[i]; line.Append(_lNames[i]).Append('=').Append(v[i]).Append(' '); }
                var text = line.ToString();
                if (text != _lLast) { _lLast = text; LProbe?.Invoke(text); }
                return;
            }
            if (d.dwRequestID == (uint)Req.Contact && d.dwData != null && d.dwData.Length > 0)
            {
                var c = (Contact)d.dwData[0];
                var now = DateTime.UtcNow;
                // Slewing or pausing discards the airborne stretch, so moving the aircraft that
                // way never produces a touchdown.
                if (c.Slew > 0.5 || Paused) { _contactWasAir = false; _airSince = DateTime.MinValue; return; }
                if (c.Ground < 0.5) { if (!_contactWasAir) _airSince = now; _contactWasAir = true; return; }
                // One touchdown fires per air-to-ground transition; ground frames without a prior
                // airborne frame are ignored.
                if (!_contactWasAir) return;
                _contactWasAir = false;
                // bounces are dozens of milliseconds; the window needs a real gap first
                if ((now - _airSince).TotalSeconds >= 1.0 && c.Fps > 0.01 &&
                    !double.IsNaN(c.G) && !double.IsInfinity(c.G))
                {
                    LastTouchG = c.G; LastTouchLat = c.Lat; LastTouchLon = c.Lon; LastTouchHdg = c.Hdg;
                }
                // Touchdown velocity is negated and converted from per-second to per-minute.
                Touchdown?.Invoke(-Math.Round(c.Fps * 60.0), c.G);
                return;
            }
            if (d.dwRequestID != (uint)Req.Tel || d.dwData == null || d.dwData.Length == 0) return;
            // Only telemetry replies refresh the watchdog time.
            _last = DateTime.UtcNow;
            var t = (Telemetry)d.dwData[0];
            if (t.Title != _lTitle) { _lTitle = t.Title; DefineLvars(s, t.Title); }
            // Contact is wanted below 100 ft AGL when not slewing or paused, and the aircraft is
            // airborne, faster than 15 kt on the ground, or still has an airborne stretch pending.
            // Rolling at 10 kt after landing disables it.
            var want = t.AglFt < 100 && t.Slew < 0.5 && !Paused
                       && ((t.OnGround < 0.5 || t.GsKt > 15) || _contactWasAir);
            if (want != _contactEnabled)
            {
                _contactEnabled = want;
                // Disabling drops the pending stretch so a later enable starts fresh.
                if (!want) { _contactWasAir = false; _airSince = DateTime.MinValue; }
                // The period is switched only on a change, not re-requested with every sample.
                s.RequestDataOnSimObject(Req.Contact, Def.Contact, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    want ? SIMCONNECT_PERIOD.SIM_FRAME : SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
            }
            Sample?.Invoke(t);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Contact { public double Ground, Fps, G, Slew, Lat, Lon, Hdg; }
        /// <summary>
        /// Public fields that keep their values across reconnects, because Close does not reset
        /// them.
        /// </summary>
        public double LastTouchG;
        public double LastTouchLat;
        public double LastTouchLon;
        public double LastTouchHdg;

        private void OnEvent(SimConnect s, SIMCONNECT_RECV_EVENT d)
        {
            // dwData 1 means paused. Events other than Pause and Crashed are ignored.
            if (d.uEventID == (uint)Evt.Pause) Paused = d.dwData == 1;
            else if (d.uEventID == (uint)Evt.Crashed) Crashed?.Invoke();
        }

        private void DefineLvars(SimConnect s, string title)
        {
            // Polling stops before the definition is cleared and rebuilt.
            s.RequestDataOnSimObject(Req.LProbe, Def.LProbe, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
            s.ClearDataDefinition(Def.LProbe);
            LvarValues.Clear();
            _lLast = null;
            // At most MaxL names are kept. A null LvarsFor yields none, which leaves the probe
            // stopped.
            _lNames = (LvarsFor?.Invoke(title) ?? new string[0]).Take(MaxL).ToArray();
            if (_lNames.Length == 0) return;
            // All MaxL fields are always added so the block fills LProbeData. Missing slots repeat
            // the first name, so with 3 names, slots 3 to 31 read name 0.
            for (int i = 0; i < MaxL; i++)
                s.AddToDataDefinition(Def.LProbe, "L:" + _lNames[i < _lNames.Length ? i : 0],
                    "number", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            s.RequestDataOnSimObject(Req.LProbe, Def.LProbe, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SECOND, 0, 0, 0, 0);
        }

        /// <summary>Airport dump (runways, starts, parking, geometric transitions).</summary>
        public void RequestAirport(string icao)
        {
            // Ignored silently when not connected.
            if (_sc != null && Connected) _airport.Request(_sc, icao);
        }

        private readonly ProcedureReader _proc = new ProcedureReader();
        private readonly AirportReader _airport = new AirportReader();

        /// <summary>Dumps an airport's procedures; <see cref="ProceduresReady"/> fires when done.</summary>
        public bool RequestProcedures(string icao)
        {
            if (_sc == null || !Connected) return false;
            _proc.Request(_sc, icao);
            return true;
        }

        public void Receive()
        {
            // A COMException while pumping is treated as a lost connection; the timer reopens
            // later.
            try { _sc?.ReceiveMessage(); }
            catch (COMException) { Close(); }
        }

        private void Close()
        {
            // Disposal errors are swallowed because the handle is dropped either way.
            try { _sc?.Dispose(); } catch (Exception) { }
            _sc = null;
            _contactEnabled = false; _contactWasAir = false; _airSince = DateTime.MinValue;
            _last = DateTime.MinValue;
            // Events and the log fire only on a real transition, so repeated Close calls are
            // silent.
            if (Connected) { Connected = false; ConnectionChanged?.Invoke(false); Log?.Invoke("MSFS disconnected – waiting"); }
        }

        /// <summary>
        /// The timer stops first so no Tick can reopen during or after disposal.
        /// </summary>
        public void Dispose() { _retry.Stop(); Close(); }
    }
}
