/*
 * User preferences kept as indented JSON in a VelleBex folder under the roaming application-data
 * directory. The API key is stored only as base64 of ProtectedData output scoped to the current
 * user, and the plaintext ApiKey property encrypts on set and decrypts on get. Load returns
 * defaults on any failure, replaces a base URL that is not absolute https, and rewrites the file
 * when it still holds a legacy plaintext key.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleBex.Web
{
    public sealed class Settings
    {
        public string BaseUrl { get; set; } = "https://www.vaportal.example/";
        /// <summary>DPAPI-protected API key (current user) — never stored in plaintext.</summary>
        public string ApiKeyProtected { get; set; } = "";
        public string Lang { get; set; } = "sk"; // sk | en
        public bool AlwaysOnTop { get; set; } = false;
        public double WinLeft { get; set; } = 0;
        public double WinTop { get; set; } = 0;
        public double WinWidth { get; set; } = 0;
        public double WinHeight { get; set; } = 0;
        public bool WinMax { get; set; } = false;
        public string SimBriefId { get; set; } = "";
        public bool LogFile { get; set; } = true;
        /// <summary>version.json URL polled silently on launch (same default and schema as the client).</summary>
        public string UpdateSource { get; set; } = "https://www.vaportal.example/updates/version.json";
        public bool SendFlights { get; set; } = false;
        /// <summary>Tablet/phone monitor (LAN-only).</summary>
        public bool TabletOn { get; set; } = false;
        public string TabletKey { get; set; } = "";
        public bool LrmOn { get; set; } = true;
        public double LrmLeft { get; set; } = 0;
        public double LrmTop { get; set; } = 0;
        public int UiScale { get; set; } = 0;

        /// <summary>
        /// JsonIgnore keeps the decrypted key out of settings.json; only ApiKeyProtected is
        /// written.
        /// </summary>
        [JsonIgnore]
        public string ApiKey
        {
            get
            {
                // An empty stored value returns "" without calling Unprotect.
                if (string.IsNullOrEmpty(ApiKeyProtected)) return "";
                try
                {
                    return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(ApiKeyProtected), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                }
                catch { return ""; } // different user/machine — key must be re-entered
            }
            set
            {
                // The value is trimmed before encryption, so " abc " is stored as "abc"; null or
                // empty clears the stored key.
                ApiKeyProtected = string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(
                    System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value.Trim()), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
        }

        private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelleBex"); } }
        private static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        public static Settings Load()
        {
            try
            {
                // A file containing just null deserializes to null and falls back to defaults.
                var s = File.Exists(FilePath) ? (JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings()) : new Settings();
                // The key must never travel without https — an old or hand-edited settings file could hold any URL.
                if (!Uri.TryCreate(s.BaseUrl ?? "", UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) s.BaseUrl = AmberApi.DefaultBase;
                // ApiKey is ignored when reading and writing JSON, so saving again writes the file
                // without the plaintext "ApiKey" entry.
                if (File.Exists(FilePath) && File.ReadAllText(FilePath).Contains("\"ApiKey\"")) s.Save(); // drop any legacy plaintext key
                return s;
            }
            catch { return new Settings(); }
        }

        public void Save()
        {
            // CreateDirectory does nothing if the folder already exists; unlike Load, any write
            // failure here propagates to the caller.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
