using System;

namespace EvsaVio.Integrations.Core
{
    /// <summary>
    /// Per-integration OAuth identity + token storage. Each application ships its own
    /// EvsaVio OAuth app with its own client ID and User-Agent, and stores tokens
    /// in its own file so integrations never share or clobber logins.
    /// </summary>
    public sealed class IntegrationProfile
    {
        public string DefaultClientId { get; set; }              // OAuth client_id (registered on EvsaVio)
        public int DefaultCallbackPort { get; set; }             // loopback port of the registered redirect URI
        public string DefaultBaseDomain { get; set; } = "printcloud.example";
        public string ClientScopes { get; set; } = "user.read files.temp_upload";
        public string UserAgent { get; set; }
        public string TokenFileName { get; set; }                // ~/.evsavio/<TokenFileName>
        public string PrefsSubdir { get; set; }

        /// <summary>
        /// Throws ArgumentException on the first missing field. The base domain and scopes have
        /// defaults and are not checked.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(DefaultClientId)) throw new ArgumentException("IntegrationProfile.DefaultClientId is required.");
            if (string.IsNullOrEmpty(UserAgent)) throw new ArgumentException("IntegrationProfile.UserAgent is required.");
            if (string.IsNullOrEmpty(TokenFileName)) throw new ArgumentException("IntegrationProfile.TokenFileName is required.");
            if (string.IsNullOrEmpty(PrefsSubdir)) throw new ArgumentException("IntegrationProfile.PrefsSubdir is required.");
            if (DefaultCallbackPort <= 0) throw new ArgumentException("IntegrationProfile.DefaultCallbackPort is required.");
        }
    }

    /// <summary>Register the active integration before any token/auth/API call.</summary>
    public static class EvsaVioClient
    {
        private static readonly object Gate = new object();
        private static IntegrationProfile _profile;

        /// <summary>
        /// Throws until Init has run; use IsInitialized to test without throwing.
        /// </summary>
        public static IntegrationProfile Profile
        {
            get { lock (Gate) { if (_profile == null) throw new InvalidOperationException("EvsaVioClient.Init(profile) must be called before using the EvsaVio client."); return _profile; } }
        }

        public static bool IsInitialized { get { lock (Gate) return _profile != null; } }

        /// <summary>
        /// A later Init replaces the earlier profile for the whole process.
        /// </summary>
        public static void Init(IntegrationProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            // Validated before the swap, so an invalid profile never becomes active.
            profile.Validate();
            lock (Gate) { _profile = profile; }
            Config.Reload(); // profile defaults now participate in SP_* config lookups
        }
    }
}
