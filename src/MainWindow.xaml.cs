/*
 * Runs the main window of a flight-tracking desktop app: a WebView2 page is the user interface,
 * and this class links it to the simulator client, the flight tracker, the airline web API and
 * weather and traffic feeds. Simulator samples arrive in OnSample, feed the Tracker, and go out to
 * the page as JSON messages through Post. Page commands come back through OnWebMessage. Shared
 * fields such as _armed, _pending, _pirepId, _filed and _trk hold one flight's lifecycle: start or
 * resume, tracking, then onblock, end, discard or reset. Messages posted before the page reports
 * "ready" are queued. Flight state is written to files under the application data folder so an
 * interrupted flight can be recovered or sent later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using VelleBex.Flight;
using VelleBex.Sim;
using VelleBex.Web;
using Microsoft.Web.WebView2.Core;

namespace VelleBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The virtual host name that the ui folder is mapped to. NavigationStarting and
        /// OnWebMessage compare against it, so the start URL in InitWeb must use this same host.
        /// </summary>
        private const string Host = "app.calmetix";
        /// <summary>
        /// WndProc takes this window message id as its signal to let the simulator client receive
        /// pending data.
        /// </summary>
        private const int WmUserSimConnect = 0x0402;
        /// <summary>
        /// Loaded once for the process from the ui/data folder next to the executable. Every
        /// Tracker, lvar profile lookup and recovery decision shares it.
        /// </summary>
        private static readonly FlightConfig _flightCfg = FlightConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "data"));

        private readonly Settings _cfg = Settings.Load();
        /// <summary>
        /// Holds page messages posted before "ready". They are replayed in order when the page
        /// reports ready, and the queue is then cleared.
        /// </summary>
        private readonly List<object> _queue = new List<object>();
        private SimClient _sim;
        /// <summary>
        /// Replaced with a new Tracker on start, reset and discard, and with a restored one on
        /// resume or close, so it cannot be readonly.
        /// </summary>
        private Tracker _trk = new Tracker(_flightCfg);
        private readonly LvarState _lvars = new LvarState();
        /// <summary>
        /// Timestamps start at DateTime.MinValue, so the first interval check against each one
        /// passes at once.
        /// </summary>
        private DateTime _lastFlush = DateTime.MinValue, _lastSave = DateTime.MinValue, _lastResume = DateTime.MinValue;
        /// <summary>
        /// Path of the shadow report for the current flight. It stays null until SaveShadow first
        /// picks a timestamped name.
        /// </summary>
        private string _shadowFile;
        /// <summary>
        /// Snapshot of an interrupted flight that is waiting for resume or discard. While it is
        /// set, update checks, self-update and loading of the saved report are skipped.
        /// </summary>
        private FlightSnap _pending;
        private AcarsLink _link;
        /// <summary>
        /// _pirepId is the id returned by prefile; null means a shadow flight that is only tracked
        /// locally. _dep and _arr are the ICAO codes the page sent at start.
        /// </summary>
        private string _pirepId, _dep, _arr;
        /// <summary>
        /// Clone of the last bids data. StartFlight indexes into it by the position the page sends.
        /// Until the first load it is a default element with Undefined kind, which StartFlight
        /// rejects.
        /// </summary>
        private JsonElement _bids;
        /// <summary>
        /// Set while a prefile is awaited, so a second start command cannot run at the same time.
        /// </summary>
        private bool _prefiling;
        /// <summary>
        /// Becomes true once FilePirep succeeds. It stops a later cancel or resend of the same
        /// report.
        /// </summary>
        private bool _filed;
        /// <summary>
        /// Position dictionaries recorded during an armed flight. SaveShadow writes them as
        /// "positions", and RestoreTrack reads them back from there.
        /// </summary>
        private readonly List<object> _track = new List<object>();
        private DateTime _lastTrack = DateTime.MinValue, _lastShadow = DateTime.MinValue, _routeAt = DateTime.MinValue;
        private DateTime _lastMapMetar = DateTime.MinValue, _lastRadar = DateTime.MinValue;
        /// <summary>
        /// Each flag prevents an overlapping fetch of the same kind while one is awaited.
        /// </summary>
        private bool _mapMetarBusy, _radarBusy;
        /// <summary>
        /// The last good radar message, reposted for up to five minutes instead of fetching again.
        /// </summary>
        private object _radarCache;
        private readonly HttpClient _trafficHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Sources whose traffic fetch is in flight, and the time each source was last tried, for
        /// the per-source throttle in Traffic.
        /// </summary>
        private readonly HashSet<string> _trafficBusy = new HashSet<string>();
        private readonly Dictionary<string, DateTime> _trafficAt = new Dictionary<string, DateTime>();
        private DateTime _lastSend = DateTime.MinValue;
        /// <summary>
        /// The newest sample after lvar values are applied. It is cleared on disconnect, so
        /// recovery decisions get no sample until the simulator reports again.
        /// </summary>
        private Telemetry? _lastT;
        /// <summary>
        /// True from start or resume until onblock, endflight, a disconnect or a reset. Only while
        /// it is set are samples fed to the tracker and flight.json saved.
        /// </summary>
        private bool _armed;
        private AmberApi _api;
        private readonly MetarService _wx = new MetarService();
        private DateTime _lastWx = DateTime.MinValue;
        private bool _depWx;
        private string _procIcao;
        /// <summary>
        /// Set by the page's "ready" command. Before that, Post queues messages and PostIfReady
        /// drops them.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Started only after a successful web connection. Every 30 seconds it refreshes live
        /// flights and bids.
        /// </summary>
        private readonly DispatcherTimer _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Raw text of the bids last posted. Bids are reposted only when the text changes; setting
        /// this to null forces the next load to post.
        /// </summary>
        private string _bidsRaw;
        private bool _winRestored;
        private bool _mapFull;
        private TabletServer _tablet;
        private DispatcherTimer _tabletTraffic;
        private LandingOverlay _lrm;
        /// <summary>
        /// _tabletJob keeps the job JSON so a restarted tablet server gets it again. The three _lrm
        /// colours come from the "chrome" command. _diag is the last diagnostic key written.
        /// </summary>
        private string _tabletJob, _lrmBar, _lrmLine, _lrmText, _diag;
        /// <summary>
        /// Deduction count last posted to the page. OnSample reposts the rules whenever the
        /// tracker's count differs from it.
        /// </summary>
        private int _ruleCount = 0;
        /// <summary>
        /// Report body loaded from the unsent-flight file. SendPirep uses it in preference to
        /// building a new body from the tracker.
        /// </summary>
        private JsonElement? _unsentBody;

        public MainWindow()
        {
            InitializeComponent();
            Topmost = _cfg.AlwaysOnTop;
            // Saved bounds are used only if they meet the minimum size and keep part of the window
            // on the virtual screen: at least 100 px inside each horizontal edge, the top no more
            // than 10 px above the screen and at least 30 px above its bottom. Example: screen
            // 0–1920 wide and WinLeft 1850 gives 1950, which is not below 1920, so the default
            // placement is kept.
            if (_cfg.WinWidth >= MinWidth && _cfg.WinHeight >= MinHeight
                && _cfg.WinLeft + 100 < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                && _cfg.WinLeft + _cfg.WinWidth > SystemParameters.VirtualScreenLeft + 100
                && _cfg.WinTop >= SystemParameters.VirtualScreenTop - 10
                && _cfg.WinTop + 30 < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = _cfg.WinLeft; Top = _cfg.WinTop; Width = _cfg.WinWidth; Height = _cfg.WinHeight;
                // Tells InitWeb not to shrink the window to the work area, because the user's own
                // size was restored.
                _winRestored = true;
                if (_cfg.WinMax) WindowState = WindowState.Maximized;
            }
            Closing += (s, e) =>
            {
                // When maximized or minimized, RestoreBounds gives the normal-state rectangle. The
                // width check below skips saving when that rectangle is empty or infinite.
                var r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
                if (r.Width > 0 && !double.IsInfinity(r.Width))
                {
                    _cfg.WinLeft = r.Left; _cfg.WinTop = r.Top; _cfg.WinWidth = r.Width; _cfg.WinHeight = r.Height;
                    _cfg.WinMax = WindowState == WindowState.Maximized;
                    // A failing save is ignored so that closing is never blocked.
                    try { _cfg.Save(); } catch (Exception) { }
                }
                _lrm?.Close();
                _tablet?.Stop();
            };
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Version.Build is -1 when the assembly version has only two parts, so it is clamped
            // to 0 for the title.
            Title = "VelleBex · v" + ver.Major + "." + ver.Minor + "." + Math.Max(0, ver.Build);
            Loaded += async (s, e) => await InitWeb();
            // Escape leaves large-map mode only while it is active. Otherwise the key is not
            // marked handled and passes on.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape && _mapFull) { SetMapFull(false); e.Handled = true; } };
            Closed += (s, e) => { _liveTimer.Stop(); _sim?.Dispose(); _api?.Dispose(); _wx.Dispose(); _trafficHttp.Dispose(); };
            // Each tick awaits the live list and then the bids. Both return early while no web
            // client exists.
            _liveTimer.Tick += async (s, e) => { await LoadLive(); await LoadBids(); };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from this point. SimClient is created with it, and the
            // hook is added before Start so that simulator messages reaching WndProc are
            // processed.
            var hwnd = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
            _sim = new SimClient(hwnd);
            _sim.LProbe += l => WriteDiag("LVAR " + l);
            // The simulator client asks for lvar names per aircraft title. They come from the
            // profile that the flight config matches to that title.
            _sim.LvarsFor = title => LvarState.Names(_flightCfg.ProfileFor(title));
            _sim.Sample += OnSample;
            _sim.AirportReady += a =>
            {
                // Airport data is kept only when the ICAO matches the current departure or
                // arrival, both for a circuit. Anything else is ignored.
                if (a.Icao == _dep) _trk.DepAirport = a;
                if (a.Icao == _arr) _trk.ArrAirport = a;
            };
            // Every touchdown is posted to the page. The landing overlay opens only for rates of
            // -1 fpm or lower, so zero or positive readings show nothing.
            _sim.Touchdown += (fpm, g) => { Post("touchdown", new { fpm, g }); if (fpm <= -1.0) LandingShow(fpm, g); };
            // The reply carries _procIcao, the airport last requested through the page or the
            // tablet. ok is false when no rows came back.
            _sim.ProceduresReady += rows => Post("proc", new { ok = rows.Count > 0, icao = _procIcao, rows, airac = Airac.Read() });
            _sim.Crashed += () => { _trk.MarkCrash(); PostArgs("log", "Simulátor hlási pád lietadla.", "The simulator reports a crash."); };
            // If the simulator drops while a flight is armed, the flight is saved, snapshotted as
            // pending with its ids and airports, and disarmed. Then the resume offer is posted, so
            // reconnecting can lead to a resume.
            _sim.ConnectionChanged += c =>
            {
                Status();
                if (!c && _armed)
                {
                    SaveFlight();
                    _pending = _trk.Snap(_shadowFile);
                    _pending.PirepId = _pirepId; _pending.Dep = _dep; _pending.Arr = _arr;
                    _armed = false; _lastT = null;
                    ResumeState();
                }
            };
            _sim.Log += m => PostArgs("log", m, m);
            _sim.Start();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only this message id is handled. All others return with handled left false, so
            // normal window processing continues.
            if (msg == WmUserSimConnect)
            {
                _sim?.Receive();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private async Task InitWeb()
        {
            // The WebView2 user data folder is kept under the local application data folder rather
            // than next to the executable.
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelleBex", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await Web.EnsureCoreWebView2Async(env);
            // The ui folder is served under the virtual host over https, so the page loads from
            // disk with a normal origin.
            Web.CoreWebView2.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui"), CoreWebView2HostResourceAccessKind.Allow);
            var wa = SystemParameters.WorkArea;
            ApplyScale();
            // With no restored bounds, the window is shrunk to 95% of the work area. Example: a
            // work area 1040 px high caps the height at 988.
            if (WindowState == WindowState.Normal && !_winRestored)
            {
                Width = Math.Min(Width, wa.Width * 0.95);
                Height = Math.Min(Height, wa.Height * 0.95);
            }
            Web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            Web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            // Pop-up windows are never opened inside the app. OpenExternal hands them to the
            // default browser, and only for https.
            Web.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
            Web.CoreWebView2.NavigationStarting += (s, e) =>
            {
                // Any navigation that is not an absolute URL on the app's host is cancelled and
                // passed to OpenExternal.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) || u.Host != Host) { e.Cancel = true; OpenExternal(e.Uri); }
            };
            Web.Source = new Uri("https://app.calmetix/index.html");
        }

        private async Task MapMetars(JsonElement msg)
        {
            // At most one request runs, and at most one every 30 seconds. The time is stamped
            // before the request, so a failed attempt also waits out the interval.
            if (_mapMetarBusy || (DateTime.UtcNow - _lastMapMetar).TotalSeconds < 30) return;
            if (!msg.TryGetProperty("lat", out var la) || la.ValueKind != JsonValueKind.Number
                || !msg.TryGetProperty("lon", out var lo) || lo.ValueKind != JsonValueKind.Number) return;
            var lat = la.GetDouble(); var lon = lo.GetDouble();
            // Values that are not finite, or lie outside ±85 latitude or ±180 longitude, are
            // dropped without a reply.
            if (double.IsNaN(lat) || double.IsInfinity(lat) || double.IsNaN(lon) || double.IsInfinity(lon)
                || lat < -85 || lat > 85 || lon < -180 || lon > 180) return;
            _mapMetarBusy = true;
            _lastMapMetar = DateTime.UtcNow;
            try
            {
                // A null result means the area data could not be had. Clearing the notice with
                // null texts posts it as gone.
                var rows = await _wx.Area(lat, lon);
                if (rows == null)
                {
                    Notice("mapmetar", "METAR vrstva nie je dostupná.", "METAR layer is unavailable.", "warn");
                    Post("mapmetars", new { ok = false });
                }
                else
                {
                    Notice("mapmetar", null, null);
                    Post("mapmetars", new { ok = true, rows });
                }
            }
            finally { _mapMetarBusy = false; }
        }

        private async Task RadarFrame()
        {
            if (_radarBusy) return;
            // A cached frame younger than five minutes is reposted without a fetch. With no cache,
            // a failed attempt blocks retries for 30 seconds.
            if (_radarCache != null && (DateTime.UtcNow - _lastRadar).TotalMinutes < 5) { Post("radar", _radarCache); return; }
            if ((DateTime.UtcNow - _lastRadar).TotalSeconds < 30) return;
            _radarBusy = true; _lastRadar = DateTime.UtcNow;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("VelleBex/0.0.24");
                var txt = await http.GetStringAsync("https://api.rainviewer.com/public/weather-maps.json");
                using var doc = JsonDocument.Parse(txt);
                var r = doc.RootElement;
                // Any missing or empty radar.past list throws, so it is handled by the catch
                // below.
                if (!r.TryGetProperty("radar", out var radar) || !radar.TryGetProperty("past", out var past) || past.ValueKind != JsonValueKind.Array || past.GetArrayLength() == 0) throw new InvalidDataException();
                // The last entry of radar.past is the frame shown.
                var f = past[past.GetArrayLength() - 1];
                var host = S(r, "host");
                var path = S(f, "path");
                var time = f.GetProperty("time").GetInt64();
                // Only the expected tile host and a path of "/v2/radar/" plus one safe segment are
                // accepted. Anything else is treated as a failed refresh.
                if (host != "https://tilecache.rainviewer.com" || path == null || !System.Text.RegularExpressions.Regex.IsMatch(path, @"^/v2/radar/[A-Za-z0-9_-]+$")) throw new InvalidDataException();
                // The map fills the {z}/{x}/{y} placeholders. The cached object is reused for five
                // minutes.
                _radarCache = new { ok = true, url = host + path + "/256/{z}/{x}/{y}/2/1_1.png", time };
                Notice("radar", null, null);
                Post("radar", _radarCache);
            }
            catch (Exception) { Notice("radar", "Radar zrážok sa nepodarilo obnoviť.", "Could not refresh precipitation radar.", "warn"); Post("radar", new { ok = false }); }
            finally { _radarBusy = false; }
        }

        private async Task Traffic(string source)
        {
            // Only these four source names are accepted. Any other value returns without posting a
            // reply.
            if (source is not ("acars" or "vatsim" or "vatall" or "amber")) return;
            // With a web client connected, "acars" traffic comes from LoadLive over the
            // authenticated API instead. This path has no throttle of its own.
            if (source == "acars" && _api != null) { await LoadLive(); return; }
            // Throttle for each source: one fetch at a time, and none within 25 seconds of the
            // last attempt. The time is stamped before the request, so failures wait too.
            if (_trafficBusy.Contains(source) || (_trafficAt.TryGetValue(source, out var at) && (DateTime.UtcNow - at).TotalSeconds < 25)) return;
            _trafficAt[source] = DateTime.UtcNow; _trafficBusy.Add(source);
            try
            {
                // Without a web client, "acars" uses the api/acars path relative to the configured
                // base URL.
                var url = source == "amber" ? "https://traffic.partner.example/api/acars"
                    : source == "acars" ? new Uri(new Uri(_cfg.BaseUrl), "api/acars").AbsoluteUri
                    : "https://data.vatsim.net/v3/vatsim-data.json";
                var txt = await _trafficHttp.GetStringAsync(url);
                using var doc = JsonDocument.Parse(txt);
                var r = doc.RootElement;
                if (source is "acars" or "amber")
                {
                    // For these two sources the "data" array is passed through unchanged as the
                    // rows.
                    Post("traffic", new { source, ok = true, rows = r.GetProperty("data").Clone() });
                }
                else
                {
                    var all = source == "vatall";
                    var rows = new List<object>();
                    var others = new List<object>();
                    var moves = new List<object[]>();
                    var updated = S(r.GetProperty("general"), "update_timestamp");
                    // The VATSIM feed is rejected if its update timestamp cannot be parsed or is
                    // more than three minutes old. Example: a 4-minute-old timestamp throws, and
                    // the page gets ok false.
                    if (!DateTimeOffset.TryParse(updated, out var updatedAt) || (DateTimeOffset.UtcNow - updatedAt).TotalMinutes > 3) throw new InvalidDataException();
                    foreach (var p in r.GetProperty("pilots").EnumerateArray())
                    {
                        var call = S(p, "callsign") ?? "";
                        // Callsigns of AMV followed by letters or digits, in any case, go to the
                        // main rows. Other pilots are collected only for "vatall".
                        var amv = System.Text.RegularExpressions.Regex.IsMatch(call, "^AMV[A-Z0-9]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        p.TryGetProperty("flight_plan", out var fp);
                        // Every pilot with a flight plan, whatever the callsign, adds a compact
                        // movement entry: departure, arrival, position rounded to three decimals,
                        // and ground speed.
                        if (fp.ValueKind == JsonValueKind.Object)
                            moves.Add(new object[] { S(fp, "departure"), S(fp, "arrival"), Math.Round(p.GetProperty("latitude").GetDouble(), 3), Math.Round(p.GetProperty("longitude").GetDouble(), 3), p.GetProperty("groundspeed").GetDouble() });
                        if (!amv && !all) continue;
                        (amv ? rows : others).Add(new { cid = p.GetProperty("cid").GetInt64().ToString(), cs = call, name = S(p, "name"), lat = p.GetProperty("latitude").GetDouble(), lon = p.GetProperty("longitude").GetDouble(), alt = p.GetProperty("altitude").GetDouble(), gs = p.GetProperty("groundspeed").GetDouble(), hdg = p.GetProperty("heading").GetDouble(), dep = fp.ValueKind == JsonValueKind.Object ? S(fp, "departure") : null, arr = fp.ValueKind == JsonValueKind.Object ? S(fp, "arrival") : null, acft = fp.ValueKind == JsonValueKind.Object ? S(fp, "aircraft_short") : null, route = amv && fp.ValueKind == JsonValueKind.Object ? S(fp, "route") : null });
                    }
                    // This post is always labelled "vatsim", even for "vatall", so the airline
                    // rows keep their own cache key. The other pilots follow under "vatall"
                    // further down.
                    Post("traffic", new { source = "vatsim", ok = true, rows, updated });
                    var atc = new List<object>();
                    foreach (var key in new[] { "controllers", "atis" })
                    {
                        if (!r.TryGetProperty(key, out var list) || list.ValueKind != JsonValueKind.Array) continue;
                        foreach (var a in list.EnumerateArray())
                        {
                            // A missing or non-numeric facility counts as 0. Controllers with 0
                            // are skipped, but ATIS entries are kept whatever their facility.
                            var fac = a.TryGetProperty("facility", out var f) && f.ValueKind == JsonValueKind.Number ? f.GetInt32() : 0;
                            if (fac <= 0 && key == "controllers") continue;
                            var lines = new List<string>();
                            if (a.TryGetProperty("text_atis", out var ta) && ta.ValueKind == JsonValueKind.Array)
                                foreach (var l in ta.EnumerateArray()) lines.Add(l.GetString());
                            // The ATIS text lines are joined with spaces. letter is set only for
                            // ATIS entries.
                            atc.Add(new { cs = S(a, "callsign"), freq = S(a, "frequency"), facility = fac, atis = key == "atis", letter = key == "atis" ? S(a, "atis_code") : null, text = string.Join(" ", lines) });
                        }
                    }
                    Post("atc", new { ok = true, rows = atc, moves });
                    if (all) Post("traffic", new { source, ok = true, rows = others, updated });
                }
            }
            catch (Exception) { Post("traffic", new { source, ok = false }); }
            finally { _trafficBusy.Remove(source); }
        }

        /// Large-map mode; the page is told to enter or leave it.
        private void SetMapFull(bool enabled)
        {
            // The flag is kept here so the Escape handler knows whether large-map mode is on.
            _mapFull = enabled;
            Post("fullscreen", enabled);
        }

        /// <summary>
        /// The live tablet view, served to other devices on the pilot's own network.
        /// Sets -TabletOn- and announces the state to the page. A missing network
        /// or a busy port is a message, never a fault.
        /// </summary>
        private void TabletSet(bool on)
        {
            // The server and its traffic timer are always stopped first. Calling this with the
            // same state therefore restarts the server, which the rekey command relies on.
            _tablet?.Stop();
            _tablet = null;
            _tabletTraffic?.Stop();
            string failure = null, url = null;
            if (on)
            {
                // A key is made once, when none is stored. The Save below persists it together
                // with TabletOn.
                if (string.IsNullOrEmpty(_cfg.TabletKey)) _cfg.TabletKey = TabletServer.NewKey();
                var host = TabletServer.LanAddress();
                // With no LAN address the view stays off. It is reported as failure "net", and off
                // is what gets saved.
                if (host == null) { failure = "net"; on = false; }
                else
                {
                    try
                    {
                        _tablet = new TabletServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui"), _cfg.TabletKey) { Lang = _cfg.Lang };
                        // Tablet requests arrive off the UI thread and are marshalled through the
                        // Dispatcher. Exceptions there are swallowed. A map-area request is
                        // rebuilt as a JSON element so MapMetars applies its usual checks and
                        // throttle.
                        _tablet.Ask = (what, icao, lat, lon) => Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            try
                            {
                                if (what == "proc") { _procIcao = icao; if (!_sim.RequestProcedures(icao)) Post("proc", new { ok = false, error = "sim", icao }); }
                                else if (what == "radar") await RadarFrame();
                                else using (var d = JsonDocument.Parse("{\"lat\":" + lat + ",\"lon\":" + lon + "}")) await MapMetars(d.RootElement.Clone());
                            }
                            catch (Exception) { }
                        }));
                        _tablet.Start();
                        // A job posted before the server started is handed to the new server at
                        // once.
                        if (_tabletJob != null) _tablet.Cache("job", _tabletJob);
                        // The access key travels as the "k" query value of the URL shown to the
                        // user.
                        url = "http://" + host + ":" + TabletServer.Port + "/?k=" + _cfg.TabletKey;
                        if (_tabletTraffic == null)
                        {
                            _tabletTraffic = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                            // The timer is created only once and reused across restarts. Each tick
                            // fetches "vatall" and "acars" traffic only while a tablet has been
                            // seen recently.
                            _tabletTraffic.Tick += async (s, e) => { if (_tablet != null && _tablet.SeenRecently) { await Traffic("vatall"); await Traffic("acars"); } };
                        }
                        _tabletTraffic.Start();
                    }
                    catch (SocketException) { _tablet = null; failure = "port"; on = false; }
                }
            }
            // The saved state is the actual outcome, so a failed start is not retried on the next
            // launch.
            _cfg.TabletOn = on;
            _cfg.Save();
            Post("tablet", new { on, url, failure });
        }

        /// <summary>
        /// Shows the landing-rate window a moment after touchdown.
        /// </summary>
        private void LandingShow(double fpm, double g)
        {
            // A one-shot timer: it stops itself on the first tick, 1.3 seconds after touchdown.
            // The tracker's touchdown values are read at that moment, and the landing number is at
            // least 1.
            var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.3) };
            wait.Tick += (s, e) => { wait.Stop(); LandingOverlayShow(new LandingOverlay.Data { En = _cfg.Lang == "en", Number = Math.Max(1, _trk.Landings), Fpm = fpm, G = g, Ias = _trk.TouchIas, Pitch = _trk.TouchPitch, Bank = _trk.TouchBank, Flaps = _trk.TouchFlaps, WindDir = _trk.TouchWindDir, WindKt = _trk.TouchWindKt }); };
            wait.Start();
        }

        /// The overlay's own handling: where to put it, and what to tell the tablet.
        private void LandingOverlayShow(LandingOverlay.Data d)
        {
            // With the overlay switched off, a real landing is only cached for the tablet. Test
            // landings still show.
            if (!_cfg.LrmOn && d.Number >= 0 && !d.Test)
            {
                _tablet?.Cache("landing", JsonSerializer.Serialize(new { key = DateTime.UtcNow.Ticks.ToString(), number = d.Number, fpm = d.Fpm, g = d.G, ias = d.Ias }));
                return;
            }
            if (_lrm == null)
            {
                // The overlay window is created once and reused. Each move the user makes is saved
                // so the next landing appears in the same place.
                _lrm = new LandingOverlay();
                _lrm.Moved = (l, t) => { _cfg.LrmLeft = l; _cfg.LrmTop = t; _cfg.Save(); };
            }
            // The theme is applied only after a "chrome" command has set all three colours, which
            // are always stored together.
            if (_lrmBar != null) _lrm.Theme((Color)ColorConverter.ConvertFromString(_lrmBar), (Color)ColorConverter.ConvertFromString(_lrmLine), (Color)ColorConverter.ConvertFromString(_lrmText));
            _lrm.ShowResult(d, _cfg.LrmLeft, _cfg.LrmTop);
            // The tick-based key changes on every landing, so the tablet can tell a new result
            // from a repeat.
            _tablet?.Cache("landing", JsonSerializer.Serialize(new { key = DateTime.UtcNow.Ticks.ToString(), number = d.Number, fpm = d.Fpm, g = d.G, ias = d.Ias }));
        }

        /// <summary>
        /// Passing no Slovak text marks the notice with this id as gone, which clears it on the
        /// page.
        /// </summary>
        private void Notice(string id, string sk = null, string en = null, string level = "error") => Post("notice", new { id, sk, en, level, gone = sk == null });

        private static void OpenExternal(string uri)
        {
            // Only absolute https URLs are opened in the default browser. Anything else is
            // ignored.
            if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps) Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        }

        private void Post(string type, object data)
        {
            var msg = new { type, data };
            // Every post is also cached for the tablet under its type. traffic is cached per
            // source ("traffic:vatsim" and so on), so one source does not overwrite another.
            if (_tablet != null)
            {
                // The tablet cache key is the message type. For traffic the source name is read
                // back from the serialized data to build a key such as "traffic:vatsim".
                var json = JsonSerializer.Serialize(data);
                string src = null;
                if (type == "traffic")
                {
                    using var doc = JsonDocument.Parse(json);
                    src = S(doc.RootElement, "source");
                }
                _tablet.Cache(src == null ? type : type + ":" + src, json);
            }
            // Before the page is ready, the message is queued for replay; the tablet cache above
            // is still updated.
            if (!_ready) { _queue.Add(msg); return; }
            Web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(msg));
        }

        private void PostArgs(string type, params object[] args)
        {
            // PostArgs caches for the tablet but does not queue. Messages sent before "ready" do
            // not reach the page, which is why the ready handler posts the phase again.
            _tablet?.Cache(type, JsonSerializer.Serialize(args));
            PostIfReady(new { type, args });
        }
        private void PostIfReady(object msg) { if (_ready) Web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(msg)); }

        /// <summary>
        /// The web state is "off" with no API key, "on" once a client exists, and "wait" while the
        /// key is set but no connection has succeeded.
        /// </summary>
        private void Status() => Post("status", new
        {
            sim = _sim != null && _sim.Connected ? "on" : "wait",
            simName = _sim != null && _sim.Connected ? _sim.SimName : "MSFS –",
            web = string.IsNullOrEmpty(_cfg.ApiKey) ? "off" : _api != null ? "on" : "wait",
            webHost = new Uri(_cfg.BaseUrl).Host
        });

        /// <summary>
        /// The API key itself is never sent to the page, only whether one is stored.
        /// </summary>
        private void PostCfg() => Post("cfg", new
        {
            key = _cfg.ApiKey != null && _cfg.ApiKey.Length > 0,
            simbrief = _cfg.SimBriefId,
            lang = _cfg.Lang,
            alwaysOnTop = _cfg.AlwaysOnTop,
            uiScale = _cfg.UiScale,
            logFile = _cfg.LogFile,
            send = _cfg.SendFlights
        });

        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string lt;
            // Messages are accepted only from pages on the app's own host. Anything else is
            // dropped silently.
            if (e.Source == null || !e.Source.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)) return;
            JsonElement msg;
            string cmd;
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                // The element is cloned so it remains valid after the document is disposed.
                // Unparseable JSON ends handling with no reply.
                msg = doc.RootElement.Clone();
                cmd = msg.TryGetProperty("cmd", out var c) ? c.GetString() : null;
            }
            catch (JsonException) { return; }

            switch (cmd)
            {
                // The queue is replayed before any state is sent, so the page sees events in
                // order. The connection is made before LoadPending, LoadUnsent and CheckUpdate,
                // which rely on its state; LoadPending goes first, as the other two skip while a
                // recovery is pending.
                case "ready":
                    _ready = true;
                    // The replay goes straight to WebView2, not through Post, so queued messages
                    // are not cached for the tablet a second time.
                    foreach (var m in _queue) Web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(m));
                    _queue.Clear();
                    PostCfg();
                    Post("topmost", Topmost);
                    Post("scale", _cfg.UiScale);
                    Post("lrm", _cfg.LrmOn);
                    // A tablet view saved as on is started again. Otherwise the page is told it is
                    // off.
                    if (_cfg.TabletOn) TabletSet(true); else Post("tablet", new { on = false, url = (string)null, failure = (string)null });
                    Post("appinfo", new { version = "0.0.24" });
                    RestoreOfp();
                    PostArgs("phase", _trk.Phase, 0);
                    await ConnectWeb();
                    Status();
                    LoadPending();
                    LoadUnsent();
                    await CheckUpdate();
                    break;

                case "proc":
                    // The airport code is trimmed and upper-cased, then must be 3 or 4 letters or
                    // digits. Example: " lzib" becomes "LZIB" and passes.
                    var pi = (S(msg, "icao") ?? "").Trim().ToUpperInvariant();
                    if (!System.Text.RegularExpressions.Regex.IsMatch(pi, "^[A-Z0-9]{3,4}$")) { Post("proc", new { ok = false, error = "icao", icao = pi }); break; }
                    _procIcao = pi;
                    // A false result or a COM error from the simulator both reply with error
                    // "sim".
                    try { if (!_sim.RequestProcedures(pi)) Post("proc", new { ok = false, error = "sim", icao = pi }); }
                    catch (COMException) { Post("proc", new { ok = false, error = "sim", icao = pi }); }
                    break;
                case "traffic":
                    await Traffic(S(msg, "source"));
                    break;
                case "track":
                    var id = S(msg, "id");
                    // A track lookup needs a web client and an id of 1 to 80 safe characters, and
                    // may run at most once a second. Any other request gets ok false.
                    if (_api != null && id != null && System.Text.RegularExpressions.Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,80}$") && (DateTime.UtcNow - _routeAt).TotalSeconds >= 1)
                    {
                        _routeAt = DateTime.UtcNow;
                        try { var tr = await _api.Track(id); Post("track", new { id, ok = true, track = tr }); }
                        catch (Exception) { Post("track", new { id, ok = false }); }
                    }
                    else Post("track", new { id, ok = false });
                    break;
                case "fullscreen":
                    // Only a JSON true or false is accepted. Any other value is ignored.
                    if (!msg.TryGetProperty("enabled", out var full) || (full.ValueKind != JsonValueKind.True && full.ValueKind != JsonValueKind.False)) break;
                    SetMapFull(full.GetBoolean());
                    break;
                case "tablet":
                    // A rekey makes a new key and restarts the view with its saved on/off state,
                    // so the old URL stops working.
                    if (msg.TryGetProperty("rekey", out var rk) && rk.ValueKind == JsonValueKind.True) { _cfg.TabletKey = TabletServer.NewKey(); TabletSet(_cfg.TabletOn); break; }
                    TabletSet(msg.TryGetProperty("on", out var tOn) && tOn.ValueKind == JsonValueKind.True);
                    break;
                case "tabletjob":
                    if (msg.TryGetProperty("job", out var tj) && tj.ValueKind == JsonValueKind.Object)
                    {
                        var jr = tj.GetRawText();
                        // A job object under 100000 characters replaces the stored job. A larger
                        // one is ignored and the previous job stays. A non-object clears the job.
                        if (jr.Length < 100000) { _tablet?.Cache("job", jr); _tabletJob = jr; }
                    }
                    else { _tablet?.Cache("job", "null"); _tabletJob = null; }
                    break;
                case "lrm":
                    // A missing or non-true "on" turns the overlay off.
                    _cfg.LrmOn = msg.TryGetProperty("on", out var lrmOn) && lrmOn.ValueKind == JsonValueKind.True;
                    _cfg.Save();
                    break;
                case "lrmtest":
                    // Fixed sample values. Test is set, so the overlay shows even while it is
                    // switched off.
                    LandingOverlayShow(new LandingOverlay.Data { Test = true, En = _cfg.Lang == "en", Number = 1, Fpm = -72, G = 1.08, Ias = 62, Pitch = 3.5, Bank = 0.8, Flaps = 40, WindDir = 130, WindKt = 6 });
                    break;
                case "open":
                    OpenSafe(S(msg, "url"));
                    break;
                case "openmt":
                    var mi = S(msg, "icao");
                    if (mi == null || !System.Text.RegularExpressions.Regex.IsMatch(mi, "^[A-Z0-9]{3,4}$")) return;
                    Process.Start(new ProcessStartInfo("https://metar-taf.com/" + mi) { UseShellExecute = true });
                    break;
                case "mapmetars":
                    await MapMetars(msg);
                    break;
                case "radar":
                    await RadarFrame();
                    break;
                case "lang":
                    var lg = S(msg, "lang");
                    if (lg != "sk" && lg != "en") return;
                    _cfg.Lang = lg;
                    _cfg.Save();
                    if (_tablet != null) _tablet.Lang = lg;
                    break;
                case "chrome":
                    try
                    {
                        // All three colours must be #RRGGBB. If any is missing or malformed,
                        // nothing changes.
                        var hex = new System.Text.RegularExpressions.Regex("^#[0-9A-Fa-f]{6}$");
                        var cb = S(msg, "bar"); var cl = S(msg, "line"); var ct = S(msg, "text");
                        if (cb != null && cl != null && ct != null && hex.IsMatch(cb) && hex.IsMatch(cl) && hex.IsMatch(ct))
                        {
                            var conv = new BrushConverter();
                            TitleBar.Background = (Brush)conv.ConvertFromString(cb);
                            _lrmBar = cb; _lrmLine = cl; _lrmText = ct;
                            TitleBar.BorderBrush = (Brush)conv.ConvertFromString(cl);
                            Root.Background = (Brush)conv.ConvertFromString(cl);
                            TitleText.Foreground = (Brush)conv.ConvertFromString(ct);
                        }
                    }
                    catch (Exception) { }
                    break;
                case "scale":
                    // Only the listed percentages are accepted. 0 selects the automatic scale in
                    // ApplyScale.
                    if (!msg.TryGetProperty("pct", out var sp) || sp.ValueKind != JsonValueKind.Number || Array.IndexOf(new[] { 0, 70, 80, 90, 100, 110, 120 }, sp.GetInt32()) < 0) return;
                    _cfg.UiScale = sp.GetInt32();
                    _cfg.Save();
                    ApplyScale();
                    break;
                case "topmost":
                    if (!msg.TryGetProperty("enabled", out var top) || (top.ValueKind != JsonValueKind.True && top.ValueKind != JsonValueKind.False)) return;
                    _cfg.AlwaysOnTop = top.GetBoolean(); _cfg.Save(); Topmost = _cfg.AlwaysOnTop;
                    break;
                case "logfile":
                    _cfg.LogFile = msg.TryGetProperty("on", out var lf) && lf.ValueKind == JsonValueKind.True;
                    _cfg.Save();
                    break;
                case "logline":
                    // A page log line is written only while file logging is on, and only if it is
                    // text shorter than 500 characters.
                    if (!_cfg.LogFile || (lt = S(msg, "text")) == null || lt.Length >= 500) return;
                    WriteLog(lt);
                    break;
                case "settings":
                    // A new key must have at least 8 characters after trimming. Saving it
                    // reconnects at once.
                    if (msg.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String && k.GetString().Trim().Length >= 8)
                    {
                        _cfg.ApiKey = k.GetString();
                        _cfg.Save();
                        await ConnectWeb();
                    }
                    if (msg.TryGetProperty("send", out var snd) && (snd.ValueKind == JsonValueKind.True || snd.ValueKind == JsonValueKind.False))
                    {
                        _cfg.SendFlights = snd.GetBoolean();
                        _cfg.Save();
                    }
                    var sb = S(msg, "simbrief");
                    // An empty SimBrief id clears the setting; otherwise it must pass ValidId
                    // after trimming.
                    if (sb != null && (sb.Length == 0 || SimBrief.ValidId(sb.Trim())))
                    {
                        _cfg.SimBriefId = sb.Trim();
                        _cfg.Save();
                    }
                    // The settings are always posted back, so the page shows what was actually
                    // stored.
                    PostCfg();
                    break;
                case "refresh":
                    // With no web client, refresh only tries to connect, and that loads the lists
                    // if it succeeds. Otherwise _bidsRaw is cleared so the bids are reposted even
                    // when unchanged.
                    if (_api == null) { await ConnectWeb(); break; }
                    _bidsRaw = null;
                    await LoadBids();
                    await LoadPireps();
                    await LoadNews();
                    break;
                case "ofp":
                    await LoadOfp(S(msg, "id"));
                    break;
                case "plan":
                    // The planned level and destination coordinates go straight into the tracker.
                    // Non-numeric values are ignored one by one.
                    if (msg.TryGetProperty("fl", out var pf) && pf.ValueKind == JsonValueKind.Number)
                        _trk.PlannedFl = pf.GetDouble();
                    if (msg.TryGetProperty("lat", out var pla) && msg.TryGetProperty("lon", out var plo)
                        && pla.ValueKind == JsonValueKind.Number && plo.ValueKind == JsonValueKind.Number)
                    {
                        _trk.DestLat = pla.GetDouble();
                        _trk.DestLon = plo.GetDouble();
                    }
                    break;
                case "metarat":
                    var ma = S(msg, "icao");
                    if (_api != null && ma != null && System.Text.RegularExpressions.Regex.IsMatch(ma, "^[A-Z0-9]{3,4}$"))
                        await AirportMetar(ma);
                    break;
                case "start":
                    await StartFlight(msg);
                    break;
                case "updatego":
                    await SelfUpdate();
                    break;
                case "sendpirep":
                    await SendPirep();
                    break;
                case "endflight":
                    // Ends the flight only while armed: disarm, finalize the report fields, save
                    // the unsent report, post the summary (which also writes the shadow file),
                    // then delete flight.json.
                    if (!_armed) break;
                    _armed = false;
                    _trk.FinishFields();
                    KeepUnsent();
                    PostSummary();
                    DropFlightFile();
                    break;
                case "discardflight":
                case "resumedrop":
                    Discard();
                    break;
                case "resumego":
                    ResumeGo();
                    break;
                case "resumeclose":
                    if (_pending == null) break;
                    // Closes a pending flight without resuming. The tracker is rebuilt from the
                    // snapshot and marked interrupted, and any web prefile is cancelled, so the
                    // report can be kept but never filed.
                    _trk = Tracker.Restore(_pending, _flightCfg);
                    _trk.Interrupt();
                    if (_pending.PirepId != null) { WebCancel(_pending.PirepId); Post("sendstate", new { state = "interrupted" }); }
                    _pirepId = null;
                    _shadowFile = _pending.ShadowFile;
                    _pending = null;
                    _armed = false;
                    // Drain empties the queued log lines. The full log is then posted once as
                    // floglist.
                    _trk.Drain();
                    Post("resume", new { mode = "closed" });
                    Post("floglist", _trk.AllLog.Select(l => new { t = l.At.ToString("HH:mm:ss"), cat = l.Cat, text = l.Text }));
                    KeepUnsent();
                    PostSummary();
                    DropFlightFile();
                    break;
                case "resetflight":
                    // Only a prefile that was not filed is cancelled on the web. The OFP, the
                    // unsent report and flight.json are deleted, but the shadow file stays on
                    // disk.
                    if (_pirepId != null && !_filed) WebCancel(_pirepId);
                    _pirepId = null; _filed = false;
                    _unsentBody = null;
                    DropUnsent();
                    try { if (File.Exists(OfpFile)) File.Delete(OfpFile); } catch (Exception) { }
                    _armed = false;
                    _pending = null;
                    DropFlightFile();
                    _trk = new Tracker(_flightCfg);
                    _depWx = false;
                    _shadowFile = null;
                    _track.Clear();
                    PostArgs("phase", _trk.Phase, 0);
                    break;

                case "summary":
                    PostSummary();
                    break;
                case "openweb":
                    OpenExternal(new Uri(new Uri(_cfg.BaseUrl), "flights").AbsoluteUri);
                    break;
                case "openlogs":
                    // The logs folder is created first so the shell can open it even before any
                    // log is written.
                    Directory.CreateDirectory(LogDir);
                    Process.Start(new ProcessStartInfo(LogDir) { UseShellExecute = true });
                    break;
            }
        }
        private static string LogDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelleBex", "logs");
        private static void WriteDiag(string text)
        {
            try
            {
                // Diagnostic lines go to one file per UTC day. Any I/O failure is ignored.
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, "diag-" + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log"), DateTime.UtcNow.ToString("HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }
        /// Logs lighting and control state whenever it changes.
        private void Diag(Telemetry t)
        {
            // The key sums up lights, flaps, gear, brake, engines and autopilot. A line is written
            // only when the key differs from the last one, so repeated samples add nothing.
            var key = "lightOn=" + (int)t.LightStates + " lightSw=" + (int)t.LightSwitches + " flapIdx=" + Math.Round(t.FlapsIndex) + " flapPct=" + Math.Round(t.FlapsPct) + " gear=" + t.GearHandle + " brake=" + t.ParkBrake + " eng=" + t.Eng1+"/"+t.Eng2+"/"+t.Eng3+"/"+t.Eng4 + " ap=" + t.Autopilot;
            if (key == _diag) return;
            _diag = key;
            try
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, "diag-" + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log"), DateTime.UtcNow.ToString("HH:mm:ss") + " " + (t.Title ?? "").Trim() + " " + key + Environment.NewLine);
            }
            catch (Exception) { }
        }
        private static void WriteLog(string text)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                // Flight log lines go to a file per UTC day, stamped with UTC time of day.
                var f = Path.Combine(LogDir, "flight-" + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log");
                File.AppendAllText(f, DateTime.UtcNow.ToString("HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }
        private static string AppFile(string n) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelleBex", n); }
        private static string QueueFile => AppFile("acars-queue.json");
        private static string UnsentFile => AppFile("lastflight.json");

        /// <summary>
        /// Any error from the flush is swallowed. Callers start it without awaiting, so it runs in
        /// the background.
        /// </summary>
        private async Task FlushLink() { try { await _link.Flush(); } catch (Exception) { } }

        /// <summary>
        /// Cancels an unfiled prefile on the web. Fire-and-forget: the
        /// flush is best-effort and must not stall anything.
        /// </summary>
        private void WebCancel(string id)
        {
            // With no link, for example before the first successful connection, nothing is
            // cancelled.
            if (_link == null) return;
            _link.Cancel(id);
            FlushLink();
        }

        private void DropUnsent() { try { if (File.Exists(UnsentFile)) File.Delete(UnsentFile); } catch (Exception) { } }
        /// <summary>True when the flight should go to the web at all.</summary>
        private bool CanSend => _cfg.SendFlights && CanSendNow();

        /// <summary>
        /// Saves the latest report together with the flight log. This is both
        /// the crash-safety file and the data for a manual send.
        /// </summary>
        private void KeepUnsent()
        {
            try
            {
                // The body is built only if the flight can be sent at this moment. Otherwise it is
                // null, and after a restart the report can be shown but not sent.
                File.WriteAllText(UnsentFile, JsonSerializer.Serialize(new
                {
                    pirep = _pirepId,
                    body = CanSendNow() ? AcarsLink.FileBody(_trk, null) : null,
                    report = Report(),
                    log = _trk.AllLog.Select(l => new { t = l.At.ToString("HH:mm:ss"), cat = l.Cat, text = l.Text })
                }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sending needs a prefiled id that is not yet filed, at least one landing, no
        /// interruption, and the phase onblock or taxiin.
        /// </summary>
        private bool CanSendNow() => _pirepId != null && !_filed && _trk.Landings > 0 && !_trk.Interrupted
                                     && (_trk.Phase == "onblock" || _trk.Phase == "taxiin");

        private void LoadUnsent()
        {
            try
            {
                // A pending recovery or a flight in progress takes precedence. The saved report is
                // not loaded meanwhile.
                if (_pending != null || _armed || !File.Exists(UnsentFile)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(UnsentFile));
                var r = doc.RootElement;
                _pirepId = S(r, "pirep");
                _unsentBody = r.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.Object ? b.Clone() : null;
                Post("floglist", r.GetProperty("log").Clone());
                Post("summary", r.GetProperty("report").Clone());
                // Sending is offered only with sending enabled, a pirep id and a stored body. A
                // file that fails to parse or lacks log or report is deleted.
                Post("sendstate", new { state = "ready", canSend = _cfg.SendFlights && _pirepId != null && _unsentBody.HasValue });
            }
            catch (Exception) { DropUnsent(); }
        }

        private static Version Mine => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        private Updates _upd;

        private async Task CheckUpdate()
        {
            // No update check runs during a flight or while a recovery is pending. A null result
            // means no update.
            if (_armed || _pending != null) return;
            var u = await Updater.Check(_cfg.UpdateSource, Mine);
            if (u == null) return;
            _upd = new Updates { Info = u };
            Post("update", new { version = u.Version, notes = u.Notes });
        }

        private async Task SelfUpdate()
        {
            // Runs only after CheckUpdate has found an update, and never during a flight or a
            // pending recovery.
            if (_upd == null || _armed || _pending != null) return;
            var u = _upd.Info;
            try
            {
                Post("updating", new { version = u.Version });
                var data = await Updater.Download(_cfg.UpdateSource, u);
                // Each version is unpacked into its own folder under the temporary directory. The
                // script is written next to those folders.
                var baseDir = Path.Combine(Path.GetTempPath(), "VelleBexUpd");
                var tmp = Path.Combine(baseDir, u.Version);
                Directory.CreateDirectory(baseDir);
                // If unpacking fails, nothing is replaced and the app keeps running.
                if (!Updater.Unpack(data, u.Sha, tmp, "VelleBex.exe"))
                {
                    Post("updatefail", new { version = u.Version });
                    return;
                }
                var app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                var cmd = Path.Combine(baseDir, "update.cmd");
                int pid = Process.GetCurrentProcess().Id;
                // The script polls once a second until this process id is gone, copies the
                // unpacked files over the application folder with retries, then starts the new
                // executable.
                File.WriteAllText(cmd,
                    "@echo off\r\n:w\r\ntasklist /FI \"PID eq " + pid + "\" | find \"" + pid + "\" >nul && (timeout /t 1 /nobreak >nul & goto w)\r\n" +
                    "robocopy \"" + tmp + "\" \"" + app + "\" /E /R:5 /W:1 /NFL /NDL /NJH /NJS >nul\r\n" +
                    "start \"\" \"" + Path.Combine(app, "VelleBex.exe") + "\"\r\n", System.Text.Encoding.Default);
                // The script runs hidden. After a short delay the app shuts down, which ends the
                // script's wait loop.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"") { UseShellExecute = false, CreateNoWindow = true });
                await Task.Delay(1500);
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception) { Post("updatefail", new { version = u.Version }); }
        }

        private async Task StartFlight(JsonElement msg)
        {
            // A start is ignored while a flight is armed or a prefile is still awaited.
            if (_armed || _prefiling) return;
            _prefiling = true;
            try
            {
                string prefiled = null;
                _dep = S(msg, "dep");
                _arr = S(msg, "arr");
                if (_cfg.SendFlights)
                {
                    // The page sends the index of the chosen bid. A missing or out-of-range index,
                    // or no client or link, replies "nobid" and the flight is not armed.
                    int ix = msg.TryGetProperty("bid", out var bi) && bi.ValueKind == JsonValueKind.Number ? bi.GetInt32() : -1;
                    if (ix < 0 || _api == null || _link == null || _bids.ValueKind != JsonValueKind.Array || ix >= _bids.GetArrayLength())
                    { Post("sendstate", new { state = "nobid" }); return; }
                    else
                    {
                        var bid = _bids[ix];
                        var ac = AcarsLink.AircraftId(bid);
                        if (ac == null) { Post("sendstate", new { state = "noaircraft" }); return; }
                        var body = AcarsLink.PrefileBody(bid, S(msg, "route"), Num(msg, "level"), S(msg, "alt"), Num(msg, "blockFuel"), Num(msg, "zfw"), Num(msg, "nm"), (int)Num(msg, "min"), ac.Value);
                        prefiled = await _link.Prefile(body);
                        // Missing fares only produce a warning state. The flight is still prefiled
                        // and armed.
                        if (!body.ContainsKey("fares")) { Post("sendstate", new { state = "nofares" }); }
                        _link.Status(prefiled, "BST");
                    }
                }
                // Everything from the previous flight is reset before arming. Without sending
                // enabled, prefiled stays null and the flight runs as a shadow flight.
                _trk = new Tracker(_flightCfg);
                _pirepId = prefiled;
                _filed = false;
                _unsentBody = null;
                _depWx = false;
                _shadowFile = null;
                _track.Clear();
                _ruleCount = 0;
                _armed = true;
                _trk.Fields["version"] = "0.0.24";
                var ic = S(msg, "icao");
                if (ic != null) _trk.Fields["aircraft-icao"] = ic;
                // Airport data is requested so AirportReady can attach the departure and arrival
                // to the new tracker.
                if (!string.IsNullOrEmpty(_dep)) _sim.RequestAirport(_dep);
                if (!string.IsNullOrEmpty(_arr)) _sim.RequestAirport(_arr);
                PostArgs("phase", _trk.Phase, 0);
                PostRules();
                Post("sendstate", new { state = prefiled != null ? "live" : "shadow" });
            }
            catch (Exception)
            {
                // If the prefile throws, the flight stays unarmed and the page gets "prefile".
                Post("sendstate", new { state = "prefile" });
            }
            finally { _prefiling = false; }
        }

        private async Task SendPirep()
        {
            // Filing needs a link, an unfiled pirep id and sending enabled. Otherwise the page
            // gets "cannot".
            if (_link == null || _pirepId == null || _filed || !_cfg.SendFlights) { Post("sendstate", new { state = "cannot" }); return; }
            try
            {
                // A body loaded from the unsent file wins. Otherwise one is built from the
                // tracker, but only while CanSend holds.
                var body = _unsentBody.HasValue
                    ? JsonSerializer.Deserialize<Dictionary<string, object>>(_unsentBody.Value.GetRawText())
                    : CanSend ? AcarsLink.FileBody(_trk, null) : null;
                if (body == null) { Post("sendstate", new { state = "cannot" }); return; }
                var state = await _link.FilePirep(_pirepId, body);
                // After a successful filing the saved body and the unsent file are discarded, so
                // the report cannot be sent twice.
                _filed = true;
                _unsentBody = null;
                DropUnsent();
                Post("sendstate", new { state = "filed", flightState = state });
            }
            catch (Exception)
            {
                Post("sendstate", new { state = "fail" });
            }
        }

        private static string FlightFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelleBex", "flight.json");

        private void SaveFlight()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FlightFile));
                // The snapshot goes to a temporary file first and then replaces or becomes
                // flight.json. A crash during the write leaves the previous file intact.
                var tmp = FlightFile + ".tmp";
                var snap = _trk.Snap(_shadowFile);
                snap.PirepId = _pirepId;
                snap.Dep = _dep;
                snap.Arr = _arr;
                File.WriteAllText(tmp, JsonSerializer.Serialize(snap));
                if (File.Exists(FlightFile)) File.Replace(tmp, FlightFile, null);
                else File.Move(tmp, FlightFile);
            }
            catch (Exception) { }
        }

        private static void DropFlightFile() { try { if (File.Exists(FlightFile)) File.Delete(FlightFile); } catch (Exception) { } }

        private void LoadPending()
        {
            try
            {
                // A flight in progress keeps its own flight.json; a page reload offers no recovery.
                if (_armed || !File.Exists(FlightFile)) return;
                // A file that fails to deserialize is deleted, so no broken recovery is offered
                // again.
                _pending = JsonSerializer.Deserialize<FlightSnap>(File.ReadAllText(FlightFile));
                ResumeState();
            }
            catch (Exception)
            {
                DropFlightFile();
                _pending = null;
            }
        }

        /// <summary>
        /// Announces the outcome of flight recovery to the UI.
        /// </summary>
        private void ResumeState()
        {
            if (_pending == null) return;
            _lastResume = DateTime.UtcNow;
            var snap = _pending;
            var now = DateTime.UtcNow;
            // The live sample is taken into account only while the simulator is connected. Decide
            // returns the action string and the minutes and distance shown in the offer.
            var action = Recovery.Decide(snap, now, _sim != null && _sim.Connected ? _lastT : null, _flightCfg, out var minutes, out var distanceNm);
            Post("resume", new
            {
                ok = action,
                phase = _pending.Phase,
                title = _pending.Title,
                nm = Math.Round(distanceNm),
                kt = Math.Round(_lastT?.GsKt ?? 0),
                min = Math.Round(minutes),
                maxMinutes = _flightCfg.ResumeMaxMinutes,
                maxNm = _flightCfg.ResumeMaxNm
            });
        }

        /// <summary>
        /// Restores the positions of the shadow report ahead of the live track
        /// and posts the flown path, so an interrupted flight's earlier stretch
        /// is drawn on the map after a resume too. A resume in the same session
        /// finds them still in the track and on the map, and restores nothing.
        /// </summary>
        private void RestoreTrack()
        {
            try
            {
                // Only an empty track is filled, so a resume in the same session does not add the
                // positions twice.
                if (_track.Count > 0 || string.IsNullOrEmpty(_shadowFile) || !File.Exists(_shadowFile)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(_shadowFile));
                if (!doc.RootElement.TryGetProperty("positions", out var ps) || ps.ValueKind != JsonValueKind.Array) return;
                var path = new List<double[]>();
                foreach (var p in ps.EnumerateArray())
                {
                    var d = new Dictionary<string, object>();
                    foreach (var pr in p.EnumerateObject()) d[pr.Name] = pr.Value.Clone();
                    // Each inserted position goes at the end of those restored so far, which keeps
                    // the file's order.
                    _track.Insert(path.Count, d);
                    path.Add(new double[] { p.GetProperty("lat").GetDouble(), p.GetProperty("lon").GetDouble() });
                }
                Post("flownpath", path);
            }
            catch (Exception) { }
        }

        private void ResumeGo()
        {
            if (_pending == null) return;
            var now = DateTime.UtcNow;
            // The decision is checked again at the moment of resume. If it is no longer "ok", the
            // current offer is reposted instead.
            var action = Recovery.Decide(_pending, now, _sim != null && _sim.Connected ? _lastT : null, _flightCfg, out _, out _);
            if (action != "ok") { ResumeState(); return; }
            _trk = Tracker.Restore(_pending, _flightCfg);
            _trk.Resume(now);
            _shadowFile = _pending.ShadowFile;
            RestoreTrack();
            _pirepId = _pending.PirepId;
            _dep = _pending.Dep;
            _arr = _pending.Arr;
            if (_dep != null) _sim.RequestAirport(_dep);
            if (_arr != null) _sim.RequestAirport(_arr);
            // The rule count is matched to the restored deductions so OnSample does not repost
            // them at once.
            _ruleCount = _trk.Deductions.Count;
            _pending = null;
            _armed = true;
            // Queued log lines are dropped here because the full log is posted below as floglist.
            _trk.Drain();
            Post("resume", new { ok = "done" });
            Post("floglist", _trk.AllLog.Select(l => new { t = l.At.ToString("HH:mm:ss"), cat = l.Cat, text = l.Text }));
            PostArgs("phase", _trk.Phase, Math.Round(_trk.BlockMinutes, 1));
            PostRules();
            // flight.json is rewritten at once, so a second interruption keeps the resumed state.
            SaveFlight();
        }

        private void Discard()
        {
            // The pending flight's prefile takes precedence over the current one. A filed report
            // is never cancelled.
            var id = _pending?.PirepId ?? _pirepId;
            if (id != null && !_filed) WebCancel(id);
            _pirepId = null; _filed = false;
            _unsentBody = null;
            DropUnsent();
            _armed = false;
            var shadow = _pending?.ShadowFile ?? _shadowFile;
            _pending = null;
            // Unlike resetflight, discard also deletes the shadow report of the flight.
            try { if (shadow != null && File.Exists(shadow)) File.Delete(shadow); } catch (Exception) { }
            DropFlightFile();
            _trk = new Tracker(_flightCfg);
            _depWx = false;
            _shadowFile = null;
            _track.Clear();
            _ruleCount = 0;
            Post("resume", new { ok = "done" });
            PostArgs("phase", _trk.Phase, 0);
            PostRules();
        }

        private void PostRules() => Post("rules", new
        {
            score = _trk.Score,
            profile = _trk.Profile.Name,
            status = _trk.Status,
            deductions = _trk.Deductions.GroupBy(d => d.Item1).Select(g => new { text = g.Key, n = g.Count(), pts = g.Sum(x => x.Item2) }),
            active = _trk.ActiveRules.Count()
        });

        private object Report() => new
        {
            interrupted = _trk.Interrupted,
            score = _trk.Score,
            phase = _trk.Phase,
            status = _trk.Status,
            profile = _trk.Profile.Name,
            blockMin = Math.Round(_trk.BlockMinutes),
            flightMin = Math.Round(_trk.FlightMinutes),
            nm = Math.Round(_trk.DistanceNm, 1),
            fuelKg = Math.Round(Math.Max(0, _trk.FuelStartKg - _trk.FuelKg)),
            fpm = _trk.LandingFpm,
            landings = _trk.Landings,
            bounces = _trk.Bounces,
            goArounds = _trk.GoArounds,
            g = _sim?.LastTouchG,
            ias = Math.Round(_trk.TouchIas),
            flaps = Math.Round(_trk.TouchFlaps),
            paused = Math.Round(_trk.PausedSeconds),
            outage = Math.Round(_trk.OutageSeconds),
            speed = _trk.MaxSimRate,
            slew = _trk.SlewUsed,
            teleports = _trk.TeleportCount,
            refuelKg = Math.Round(_trk.RefuelKg),
            deductions = _trk.Deductions.Select(d => new { text = d.Item1, pts = d.Item2 }),
            fields = _trk.Fields
        };

        private void PostSummary()
        {
            Post("summary", Report());
            Post("sendstate", new { state = "ready", canSend = CanSend });
            // Each summary also writes the shadow report, so it matches what the page shows.
            SaveShadow();
        }

        private void SaveShadow()
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelleBex", "shadow");
                Directory.CreateDirectory(dir);
                // The name is fixed at the first save of a flight from UTC time, and later saves
                // overwrite the same file.
                if (_shadowFile == null)
                    _shadowFile = Path.Combine(dir, "flight-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".json");
                File.WriteAllText(_shadowFile, JsonSerializer.Serialize(new
                {
                    report = Report(),
                    log = _trk.AllLog.Select(l => new { t = l.At.ToString("o"), cat = l.Cat, text = l.Text }),
                    positions = _track
                }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception) { }
        }

        /// <summary>Stores the METAR nearest to the aircraft in the given report field.</summary>
        private async Task PhaseMetar(Telemetry t, string field)
        {
            var m = await _wx.Nearest(null, t.Lat, t.Lon);
            // "METAR " is added in front when the raw text does not already start with it.
            if (m != null) _trk.SetMetar(field, (m.Raw ?? "").StartsWith("METAR ") ? m.Raw : "METAR " + m.Raw);
        }

        private static string OfpFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelleBex", "ofp.json");

        private void RestoreOfp()
        {
            try
            {
                // A cached OFP is shown again only if the file was written within the last 36
                // hours.
                if (!File.Exists(OfpFile) || (DateTime.UtcNow - File.GetLastWriteTimeUtc(OfpFile)).TotalHours > 36) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(OfpFile));
                Post("ofp", doc.RootElement.Clone());
            }
            catch (Exception) { }
        }

        private async Task LoadOfp(string bidId)
        {
            try
            {
                object o;
                // With a bid id, the briefing comes from the web API. Otherwise the latest plan
                // for the stored SimBrief id is used, and an invalid id replies with error "id".
                if (!string.IsNullOrEmpty(bidId))
                {
                    if (_api == null || !System.Text.RegularExpressions.Regex.IsMatch(bidId, "^[A-Za-z0-9_-]{1,80}$")) throw new InvalidDataException();
                    o = SimBrief.Parse(await _api.Briefing(bidId));
                }
                else
                {
                    if (!SimBrief.ValidId(_cfg.SimBriefId)) { Post("ofp", new { ok = false, error = "id" }); return; }
                    o = await SimBrief.Latest(_cfg.SimBriefId);
                }
                Post("ofp", o);
                // A loaded OFP is cached to disk for RestoreOfp. A failed write does not affect
                // the reply.
                try { File.WriteAllText(OfpFile, JsonSerializer.Serialize(o)); } catch (Exception) { }
            }
            catch (Exception) { Post("ofp", new { ok = false, error = "load" }); }
        }

        private async Task ConnectWeb()
        {
            // With no key, the notice asks for one and the status is posted. No client is created.
            if (_cfg.ApiKey == null || _cfg.ApiKey.Length == 0)
            {
                Notice("connection", "Chýba API kľúč. Otvor Nastavenia a vlož kľúč z profilu na airline.example.", "API key missing. Open Settings and paste the key from your airline.example profile.", "warn");
                Status();
                return;
            }
            try
            {
                // Any earlier client is disposed before a new one is made. The user request then
                // checks that the key works.
                _api?.Dispose();
                _api = new AmberApi(_cfg.BaseUrl, _cfg.ApiKey);
                var u = await _api.User();
                Notice("connection", null, null);
                // The link is created only after the key is accepted. It keeps unsent items in the
                // queue file and starts flushing in the background.
                _link = new AcarsLink(_api, QueueFile);
                FlushLink();
                if (u.TryGetProperty("data", out var ud))
                {
                    Post("user", ud);
                    // The user's current airport is read from either field name. Its METAR fills
                    // the "here" slot.
                    var apt = S(ud, "curr_airport_id") ?? S(ud, "curr_airport");
                    if (apt != null) await AirportMetar(apt);
                }
                _bidsRaw = null;
                await LoadBids();
                await LoadPireps();
                await LoadNews();
                await LoadLive();
                // The live timer starts only after all lists have loaded once.
                _liveTimer.Start();
            }
            catch (Exception)
            {
                // A failed connection disposes the new client and leaves _api null, so Status shows
                // "wait" and the web loaders return early.
                _api?.Dispose();
                _api = null;
                Notice("connection", "Pripojenie k webu zlyhalo. Skontroluj API kľúč a sieť.", "Web connection failed. Check the API key and network.", "error");
            }
            Status();
        }

        private async Task AirportMetar(string icao)
        {
            try
            {
                // Uses the airport's coordinates from the API to find the nearest METAR. Any
                // failure is ignored.
                var r = await _api.Airport(icao);
                if (r.TryGetProperty("data", out var a) && a.TryGetProperty("lat", out var la) && a.TryGetProperty("lon", out var lo)
                    && la.ValueKind == JsonValueKind.Number && lo.ValueKind == JsonValueKind.Number)
                {
                    await UpdateMetar(la.GetDouble(), lo.GetDouble(), "here");
                }
            }
            catch (Exception) { }
        }

        private async Task LoadPireps()
        {
            if (_api == null) return;
            try
            {
                var r = await _api.Pireps();
                if (r.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    var list = new List<object>();
                    foreach (var p in data.EnumerateArray())
                    {
                        // At most the first ten reports are listed. Numeric fields are passed as
                        // their JSON text.
                        if (list.Count >= 10) break;
                        list.Add(new
                        {
                            id = S(p, "id"),
                            flight = S(p, "ident"),
                            dep = S(p, "dpt_airport_id"),
                            arr = S(p, "arr_airport_id"),
                            duration = p.TryGetProperty("flight_time", out var ft) ? ft.ToString() : null,
                            fpm = p.TryGetProperty("landing_rate", out var lr) ? lr.ToString() : null,
                            score = p.TryGetProperty("score", out var sc) ? sc.ToString() : null,
                            state = p.TryGetProperty("state", out var st) ? st.ToString() : null,
                            date = S(p, "submitted_at") ?? S(p, "created_at")
                        });
                    }
                    Post("pireps", list);
                }
            }
            catch (Exception) { }
        }

        private async Task LoadBids()
        {
            if (_api == null) return;
            try
            {
                var r = await _api.Bids();
                Notice("bids", null, null);
                if (r.TryGetProperty("data", out var data))
                {
                    var raw = data.GetRawText();
                    // _bids is refreshed on every load so StartFlight indexes the latest list,
                    // even when nothing is reposted.
                    _bids = data.Clone();
                    if (raw != _bidsRaw)
                    {
                        _bidsRaw = raw;
                        Post("bids", data);
                    }
                }
            }
            catch (Exception) { Notice("bids", "Rezervácie sa nepodarilo načítať.", "Could not load bookings.", "error"); }
        }

        private async Task LoadNews()
        {
            try
            {
                JsonElement r;
                // One retry after three seconds. Any second failure, including having no client,
                // posts an empty news list.
                try { r = await _api.News(); }
                catch (Exception) { await Task.Delay(3000); r = await _api.News(); }
                if (r.TryGetProperty("data", out var data)) Post("news", data);
            }
            catch (Exception) { Post("news", new object[0]); }
        }

        private async Task LoadLive()
        {
            if (_api == null) return;
            try
            {
                var r = await _api.Live();
                if (r.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array) Post("live", data);
            }
            catch (Exception) { }
        }

        private void OpenSafe(string url)
        {
            // Only https on the default port, with no user info, to the configured web host or one
            // of two fixed hosts, is opened. Everything else is ignored.
            if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
                && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo)
                && (u.Host == new Uri(_cfg.BaseUrl).Host || u.Host == "airline.example" || u.Host == "charts.navigraph.com"))
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// Returns null when the property is missing or is not a string.
        /// </summary>
        private static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// Returns 0 when the property is missing or is not a number.
        /// </summary>
        private static double Num(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

        private void CapMin(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void CapMax(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void CapClose(object sender, RoutedEventArgs e) => Close();

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Margins switch with the window state: a 7 px frame around the content when
            // maximized, and side and bottom padding for the web view in normal state.
            Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            Web.Margin = WindowState == WindowState.Maximized ? new Thickness(0) : new Thickness(5, 0, 5, 5);
        }

        private void ApplyScale() =>
            Web.ZoomFactor = _cfg.UiScale > 0 ? _cfg.UiScale / 100.0 : Math.Max(0.72, Math.Min(1.0, SystemParameters.WorkArea.Height / 1300.0));

        private void OnSample(Telemetry t)
        {
            var now = DateTime.UtcNow;

            // Apply the aircraft profile's local variables to the sample.
            _lvars.Apply(_flightCfg.ProfileFor(t.Title), _sim.LvarValues, ref t, _trk.Sys);

            // Remember the newest sample for disconnect recovery.
            _lastT = t;

            // While a flight awaits recovery, re-evaluate it every two seconds.
            if (_pending != null && (now - _lastResume).TotalSeconds >= 2)
            {
                ResumeState();
            }
            // Diag runs for every sample, armed or not. It writes only when the light or control
            // state changes.
            Diag(t);
            // The tracker sees samples only while a flight is armed. A non-null result is the
            // phase just entered, and all the phase-change steps below key off it.
            var phase = _armed ? _trk.Update(t, _sim.Paused, now) : null;
            Post("telemetry", new
            {
                lat = t.Lat,
                lon = t.Lon,
                agl = t.AglFt,
                alt = t.AltFt,
                ias = t.IasKt,
                gs = t.GsKt,
                hdg = t.HdgTrue,
                vs = t.VsFpm,
                fuel = t.FuelLbs * Tracker.LbsToKg,
                flaps = t.FlapsPct,
                gear = t.GearHandle > 0.5,
                ground = t.OnGround > 0.5,
                atc = (t.AtcId ?? "").Trim(),
                title = (t.Title ?? "").Trim(),
                simRate = Math.Round(t.SimRate, 2),
                windDir = t.WindDir,
                windKt = t.WindKt,
                lights = t.Lights,
                brakeOn = t.ParkBrake > 0.5,
                engineOn = t.AnyEngine,
                paused = _sim.Paused,
                slew = t.Slew > 0.5
            });
            // Drained log lines always reach the page. They go to the web log only with a prefiled
            // id, a link and sending enabled, and to the log file only when file logging is on.
            foreach (var line in _trk.Drain())
            {
                if (_pirepId != null && _link != null && _cfg.SendFlights) _link.Log(_pirepId, line.Text, t.Lat, t.Lon, line.At);
                Post("flog", new { t = line.At.ToString("HH:mm:ss"), cat = line.Cat, text = line.Text });
                if (_cfg.LogFile) WriteLog(line.Text);
            }
            // Positions are recorded every 30 seconds above 18000 ft, every 15 seconds below, and
            // on each phase change.
            if (_armed && ((now - _lastTrack).TotalSeconds >= (t.AltFt > 18000 ? 30 : 15) || phase != null))
            {
                _lastTrack = now;
                if (_pirepId != null && _link != null && _cfg.SendFlights)
                {
                    _link.Position(_pirepId, new Dictionary<string, object>
                    {
                        ["lat"] = Math.Round(t.Lat, 6),
                        ["lon"] = Math.Round(t.Lon, 6),
                        ["altitude"] = Math.Round(t.AltFt),
                        ["altitude_msl"] = Math.Round(t.AltFt),
                        ["altitude_agl"] = Math.Round(t.AglFt),
                        ["heading"] = Math.Round(((t.HdgTrue % 360) + 360) % 360),
                        ["gs"] = Math.Round(t.GsKt),
                        ["ias"] = Math.Round(t.IasKt),
                        ["vs"] = Math.Round(t.VsFpm),
                        ["status"] = _trk.Status,
                        ["created_at"] = now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }
                _track.Add(new Dictionary<string, object>
                {
                    ["lat"] = Math.Round(t.Lat, 6),
                    ["lon"] = Math.Round(t.Lon, 6),
                    ["altitude_msl"] = Math.Round(t.AltFt),
                    ["altitude_agl"] = Math.Round(t.AglFt),
                    ["heading"] = Math.Round(((t.HdgTrue % 360) + 360) % 360),
                    ["gs"] = Math.Round(t.GsKt),
                    ["ias"] = Math.Round(t.IasKt),
                    ["vs"] = Math.Round(t.VsFpm),
                    ["status"] = _trk.Status,
                    ["created_at"] = now.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            // flight.json is saved every 15 seconds and on each phase change, so recovery loses at
            // most that much.
            if (_armed && (phase != null || (now - _lastSave).TotalSeconds >= 15))
            {
                _lastSave = now;
                SaveFlight();
            }
            if (phase != null && _pirepId != null && _link != null && _cfg.SendFlights) _link.Status(_pirepId, _trk.Status);
            // Queued web items are flushed at most every 15 seconds, without awaiting.
            if (_link != null && _link.Pending > 0 && (now - _lastFlush).TotalSeconds >= 15)
            {
                _lastFlush = now;
                FlushLink();
            }
            if (phase != null)
            {
                PostArgs("phase", phase, Math.Round(_trk.BlockMinutes, 1));
                PostRules();
                if (phase == "takeoff")
                    PhaseMetar(t, "takeoff-metar");
                if (phase == "landing")
                {
                    PhaseMetar(t, "landing-metar");
                    if (_trk.LandingFpm != null)
                        PostArgs("landing", _trk.LandingFpm.Value);
                }
                if (phase == "onblock")
                {
                    // Reaching onblock ends the flight like endflight does, except that
                    // FinishFields is not called.
                    _armed = false;
                    KeepUnsent();
                    PostSummary();
                    DropFlightFile();
                }
            }
            else if ((now - _lastSend).TotalSeconds >= 30)
            {
                _lastSend = now;
                PostArgs("phase", _trk.Phase, Math.Round(_trk.BlockMinutes, 1));
            }
            if (_trk.Deductions.Count != _ruleCount)
            {
                _ruleCount = _trk.Deductions.Count;
                PostRules();
            }
            // The shadow report is written every 60 seconds and on phase changes, but not during
            // boarding.
            if (_armed && _trk.Phase != "boarding" && (phase != null || (now - _lastShadow).TotalSeconds >= 60))
            {
                _lastShadow = now;
                SaveShadow();
            }
            // The first sample on the ground after start, reset or discard fetches the departure
            // METAR. In the air, the position METAR is refreshed every 10 minutes.
            if (!_depWx && t.OnGround > 0.5)
            {
                _depWx = true;
                _lastWx = now;
                UpdateMetar(t.Lat, t.Lon, "dep");
            }
            else if (t.OnGround < 0.5 && (now - _lastWx).TotalMinutes >= 10)
            {
                _lastWx = now;
                UpdateMetar(t.Lat, t.Lon, "pos");
            }
        }

        private async Task UpdateMetar(double lat, double lon, string slot)
        {
            // The nearest report fills the given page slot and clears the weather notice. No
            // result shows a warning instead.
            var m = await _wx.Nearest(null, lat, lon);
            if (m != null)
            {
                Notice("weather", null, null);
                PostArgs("metar", slot, new { station = m.Station, raw = m.Raw, taf = m.Taf, category = m.Category, distNm = m.DistNm, obsTime = m.ObsTime });
            }
            else Notice("weather", "Počasie sa nepodarilo načítať.", "Weather data could not be loaded.", "warn");
        }

        /// <summary>
        /// Holds the update found by CheckUpdate until SelfUpdate uses it.
        /// </summary>
        private sealed class Updates
        {
            public UpdateInfo Info;
        }
    }
}
