/*
 * Supplies the fixed settings that identify this add-on to the shared EvsaVio integration code,
 * plus a fresh dictionary of default export preferences.
 */
using System.Collections.Generic;
using EvsaVio.Integrations.Core;

namespace EvsaVioAlibre
{
    internal static class AlibreProfile
    {
        public const string PrefsSubdir = "alibre";

        public static IntegrationProfile Create() => new IntegrationProfile
        {
            DefaultClientId = "evsavioalibre",
            DefaultCallbackPort = 21334,
            UserAgent = "EvsaVio Alibre Plugin",
            TokenFileName = "oauth_alibre.json",
            PrefsSubdir = PrefsSubdir,
        };

        /// <summary>
        /// Each call builds a new dictionary, so one caller's changes never reach later defaults;
        /// values mix strings, booleans and doubles, so readers must cast by key.
        /// </summary>
        public static Dictionary<string, object> DefaultPrefs() => new Dictionary<string, object>
        {
            { "format", "stl" },
            { "configuration", "" },
            { "export_all_configs", false },
            { "one_file_per_object", false },
            { "quality", "fine" },
            { "filament_density", 1.24 },
            { "scale", 1.0 },
        };
    }
}
