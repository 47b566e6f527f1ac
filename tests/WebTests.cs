using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using VelleBex.Web;
using Xunit;

namespace VelleBex.Tests
{
    public class WebTests
    {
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

            Assert.ThrowsAny<Exception>(() => SimBrief.Parse(Ofp.Replace("Success", "Error: Unknown UserID")));
            Assert.ThrowsAny<Exception>(() => SimBrief.Parse("<html>no plan</html>"));
            Assert.ThrowsAny<Exception>(() => SimBrief.Parse("not xml"));

            Assert.True(SimBrief.ValidId("1"));
            Assert.True(SimBrief.ValidId("1234567890"));
            Assert.False(SimBrief.ValidId("12345678901"));
            Assert.False(SimBrief.ValidId(""));
            Assert.False(SimBrief.ValidId("12a"));
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public async Task UpdaterChecksVersionJson()
        {
            int port = FreePort();
            using var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            var json = "";
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await server.GetContextAsync(); } catch (Exception) { return; }
                    var b = Encoding.UTF8.GetBytes(json);
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b);
                    c.Response.Close();
                }
            });
            var source = "http://127.0.0.1:" + port + "/updates/version.json";
            var mine = new Version(0, 0, 24, 0);

            json = "{\"version\":\"0.0.25\",\"notes\":\"Fixes\",\"url\":\"VelleBex-0.0.25.zip\",\"sha256\":\"AB\"}";
            var u = await Updater.Check(source, mine);
            Assert.Equal("0.0.25", u.Version);
            Assert.Equal("Fixes", u.Notes);
            Assert.Equal("AB", u.Sha);
            json = "package";
            Assert.Equal("package", Encoding.UTF8.GetString(await Updater.Download(source, u)));

            json = "{\"version\":\"0.0.24\",\"url\":\"x.zip\",\"sha256\":\"AB\"}";
            Assert.Null(await Updater.Check(source, mine));
            json = "{broken";
            Assert.Null(await Updater.Check(source, mine));
            server.Stop();
            Assert.Null(await Updater.Check("http://127.0.0.1:" + FreePort() + "/version.json", mine));
        }

        static byte[] Zip(string entry)
        {
            using var ms = new MemoryStream();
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
                File.WriteAllText(Path.Combine(dir, "old.txt"), "old");
                Assert.True(Updater.Unpack(good, Convert.ToHexString(SHA256.HashData(good)).ToLowerInvariant(), dir, "VelleBex.exe"));
                Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
                Assert.False(Updater.Unpack(good, new string('0', 64), dir, "VelleBex.exe"));
                var other = Zip("readme.txt");
                Assert.False(Updater.Unpack(other, Convert.ToHexString(SHA256.HashData(other)), dir, "VelleBex.exe"));
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public async Task TabletServerServesKeyedStateAndAsks()
        {
            var ui = Path.Combine(AppContext.BaseDirectory, "ui");
            var t = new TabletServer(ui, "secret") { Lang = "en" };
            string[] asked = null;
            t.Ask = (what, icao, lat, lon) => asked = new[] { what, icao, lat, lon };
            t.Start();
            try
            {
                using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + TabletServer.Port) };
                Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/state")).StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/state?k=wrong")).StatusCode);
                Assert.False(t.SeenRecently);

                t.Cache("phase", "[\"climb\",12.5]");
                t.Cache("traffic59:vatsim", "{\"ok\":true,\"rows\":[]}");
                var s = JsonDocument.Parse(await http.GetStringAsync("/state?k=secret")).RootElement;
                Assert.Equal("en", s.GetProperty("lang").GetString());
                Assert.Equal("climb", s.GetProperty("phase")[0].GetString());
                Assert.True(s.GetProperty("traffic59:vatsim").GetProperty("ok").GetBoolean());
                Assert.True(t.SeenRecently);

                Assert.Contains("<html>", await http.GetStringAsync("/?k=secret"));
                await http.GetStringAsync("/ask?k=secret&what=metars&lat=48.17&lon=-17.5");
                Assert.Equal(new[] { "metars", null, "48.17", "-17.5" }, asked);
                await http.GetStringAsync("/ask?k=secret&what=proc&icao=LZIB");
                Assert.Equal(new[] { "proc", "LZIB", null, null }, asked);
            }
            finally { t.Stop(); }
        }
    }
}
