/*
 * Every call to the virtual-airline web API goes through one HttpClient that is set up once with
 * the base address, a 20-second timeout, the API key header and a JSON Accept header. Send
 * performs any request and turns a non-success status into an ApiException carrying the status
 * code. SendJson and the private Get parse the reply into a detached JsonElement, and the named
 * read helpers are fixed GET paths built on Get or Text. Dispose releases the shared client.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelleBex.Web
{
    /// <summary>HTTP error that keeps the server's status for queue-drop decisions.</summary>
    public sealed class ApiException : Exception
    {
        /// <summary>
        /// Numeric HTTP status, so callers can choose by code; the message reads like "HTTP 404: "
        /// plus the body.
        /// </summary>
        public int Status { get; private set; }
        public ApiException(int status, string body) : base("HTTP " + status + ": " + body) { Status = status; }
    }

    public sealed class AmberApi : IDisposable
    {
        public const string DefaultBase = "https://www.vaportal.example/";
        public const string SourceName = "CalmeTix";
        private readonly HttpClient _http;

        /// <summary>Handler injection for the fake-server harness; null = production default.</summary>
        public AmberApi(string baseUrl, string apiKey, HttpMessageHandler handler = null)
        {
            // A null handler uses HttpClient's own default handler.
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            // Relative paths such as "api/user" resolve against this URI, so the base should end
            // in a slash or its last segment is replaced.
            _http.BaseAddress = new Uri(baseUrl);
            _http.Timeout = TimeSpan.FromSeconds(20);
            // Default headers go out on every request this client makes, so the key never has to
            // be passed per call.
            _http.DefaultRequestHeaders.Add("X-API-Key", apiKey);
            _http.DefaultRequestHeaders.Add("Accept", "application/json");
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("VelleBex/0.0.24");
        }

        public async Task<string> Send(HttpMethod m, string path, string json)
        {
            using (var req = new HttpRequestMessage(m, path))
            {
                if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var res = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    string txt = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The body is read before the status check so the error carries the server's
                    // text, cut to its first 300 characters.
                    if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, txt.Length > 300 ? txt.Substring(0, 300) : txt);
                    return txt;
                }
            }
        }

        /// <summary>Clone the body out of the parsed document — DOM elements must not escape
        /// using(), and ACARS writes return no body at all.</summary>
        public async Task<JsonElement> SendJson(HttpMethod m, string path, string json)
        {
            string txt = await Send(m, path, json).ConfigureAwait(false);
            // An empty or whitespace reply becomes "{}", so callers get an empty object instead of
            // a parse exception; Clone keeps the element valid after the document is disposed.
            using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(txt) ? "{}" : txt)) return doc.RootElement.Clone();
        }

        /// <summary>
        /// Same status handling as Send, but a plain GET that returns raw text; Briefing uses it
        /// directly.
        /// </summary>
        private async Task<string> Text(string path)
        {
            using (var res = await _http.GetAsync(path).ConfigureAwait(false))
            {
                string txt = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, txt.Length > 300 ? txt.Substring(0, 300) : txt);
                return txt;
            }
        }

        private async Task<JsonElement> Get(string path)
        {
            string txt = await Text(path).ConfigureAwait(false);
            using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(txt) ? "{}" : txt)) return doc.RootElement.Clone();
        }

        public Task<JsonElement> User() { return Get("api/user"); }
        public Task<JsonElement> Pireps() { return Get("api/user/pireps"); }
        public Task<JsonElement> Bids() { return Get("api/user/bids"); }
        public Task<JsonElement> Live() { return Get("api/acars"); }
        /// <summary>
        /// Escaping the id keeps a slash or query character in it from changing the path.
        /// </summary>
        public Task<JsonElement> Track(string id) { return Get("api/pireps/" + Uri.EscapeDataString(id) + "/acars/position"); }
        public Task<JsonElement> News() { return Get("api/news"); }
        public Task<JsonElement> Airport(string icao) { return Get("api/airports/" + Uri.EscapeDataString(icao)); }
        public Task<string> Briefing(string simbriefId) { return Text("api/flights/" + Uri.EscapeDataString(simbriefId) + "/briefing"); }

        public void Dispose() { _http.Dispose(); }
    }
}
