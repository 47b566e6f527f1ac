/*
 * Serves the tablet page and live state over raw TCP, speaking just enough HTTP/1.1 for one GET
 * per connection. Start opens the listener and leaves an Accept loop running in the background,
 * and each connection is served on its own task. That task reads the request line, lets Handle
 * check the key and pick the response, then writes the reply and closes. The window pushes JSON
 * fragments in through Cache; /state joins them, under the same lock, into one object. Queries
 * from /ask go back out through the Ask callback, and every keyed request refreshes the time that
 * SeenRecently reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelleBex.Web
{
    /// <summary>The live view for a tablet or phone on the pilot's own network: plain HTTP GET on
    /// port 8743, every request keyed with k. "/" is tablet.html, "/state" the cached messages,
    /// "/ask" hands a query to the window through Ask.</summary>
    public sealed class TabletServer
    {
        public const int Port = 8743;

        private readonly string _uiDir;
        private readonly string _key;
        private readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
        private TcpListener _listener;
        /// <summary>
        /// Starts at MinValue, so SeenRecently is false until the first request with the right key.
        /// </summary>
        private DateTime _seen = DateTime.MinValue;

        public string Lang { get; set; } = "sk";

        /// <summary>(what, icao, lat, lon) as the tablet sent them. Called off the UI thread.</summary>
        public Action<string, string, string, string> Ask { get; set; }

        /// <summary>True within two minutes of the last keyed request.</summary>
        public bool SeenRecently => (DateTime.UtcNow - _seen).TotalMinutes < 2;

        public TabletServer(string uiDir, string key)
        {
            _uiDir = uiDir;
            _key = key;
        }

        /// <summary>
        /// Sixteen random bytes give a key of 32 lowercase hex characters.
        /// </summary>
        public static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        /// <summary>This machine's IPv4 address on an up, non-loopback interface; null without one.</summary>
        public static string LanAddress() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();

        /// <summary>The text is already JSON.</summary>
        public void Cache(string type, string json) { lock (_cache) _cache[type] = json; }

        /// <summary>A busy port throws SocketException here.</summary>
        public void Start()
        {
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
            // Accept keeps its own reference, because Stop nulls the field. Stopping that same
            // instance makes the pending accept throw, which ends the loop.
            var l = _listener;
            Task.Run(() => Accept(l));
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
        }

        private async Task Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                // Stop ends the loop through the exception of the pending accept.
                try { c = await l.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException) { return; }
                // The serving task is not awaited, so a slow client does not hold up the next
                // accept.
                _ = Task.Run(() => Serve(c));
            }
        }

        private async Task Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    c.ReceiveTimeout = 5000;
                    var s = c.GetStream();
                    var reader = new StreamReader(s, Encoding.ASCII);
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    // The headers are read and ignored.
                    for (var h = line; !string.IsNullOrEmpty(h); h = await reader.ReadLineAsync().ConfigureAwait(false)) { }
                    // A request line such as "GET /state?k=… HTTP/1.1" splits into method, target
                    // and version. If the client closes before sending a line, the line is null;
                    // "" is then used, which gives 405.
                    var parts = (line ?? "").Split(' ');
                    var (status, type, body) = parts.Length >= 2 && parts[0] == "GET" ? Handle(parts[1]) : (405, "text/plain", "method");
                    var bytes = Encoding.UTF8.GetBytes(body);
                    // Content-Length counts the UTF-8 bytes of the body, not its characters.
                    // Connection: close tells the client that one reply is all this connection
                    // carries.
                    var head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\nContent-Type: " + type + "; charset=utf-8\r\nContent-Length: " + bytes.Length
                               + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                    await s.WriteAsync(Encoding.ASCII.GetBytes(head)).ConfigureAwait(false);
                    await s.WriteAsync(bytes).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) { }
            }
        }

        private (int, string, string) Handle(string target)
        {
            int q = target.IndexOf('?');
            var path = q < 0 ? target : target.Substring(0, q);
            var query = new Dictionary<string, string>();
            if (q >= 0)
                foreach (var kv in target.Substring(q + 1).Split('&'))
                {
                    int e = kv.IndexOf('=');
                    if (e > 0) query[Uri.UnescapeDataString(kv.Substring(0, e))] = Uri.UnescapeDataString(kv.Substring(e + 1).Replace('+', ' '));
                }
            // The key is checked before the path. Without the right key every path answers 403,
            // and 404 appears only for keyed requests.
            if (!query.TryGetValue("k", out var k) || k != _key) return (403, "text/plain", "forbidden");
            // Written from the serving tasks without a lock.
            _seen = DateTime.UtcNow;
            switch (path)
            {
                case "/":
                    // The page is read from disk on every request. A missing file throws
                    // FileNotFoundException, an IOException, which Serve swallows, so the client
                    // gets no reply.
                    return (200, "text/html", File.ReadAllText(Path.Combine(_uiDir, "tablet.html")));
                case "/state":
                    // With Lang "sk" and a cache holding "flight" → {"a":1}, the body is
                    // {"lang":"sk","flight":{"a":1}}. Cached values go in raw, so each must
                    // already be valid JSON.
                    var sb = new StringBuilder("{\"lang\":").Append(JsonSerializer.Serialize(Lang));
                    lock (_cache)
                        foreach (var kv in _cache) sb.Append(',').Append(JsonSerializer.Serialize(kv.Key)).Append(':').Append(kv.Value);
                    return (200, "application/json", sb.Append('}').ToString());
                case "/ask":
                    query.TryGetValue("what", out var what);
                    query.TryGetValue("icao", out var icao);
                    query.TryGetValue("lat", out var lat);
                    query.TryGetValue("lon", out var lon);
                    // Any parameter that is absent reaches Ask as null. The reply is {"ok":true}
                    // whatever Ask does with the query.
                    Ask?.Invoke(what, icao, lat, lon);
                    return (200, "application/json", "{\"ok\":true}");
            }
            return (404, "text/plain", "not found");
        }
    }
}
