/*
 * Stores each integration's preferences as a JSON file under the data directory, with saved values
 * merged over a fixed set of defaults. Load starts from a copy of the defaults and takes saved
 * values only for keys the defaults contain. Save reloads that merged state, applies the given
 * entries, and writes the whole dictionary back.
 */
using System.Collections.Generic;
using System.IO;

namespace EvsaVio.Integrations.Core
{
    /// <summary>
    /// Generic JSON preference storage, one per integration: a defaults
    /// dictionary overlaid with whatever the user has saved.
    /// </summary>
    public class PreferenceStore
    {
        private readonly string _subdir;
        private readonly Dictionary<string, object> _defaults;

        public PreferenceStore(string subdir, IDictionary<string, object> defaults)
        {
            // A null or empty subdir falls back to the profile's prefs subdirectory.
            _subdir = string.IsNullOrEmpty(subdir) ? EvsaVioClient.Profile.PrefsSubdir : subdir;
            _defaults = defaults != null
                ? new Dictionary<string, object>(defaults)
                : new Dictionary<string, object>();
        }

        private string PrefsPath()
        {
            var prefsDir = Path.Combine(DataPaths.DataDir(), _subdir);
            Directory.CreateDirectory(prefsDir);
            return Path.Combine(prefsDir, "preferences.json");
        }

        private Dictionary<string, object> Defaults()
        {
            // A new copy on each call, so callers who change the result leave the defaults
            // untouched.
            return new Dictionary<string, object>(_defaults);
        }

        /// <summary>defaults overlaid with the saved file; a missing or corrupt file
        /// yields the defaults.</summary>
        public Dictionary<string, object> Load()
        {
            var prefs = Defaults();
            var prefsFile = PrefsPath();
            if (!File.Exists(prefsFile))
                return prefs;

            try
            {
                var saved = Json.Parse(File.ReadAllText(prefsFile));
                foreach (var kv in saved)
                {
                    // Example: defaults {theme} and saved {theme, x} yield only theme from the
                    // file.
                    if (prefs.ContainsKey(kv.Key))
                        prefs[kv.Key] = kv.Value;
                }
            }
            catch
            {
                // On a read or parse failure, a new copy of the defaults is returned, not the
                // partly overlaid one.
                return Defaults();
            }
            return prefs;
        }

        public void Save(IDictionary<string, object> prefs)
        {
            var current = Load();
            // Keys not in the defaults are written here, but the next Load ignores them.
            foreach (var kv in prefs)
                current[kv.Key] = kv.Value;
            try
            {
                File.WriteAllText(PrefsPath(), Json.Serialize(current));
            }
            catch
            {
                // write failures are ignored
            }
        }
    }
}
