/*
 * Resolves the SP_* settings by layering several sources, each overriding the one before it:
 * generic or profile defaults, a per-user .env under the home directory, a .env beside the add-in,
 * and finally process environment variables. The merged dictionary is built lazily on the first
 * Get under a lock and rebuilt by Reload, which EvsaVioClient.Init calls so that profile defaults
 * replace the generic ones. Typed accessors wrap Get for the domain, client id, callback port and
 * debug flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace EvsaVio.Integrations.Core
{
    /// <summary>
    /// Loads integration configuration from .env files (~/.evsavio/, then the addin
    /// directory, then process env, each overriding the previous) without requiring any
    /// NuGet dependency in the add-in.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Compared case-insensitively after trimming, so "Yes" or " ON " enable debug and anything
        /// else, including empty, disables it.
        /// </summary>
        private static readonly HashSet<string> Truthy = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "1", "true", "yes", "on" };

        private static readonly object Gate = new object();
        private static Dictionary<string, string> _config;

        /// <summary>
        /// Before EvsaVioClient.Init these are generic values. Init calls Reload so that the
        /// profile's values take over.
        /// </summary>
        private static Dictionary<string, string> Defaults()
        {
            // Checks IsInitialized rather than reading Profile directly, so this never throws
            // before Init.
            var p = EvsaVioClient.IsInitialized ? EvsaVioClient.Profile : null;
            return new Dictionary<string, string> {
                { "SP_BASE_DOMAIN", p != null ? p.DefaultBaseDomain : "printcloud.example" },
                { "SP_CLIENT_ID", p != null ? p.DefaultClientId : "" },
                { "SP_CALLBACK_PORT", (p != null ? p.DefaultCallbackPort : 21333).ToString() },
                { "SP_DEBUG", "" }
            };
        }

        private static string AddinDir()
        {
            try
            { string d = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); if (!string.IsNullOrEmpty(d)) return d; }
            catch { }
            // Used when the assembly location is empty or cannot be turned into a directory.
            return AppDomain.CurrentDomain.BaseDirectory ?? ".";
        }

        private static string HomeDir()
        {
            string h = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(h)) h = Environment.GetEnvironmentVariable("USERPROFILE") ?? ".";
            return h;
        }

        private static Dictionary<string, string> ParseEnvFile(string filePath)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return result;
            // Any read error is swallowed, so an unreadable file behaves like an empty one.
            try
            {
                foreach (string rawLine in File.ReadAllLines(filePath))
                {
                    string line = rawLine.Trim();
                    // Lines starting with # and lines without = are skipped; only the first =
                    // splits, so "A=b=c" gives key A and value "b=c".
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    // Trim strips every leading and trailing quote of either kind, e.g. KEY =
                    // "abc" gives abc. A later duplicate key overwrites an earlier one.
                    string value = line.Substring(eq + 1).Trim().Trim('"', '\'');
                    if (key.Length > 0) result[key] = value;
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Precedence, lowest first: defaults, then ~/.evsavio/.env, then the add-in's .env, then
        /// the process environment.
        /// </summary>
        private static Dictionary<string, string> Load()
        {
            var config = new Dictionary<string, string>(Defaults());
            foreach (var kv in ParseEnvFile(Path.Combine(HomeDir(), ".evsavio", ".env"))) config[kv.Key] = kv.Value;
            foreach (var kv in ParseEnvFile(Path.Combine(AddinDir(), ".env"))) config[kv.Key] = kv.Value;
            // Only the default keys are looked up in the environment; any other key can come only
            // from the .env files.
            foreach (string k in Defaults().Keys)
            {
                string env = Environment.GetEnvironmentVariable(k);
                if (env != null) config[k] = env;
            }
            return config;
        }

        private static void EnsureLoaded()
        {
            lock (Gate) { if (_config == null) _config = Load(); }
        }

        /// <summary>Re-reads the configuration. Called automatically once an integration is registered.</summary>
        public static void Reload()
        {
            lock (Gate) _config = Load();
        }

        /// <summary>
        /// The fallback is used only for keys absent from the loaded map. Every default key is
        /// always present, so Get("SP_DEBUG", "x") returns the loaded value and never "x".
        /// </summary>
        public static string Get(string key, string fallback = null)
        {
            EnsureLoaded();
            lock (Gate) { string v; if (_config.TryGetValue(key, out v)) return v; }
            return fallback ?? (Defaults().TryGetValue(key, out var d) ? d : "");
        }

        public static string BaseDomain() { return Get("SP_BASE_DOMAIN"); }
        public static string ClientId() { return Get("SP_CLIENT_ID"); }

        public static int CallbackPort()
        {
            int port;
            // A non-numeric value such as "abc" falls back to the profile's port, or 21333 before
            // Init.
            if (int.TryParse(Get("SP_CALLBACK_PORT"), out port)) return port;
            return EvsaVioClient.IsInitialized ? EvsaVioClient.Profile.DefaultCallbackPort : 21333;
        }

        public static bool DebugEnabled()
        {
            return Truthy.Contains((Get("SP_DEBUG") ?? "").Trim());
        }
    }
}
