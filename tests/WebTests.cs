/*
 * Tests the program's web-facing pieces: flight-plan parsing from a SimBrief OFP, the update
 * check, download and unpack, the nearest-METAR lookup, the keyed tablet server and the ACARS
 * write queue sent through AmberApi. Remote services are replaced either by a local HttpListener
 * from Serve, whose reply a test can swap between calls, or by FakeWeb, an injected handler that
 * logs every request. Files and folders are named with a fresh GUID under the temp path and are
 * removed in finally blocks, so runs do not share state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelleBex.Flight;
using VelleBex.Web;
using Xunit;

namespace VelleBex.Tests
{
    public class WebTests
    {
        /// <summary>
        /// Weights are in kilograms; the expected values show them turned into pounds. For example,
        /// plan_ramp 6000 × 2.20462 ≈ 13228 and est_zfw 60000 gives 132277, while 6300 s en route
        /// becomes 105 min.
        /// </summary>
        const string Ofp = @"<?xml version=""1.0""?>
<OFP>
  <fetch><status>Success</status></fetch>
  <params><units>kgs</units><airac>2512</airac></params>
  <general><icao_airline>AMV</icao_airline><flight_number>123</flight_number><initial_altitude>36000</initial_altitude>
    <route>NIT1A NITRA UL603 GIMIX</route><route_distance>642</route_distance></general>
  <origin><icao_code>LZIB</icao_code><name>Bratislava</name><pos_lat>48.170</pos_lat><pos_long>17.213</pos_long></origin>
  <destination><icao_code>LFPG</icao_code><name>Paris</name><pos_lat>49.009</pos_lat><pos_long>2.548</pos_long></destination>
  <alternate><icao_code>LFPO</icao_code></alternate>
  <times><est_time_enroute>6300</est_time_enroute></times>
  <aircraft><icaocode>A320</icaocode></aircraft>
  <fuel><plan_ramp>6000</plan_ramp></fuel>
  <weights><est_zfw>60000</est_zfw></weights>
</OFP>";

        [Fact]
        public void SimBriefParsesAnOfpAndRejectsErrors()
        {
            // Round-tripping through JSON lets the test read the result by property name, whatever
            // type Parse returns.
            var o = JsonDocument.Parse(JsonSerializer.Serialize(SimBrief.Parse(Ofp))).RootElement;
            Assert.True(o.GetProperty("ok").GetBoolean());
            Assert.Equal("AMV123", o.GetProperty("flight").GetString());
            Assert.Equal("LZIB", o.GetProperty("dep").GetProperty("icao").GetString());
            Assert.Equal(49.009, o.GetProperty("arr").GetProperty("lat").GetDouble());
            Assert.Equal("LFPO", o.GetProperty("alt").GetString());
            Assert.Equal(36000, o.GetProperty("level").GetDouble());
            Assert.Equal(642, o.GetProperty("nm").GetDouble());
            Assert.Equal(105, o.GetProperty("min").GetInt32());
            Assert.Equal(13228, o.GetProperty("blockFuel").GetDouble());
            Assert.Equal(132277, o.GetProperty("zfw").GetDouble());
            Assert.Equal("2512", o.GetProperty("airac").GetString());

            // A fetch status other than Success, a document that is not an OFP, and text that is
            // not XML must all throw.
            Assert.ThrowsAny<Exception>(() => SimBrief.Parse(Ofp.Replace("Success", "Error: Unknown UserID")));
            Assert.ThrowsAny<Exception>(() => SimBrief.Parse("<html>no plan</html>"));
            Assert.ThrowsAny<Exception>(() => SimBrief.Parse("not xml"));

            // Only 1 to 10 digits pass: an empty string, eleven digits or a letter fail.
            Assert.True(SimBrief.ValidId("1"));
            Assert.True(SimBrief.ValidId("1234567890"));
            Assert.False(SimBrief.ValidId("12345678901"));
            Assert.False(SimBrief.ValidId(""));
            Assert.False(SimBrief.ValidId("12a"));
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose a free port; the listener is stopped at once so
        /// the caller can bind that number itself.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>An HTTP server on 127.0.0.1 that hands each request to answer, one at a time, then closes it.</summary>
        static HttpListener Serve(Action<HttpListenerContext> answer, out string url)
        {
            url = "http://127.0.0.1:" + FreePort() + "/";
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // A background loop handles one request at a time and closes each response before
            // taking the next; once Stop is called, GetContextAsync throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await server.GetContextAsync(); } catch (Exception) { return; }
                    answer(c);
                    c.Response.Close();
                }
            });
            return server;
        }

        [Fact]
        public async Task UpdaterChecksVersionJson()
        {
            // The handler reads json through its closure, so each assignment below changes what
            // the same server answers next.
            var json = "";
            using var server = Serve(c =>
            {
                var b = Encoding.UTF8.GetBytes(json);
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b);
            }, out var url);
            var source = url + "updates/version.json";
            var mine = new Version(0, 0, 24, 0);

            // A version above the installed 0.0.24 yields an update; the server ignores the path,
            // so Download receives whatever json holds at that moment.
            json = "{\"version\":\"0.0.25\",\"notes\":\"Fixes\",\"url\":\"VelleBex-0.0.25.zip\",\"sha256\":\"AB\"}";
            var u = await Updater.Check(source, mine);
            Assert.Equal("0.0.25", u.Version);
            Assert.Equal("Fixes", u.Notes);
            Assert.Equal("AB", u.Sha);
            json = "package";
            Assert.Equal("package", Encoding.UTF8.GetString(await Updater.Download(source, u)));

            // The same version, broken JSON and a server that cannot be reached must all give null
            // rather than throw.
            json = "{\"version\":\"0.0.24\",\"url\":\"x.zip\",\"sha256\":\"AB\"}";
            Assert.Null(await Updater.Check(source, mine));
            json = "{broken";
            Assert.Null(await Updater.Check(source, mine));
            server.Stop();
            // A fresh free port has nothing listening, so the connection fails.
            Assert.Null(await Updater.Check("http://127.0.0.1:" + FreePort() + "/version.json", mine));
        }

        [Fact]
        public async Task NearestMetarComesFromTheBoxWhenTheNamedStationIsFar()
        {
            // The ident query answers with a station 120 nm north; the box holds two nearer ones.
            using var server = Serve(c =>
            {
                // Only the ident query carries "ids="; LKPR at 50.2 is 2° × 60 = 120 nm from 48.2,
                // while LZIB at 48.17 is 0.03° × 60 = 1.8 nm away.
                var json = c.Request.Url.Query.Contains("ids=")
                    ? "[{\"icaoId\":\"LKPR\",\"lat\":50.2,\"lon\":17.21,\"rawOb\":\"LKPR 011000Z\"}]"
                    : "[{\"icaoId\":\"LOWW\",\"lat\":48.11,\"lon\":16.57,\"rawOb\":\"LOWW 011000Z\"},{\"icaoId\":\"LZIB\",\"lat\":48.17,\"lon\":17.21,\"rawOb\":\"LZIB 011000Z\"}]";
                var b = Encoding.UTF8.GetBytes(json);
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b);
            }, out var url);
            using var wx = new MetarService();
            ((HttpClient)typeof(MetarService).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wx)).BaseAddress = new Uri(url);

            var m = await wx.Nearest(null, 48.2, 17.21);
            Assert.Equal("LZIB 011000Z", m.Raw);
            Assert.Equal(1.8, m.DistNm);
            // With LKPR named but far, the nearer LZIB report is expected, still tagged as asked
            // for LKPR.
            m = await wx.Nearest("LKPR", 48.2, 17.21);
            Assert.Equal("LZIB", m.Station);
            Assert.Equal("LKPR", m.ForIcao);
        }

        static byte[] Zip(string entry)
        {
            using var ms = new MemoryStream();
            // The inner using disposes the archive before ToArray, so its directory is written
            // into the stream and the bytes form a complete zip.
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write("x");
            return ms.ToArray();
        }

        [Fact]
        public void UnpackChecksHashAndExe()
        {
            var dir = Path.Combine(Path.GetTempPath(), "VelleBexTest-" + Guid.NewGuid().ToString("N"));
            try
            {
                var good = Zip("VelleBex.exe");
                Directory.CreateDirectory(dir);
                // A file already in the target folder is expected to be gone after a successful
                // unpack.
                File.WriteAllText(Path.Combine(dir, "old.txt"), "old");
                // The hash is given as lowercase hex of the package bytes.
                Assert.True(Updater.Unpack(good, Convert.ToHexString(SHA256.HashData(good)).ToLowerInvariant(), dir, "VelleBex.exe"));
                Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
                // A hash that does not match the package must refuse the unpack.
                Assert.False(Updater.Unpack(good, new string('0', 64), dir, "VelleBex.exe"));
                var other = Zip("readme.txt");
                // An archive without the named executable is refused even with its own hash.
                Assert.False(Updater.Unpack(other, Convert.ToHexString(SHA256.HashData(other)), dir, "VelleBex.exe"));
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public async Task TabletServerServesKeyedStateAndAsks()
        {
            var ui = Path.Combine(AppContext.BaseDirectory, "ui");
            // The key "secret" guards every path; Lang is expected to appear in /state as "lang".
            var t = new TabletServer(ui, "secret") { Lang = "en" };
            string[] asked = null;
            // The callback records its four string arguments so the asserts can check what each
            // /ask query passed on.
            t.Ask = (what, icao, lat, lon) => asked = new[] { what, icao, lat, lon };
            t.Start();
            try
            {
                using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + TabletServer.Port) };
                // Requests with no key or a wrong key get 403 and do not count as seen.
                Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/state")).StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/state?k=wrong")).StatusCode);
                Assert.False(t.SeenRecently);

                // Cached values are JSON text and are expected inside /state as parsed JSON under
                // their keys, colons included.
                t.Cache("phase", "[\"climb\",12.5]");
                t.Cache("traffic:vatsim", "{\"ok\":true,\"rows\":[]}");
                var s = JsonDocument.Parse(await http.GetStringAsync("/state?k=secret")).RootElement;
                Assert.Equal("en", s.GetProperty("lang").GetString());
                Assert.Equal("climb", s.GetProperty("phase")[0].GetString());
                Assert.True(s.GetProperty("traffic:vatsim").GetProperty("ok").GetBoolean());
                Assert.True(t.SeenRecently);

                Assert.Contains("<html>", await http.GetStringAsync("/?k=secret"));
                // Query values reach Ask as strings, and a parameter the query leaves out arrives
                // as null.
                await http.GetStringAsync("/ask?k=secret&what=metars&lat=48.17&lon=-17.5");
                Assert.Equal(new[] { "metars", null, "48.17", "-17.5" }, asked);
                await http.GetStringAsync("/ask?k=secret&what=proc&icao=LZIB");
                Assert.Equal(new[] { "proc", "LZIB", null, null }, asked);
            }
            finally { t.Stop(); }
        }

        /// <summary>The airline web as AmberApi's handler: records each request and answers by path.</summary>
        sealed class FakeWeb : HttpMessageHandler
        {
            /// <summary>
            /// Each entry reads "METHOD path", followed by " body" when the request has content.
            /// </summary>
            public readonly List<string> Seen = new List<string>();
            /// <summary>
            /// Picks the status code and body text from the request path alone.
            /// </summary>
            public Func<string, (int, string)> Answer;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c)
            {
                Seen.Add(r.Method + " " + r.RequestUri.AbsolutePath + (r.Content == null ? "" : " " + await r.Content.ReadAsStringAsync(c)));
                var (status, text) = Answer(r.RequestUri.AbsolutePath);
                return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(text) };
            }
        }

        [Fact]
        public async Task FlightIsReportedThroughTheQueue()
        {
            // Every path answers 200 with pirep id P1 until a later step replaces Answer.
            var web = new FakeWeb { Answer = p => (200, "{\"data\":{\"id\":\"P1\",\"state\":4}}") };
            using var api = new AmberApi("https://va.test/", "key", web);
            var file = Path.Combine(Path.GetTempPath(), "VelleBexQueue-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var link = new AcarsLink(api, file);
                // One fare has a count and one has none; the body is expected to carry only the
                // counted fare.
                var bid = JsonDocument.Parse("{\"flight\":{\"id\":\"f1\",\"airline_id\":1,\"flight_number\":123,\"dpt_airport_id\":\"LZIB\",\"arr_airport_id\":\"LFPG\"," +
                    "\"simbrief\":{\"id\":\"sb1\",\"aircraft_id\":7,\"subfleet\":{\"fares\":[{\"id\":3,\"count\":150},{\"id\":4}]}}}}").RootElement;
                // The expected body takes aircraft_id 7 from the simbrief block, and with these
                // arguments no alt_airport_id key is sent.
                var body = AcarsLink.PrefileBody(bid, "NIT1A", 36000, "", 13228, null, 642, 105, AcarsLink.AircraftId(bid).Value);
                Assert.Equal("P1", await link.Prefile(body));
                Assert.Contains("\"aircraft_id\":7", web.Seen[0]);
                Assert.Contains("\"fares\":[{\"id\":3,\"count\":150}]", web.Seen[0]);
                Assert.DoesNotContain("alt_airport_id", web.Seen[0]);

                // Status, Position and Log only queue their writes; nothing reaches the web until
                // Flush.
                link.Status("P1", "BST");
                link.Position("P1", new Dictionary<string, object> { ["lat"] = 48.1 });
                link.Log("P1", "Started boarding", 48.1, 17.2, new DateTime(2026, 12, 1, 10, 0, 0));
                // Offline: everything stays queued, on disk too.
                web.Answer = p => (503, "down");
                Assert.False(await link.Flush());
                // A second AcarsLink on the same file sees the three writes, so the queue was
                // saved to disk.
                Assert.Equal(3, new AcarsLink(api, file).Pending);
                // A rejected write is dropped and the rest still goes, in order.
                web.Answer = p => p.EndsWith("/position") ? (422, "bad") : (200, "");
                web.Seen.Clear();
                Assert.True(await link.Flush());
                Assert.Equal(0, link.Pending);
                // Substring cuts at the first space after index 5, past "PUT " or "POST ", which
                // drops the body and keeps method and path.
                Assert.Equal(new[] { "PUT /api/pireps/P1/update", "POST /api/pireps/P1/acars/position", "POST /api/pireps/P1/acars/logs" }, web.Seen.ConvertAll(x => x.Substring(0, x.IndexOf(' ', 5))));
                // The log time is expected as year-month-day hours:minutes:seconds text.
                Assert.Contains("2026-12-01 10:00:00", web.Seen[2]);
                // The 422 on the position write is kept in LastError even though the flush as a
                // whole succeeded.
                Assert.StartsWith("HTTP 422", link.LastError);

                // The tracker loads its config from ui/data in the test output folder.
                var trk = new Tracker(FlightConfig.Load(Path.Combine(AppContext.BaseDirectory, "ui", "data")));
                trk.Fields["flight-interrupted"] = "true";
                trk.Fields["arrival-gate"] = "";
                trk.Fields["landing-rate"] = "-180.00";
                var fb = AcarsLink.FileBody(trk, null);
                // Out of these three fields, only landing-rate is expected in the filing body, and
                // a null notes argument leaves out the notes key.
                Assert.Equal(new[] { "landing-rate" }, ((Dictionary<string, string>)fb["fields"]).Keys);
                Assert.False(fb.ContainsKey("notes"));
                // A 401 while filing keeps the report for another try.
                link.Status("P1", "ONB");
                web.Answer = p => (401, "unauthenticated");
                // The 401 surfaces as an IOException, and the same body is filed again with
                // success, returning pirep state 4.
                await Assert.ThrowsAsync<IOException>(() => link.FilePirep("P1", fb));
                web.Answer = p => (200, "{\"data\":{\"state\":4}}");
                Assert.Equal(4, await link.FilePirep("P1", fb));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public async Task QueueTakesWritesWhileItDrains()
        {
            var got = new List<string>();
            // Each POST body's first log text is recorded in the order the server receives it.
            using var server = Serve(c =>
            {
                using (var r = new StreamReader(c.Request.InputStream))
                    got.Add(JsonDocument.Parse(r.ReadToEnd()).RootElement.GetProperty("logs")[0].GetProperty("log").GetString());
            }, out var url);
            var file = Path.Combine(Path.GetTempPath(), "VelleBexQueue-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                using var api = new AmberApi(url, "key");
                var link = new AcarsLink(api, file);
                var sent = new List<string>();
                // The sim's samples add a write each millisecond on one thread while the flush
                // drains them on another, each over an HTTP round trip.
                var adder = Task.Run(() =>
                {
                    for (int i = 0; i < 3000; i++) { sent.Add(i.ToString()); link.Log("P1", i.ToString(), 48.1, 17.2, DateTime.UtcNow); Thread.Sleep(1); }
                });
                // Draining goes on until the adder has finished and the queue is empty; a failed
                // flush waits 10 ms before retrying.
                var drain = Task.Run(async () => { while (!adder.IsCompleted || link.Pending > 0) if (!await link.Flush()) await Task.Delay(10); });
                // The drain gets at most 60 s to finish.
                Assert.Same(drain, await Task.WhenAny(drain, Task.Delay(60000)));
                await drain;
                // Every log must arrive exactly once, in the order it was added, and the saved
                // queue must end as an empty array.
                Assert.Equal(sent, got);
                Assert.Equal("[]", File.ReadAllText(file));
            }
            finally { server.Stop(); File.Delete(file); }
        }
    }
}
