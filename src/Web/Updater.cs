using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelleBex.Web
{
    /// <summary>A newer release announced by version.json.</summary>
    public sealed class UpdateInfo
    {
        public string Version { get; set; }
        public string Notes { get; set; }
        /// <summary>The package's SHA-256 in hex.</summary>
        public string Sha { get; set; }
        /// <summary>The package URL, absolute or relative to version.json.</summary>
        public string Url { get; set; }
    }

    /// <summary>Self-update from Settings.UpdateSource, a version.json of the form
    /// {"version":"0.0.25","notes":"…","url":"VelleBex-0.0.25.zip","sha256":"…"}.</summary>
    public static class Updater
    {
        private static HttpClient Http()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("VelleBex/0.0.24");
            return http;
        }

        /// <summary>
        /// The update when version.json names a newer version than <paramref name="mine"/>; null
        /// otherwise and on any failure, since the check runs silently at start.
        /// </summary>
        public static async Task<UpdateInfo> Check(string source, Version mine)
        {
            try
            {
                using (var http = Http())
                using (var doc = JsonDocument.Parse(await http.GetStringAsync(source).ConfigureAwait(false)))
                {
                    var r = doc.RootElement;
                    var u = new UpdateInfo { Version = Str(r, "version"), Notes = Str(r, "notes"), Url = Str(r, "url"), Sha = Str(r, "sha256") };
                    if (!System.Version.TryParse(u.Version, out var v) || u.Url == null || Full(v) <= Full(mine)) return null;
                    return u;
                }
            }
            catch (Exception) { return null; }
        }

        public static async Task<byte[]> Download(string source, UpdateInfo u)
        {
            using (var http = Http()) return await http.GetByteArrayAsync(new Uri(new Uri(source), u.Url)).ConfigureAwait(false);
        }

        /// <summary>
        /// Extracts the package into <paramref name="dir"/> (emptied first). True only when its
        /// SHA-256 matches <paramref name="sha"/> and <paramref name="exeName"/> is there after it.
        /// </summary>
        public static bool Unpack(byte[] data, string sha, string dir, string exeName)
        {
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(data)), sha, StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                using (var ms = new MemoryStream(data)) ZipFile.ExtractToDirectory(ms, dir);
                return File.Exists(Path.Combine(dir, exeName));
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException) { return false; }
        }

        /// <summary>Missing version parts count as 0, so "0.0.24" equals the assembly's 0.0.24.0.</summary>
        private static Version Full(Version v) => new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

        private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }
}
