/*
 * Persists the active profile's OAuth tokens as a small JSON file in the .evsavio folder under the
 * user's home, one file per profile, named by TokenFileName. Save writes access_token and
 * refresh_token and then tries to limit the file's ACL to the current Windows user. Load returns
 * null for a missing or unreadable file, or one without an access token, and Clear deletes the
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EvsaVio.Integrations.Core
{
    /// <summary>OAuth token bundle.</summary>
    public class Tokens
    {
        public string AccessToken;
        public string RefreshToken;
        /// <summary>
        /// Only the access token is checked; a bundle without a refresh token still counts as
        /// valid.
        /// </summary>
        public bool IsValid { get { return !string.IsNullOrEmpty(AccessToken); } }
    }

    internal static class DataPaths
    {
        /// <summary>The .evsavio data directory under the user's home, created on demand.</summary>
        public static string DataDir()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home)) home = Environment.GetEnvironmentVariable("USERPROFILE") ?? ".";
            string dir = Path.Combine(home, ".evsavio");
            // CreateDirectory does nothing if the folder already exists, so every call can rely on
            // it.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Limit a token file to the current user.</summary>
        public static void TryRestrictToCurrentUser(string path)
        {
            // Any failure, such as on a file system without ACL support, leaves the file's
            // existing permissions in place.
            try
            {
                var fi = new FileInfo(path);
                FileSecurity sec = fi.GetAccessControl();
                // Turns off inherited permissions and drops the inherited rules, leaving only the
                // explicit rule added next.
                sec.SetAccessRuleProtection(true, false);
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                if (id != null && id.User != null)
                    sec.AddAccessRule(new FileSystemAccessRule(id.User, FileSystemRights.FullControl, AccessControlType.Allow));
                fi.SetAccessControl(sec);
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads/writes the active integration's OAuth tokens (its own file — see IntegrationProfile).
    /// </summary>
    public static class TokenStore
    {
        /// <summary>
        /// Throws before EvsaVioClient.Init. Each profile gets its own file in ~/.evsavio.
        /// </summary>
        private static string TokenPath() { return Path.Combine(DataPaths.DataDir(), EvsaVioClient.Profile.TokenFileName); }

        public static Tokens Load()
        {
            string path = TokenPath();
            if (!File.Exists(path)) return null;
            try
            {
                var dict = Json.Parse(File.ReadAllText(path));
                string access = Json.GetString(dict, "access_token");
                // A file without an access token is treated as no login at all, and so is a parse
                // failure.
                if (string.IsNullOrEmpty(access)) return null;
                return new Tokens { AccessToken = access, RefreshToken = Json.GetString(dict, "refresh_token") };
            }
            catch { return null; }
        }

        public static void Save(Tokens tokens)
        {
            var dict = new Dictionary<string, object>
            {
                { "access_token", tokens.AccessToken },
                { "refresh_token", tokens.RefreshToken },
            };
            string path = TokenPath();
            // Overwrites any earlier file; a null tokens argument throws while building the
            // dictionary, before anything is written. A null refresh token is stored as JSON null
            // and reads back as null.
            File.WriteAllText(path, Json.Serialize(dict));
            DataPaths.TryRestrictToCurrentUser(path);
        }

        public static void Clear()
        {
            string path = TokenPath();
            // Deletion errors are swallowed, but TokenPath itself still throws before Init.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
