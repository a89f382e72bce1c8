/*
 * Tests drive an OAuth authorization-code sign-in with PKCE against a local service, then use its
 * tokens for the user lookup, file uploads and the Send dialog. Authorize does the browser's part
 * by fetching the authorize page without following the redirect and reading the code from its
 * Location header, and SignIn redeems that code with the matching verifier. The tests share the
 * callback port, the token file in the user profile and the service's data folder. The assembly
 * turns off parallel runs for this reason. The dialog tests build, click and read the dialog's
 * private controls by reflection on the one UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EvsaVio.Integrations.Core;
using EvsaVioAlibre.Ui;
using Xunit;

namespace EvsaVio.Tests
{
    /// <summary>The library and the dialog against the stand-in EvsaVio service that test.sh starts.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// Folder where the service writes uploads; Stored and the last test read them back as
        /// files/&lt;uuid&gt;/&lt;name&gt; beneath it.
        /// </summary>
        private static readonly string ServerData = Environment.GetEnvironmentVariable("EVSAVIO_SERVER_DATA");
        /// <summary>
        /// Display name the service reports for the account every sign-in here reaches.
        /// </summary>
        private static readonly string User = "evsavio-user";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the cube sample
        /// opened and the add-on loaded.
        /// </summary>
        public ServiceTests() { Fixtures.Open(new[] { "cube" }); }

        /// <summary>
        /// Must equal the redirect_uri that Authorize sends, because Authorize asserts that the
        /// redirect starts with it.
        /// </summary>
        private static string CallbackUrl => "http://localhost:" + Config.CallbackPort() + "/callback";

        /// <summary>
        /// S256 challenge: SHA-256 of the ASCII verifier, base64url-encoded without padding; the
        /// 32-byte hash gives 44 base64 characters, of which the trailing '=' is trimmed to leave
        /// 43.
        /// </summary>
        private static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>What the browser does at the authorize page: the code from the redirect.</summary>
        private static string Authorize(string verifier)
        {
            // Redirects stay off so the 302 itself is returned and its Location can be read
            // instead of being followed to the callback URL.
            using (var c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var resp = c.GetAsync("https://" + Config.BaseDomain() + "/panel/oauth2/authorize?client_id=" + Config.ClientId()
                    + "&redirect_uri=" + Uri.EscapeDataString(CallbackUrl) + "&scope=user.read&response_type=code&state=s1"
                    + "&code_challenge=" + Challenge(verifier) + "&code_challenge_method=S256").Result;
                Assert.Equal(HttpStatusCode.Found, resp.StatusCode);
                string location = resp.Headers.Location.ToString();
                Assert.StartsWith(CallbackUrl + "?code=", location);
                Assert.EndsWith("&state=s1", location);
                // Takes the text after "code=" up to the next '&'; for
                // "...callback?code=xyz&state=s1" it returns "xyz".
                return location.Substring(location.IndexOf("code=") + 5).Split('&')[0];
            }
        }

        private static Tokens SignIn()
        {
            // Two 32-hex-digit GUIDs make a fresh 64-character verifier for each sign-in.
            string verifier = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            var result = OAuth.ExchangeCodeForTokens(Authorize(verifier), verifier);
            Assert.True(result.Success, result.Error);
            return result.ToTokens();
        }

        /// <summary>
        /// Retries while the connection fails, up to 50 times 100 ms apart, because the listener
        /// started by StartFlow may not be bound yet; the 51st failure propagates.
        /// </summary>
        private static HttpResponseMessage CallLoopback(string target)
        {
            using (var c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                for (int i = 0; ; i++)
                    try { return c.GetAsync("http://localhost:" + Config.CallbackPort() + target).Result; }
                    catch (AggregateException) when (i < 50) { Thread.Sleep(100); }
        }

        [Fact]
        public void TokenExchangeNeedsTheRightPkceVerifier()
        {
            // A correct exchange is checked first, so the failure below comes only from redeeming
            // a code with a verifier other than the one whose challenge was sent.
            Assert.True(SignIn().IsValid);
            string code = Authorize("the-verifier-whose-challenge-was-sent-0123456789");
            var wrong = OAuth.ExchangeCodeForTokens(code, "another-verifier-0123456789-0123456789-012");
            Assert.False(wrong.Success);
            Assert.StartsWith("HTTP 400", wrong.Error);
        }

        [Fact]
        public void RefreshGrantIssuesWorkingTokensOnce()
        {
            var tokens = SignIn();
            // The first refresh must succeed; the second use of the same refresh token at 147 must
            // fail.
            var refreshed = OAuth.RefreshAccessToken(tokens.RefreshToken);
            Assert.True(refreshed.Success, refreshed.Error);
            Assert.Equal(User, ApiClient.UserDisplayName(ApiClient.GetUser(refreshed.AccessToken)));
            Assert.False(OAuth.RefreshAccessToken(tokens.RefreshToken).Success);
        }

        [Fact]
        public void GetUserNamesTheAccountAndAnUnknownTokenIs401()
        {
            Assert.Equal(User, ApiClient.UserDisplayName(ApiClient.GetUser(SignIn().AccessToken)));
            // An unknown token surfaces as ApiException whose message begins with the status and
            // the path.
            var ex = Assert.Throws<ApiException>(() => ApiClient.GetUser("not-a-token"));
            Assert.StartsWith("HTTP 401 on /account/GetUser", ex.Message);
        }

        [Fact]
        public void LoopbackCallbackWithAnotherStateFails()
        {
            AuthResult result = null;
            var done = new ManualResetEvent(false);
            // The callback may run on another thread, so the event lets the test wait for the
            // result.
            OAuth.StartFlow(r => { result = r; done.Set(); });
            var resp = CallLoopback("/callback?code=abc&state=forged");
            // The browser is still redirected to the login-success page even when the state does
            // not match.
            Assert.Equal("https://" + Config.BaseDomain() + "/login-success", resp.Headers.Location.ToString());
            Assert.True(done.WaitOne(10000));
            Assert.StartsWith("State mismatch (got 'forged'", result.Error);
        }

        [Fact]
        public void CancelFlowEndsWithoutCallingBackAndFreesThePort()
        {
            bool called = false;
            OAuth.StartFlow(r => called = true);
            // A 404 for an unrelated path shows the listener is up while the flow is still
            // pending.
            Assert.Equal(HttpStatusCode.NotFound, CallLoopback("/favicon.ico").StatusCode);
            OAuth.CancelFlow();
            for (int i = 0; ; i++)
            {
                // Binding the callback port only works once CancelFlow has released it;
                // SocketException is retried up to 50 times, 100 ms apart.
                try { var l = new TcpListener(IPAddress.Loopback, Config.CallbackPort()); l.Start(); l.Stop(); break; }
                catch (SocketException) when (i < 50) { Thread.Sleep(100); }
            }
            // Cancelling must not invoke the callback.
            Assert.False(called);
        }

        [Fact]
        public void TokenStoreSavesLoadsAndClears()
        {
            TokenStore.Save(new Tokens { AccessToken = "a1", RefreshToken = "r1" });
            var loaded = TokenStore.Load();
            Assert.Equal(new[] { "a1", "r1" }, new[] { loaded.AccessToken, loaded.RefreshToken });
            TokenStore.Clear();
            Assert.Null(TokenStore.Load());
        }

        /// <summary>
        /// Checks the response's status flag, then returns the bytes the service stored under the
        /// response's uuid.
        /// </summary>
        private static byte[] Stored(System.Collections.Generic.Dictionary<string, object> resp, string name)
        {
            Assert.True(Json.GetBool(resp, "status"));
            return File.ReadAllBytes(Path.Combine(ServerData, "files", Json.GetString(resp, "uuid"), name));
        }

        [Fact]
        public void UploadStoresTheFileWholeOrInChunks()
        {
            string token = SignIn().AccessToken;
            var small = new byte[1000];
            new Random(1).NextBytes(small);
            Assert.Equal(small, Stored(ApiClient.UploadFile(small, "small.stl", token), "small.stl"));

            // One byte over ChunkThreshold forces the chunked path; fixed seeds keep the data the
            // same on every run.
            var large = new byte[ApiClient.ChunkThreshold + 1];
            new Random(2).NextBytes(large);
            int reports = 0;
            var resp = ApiClient.UploadFile(large, "large.stl", token, (sent, total) => reports++);
            Assert.Equal(3, reports); // two chunks and the completion
            Assert.True(large.SequenceEqual(Stored(resp, "large.stl")));
        }

        [Fact]
        public void UploadWithoutAValidTokenIsRefused()
        {
            // "expired" is not a token the service issued, so the upload is refused before
            // anything is stored.
            var ex = Assert.Throws<ApiException>(() => ApiClient.UploadFile(new byte[10], "x.stl", "expired"));
            Assert.StartsWith("HTTP 401 on /files/TempUpload", ex.Message);
        }

        /// <summary>
        /// The token file is checked directly to confirm that clearing the store deletes it.
        /// </summary>
        private static readonly string EvsaVioDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".evsavio");
        private static readonly string TokenFile = Path.Combine(EvsaVioDir, "oauth_alibre.json");

        /// <summary>
        /// Shows the Send dialog on a part, as the host does, with these tokens saved. The window is
        /// made a second after the dialog, when the service may already have answered.
        /// </summary>
        private static SendDialog ShowWith(Tokens saved)
        {
            TokenStore.Save(saved);
            var part = Fixtures.Open(new[] { "cube" });
            var dlg = Ui.Run(() => new SendDialog(part));
            Thread.Sleep(1000);
            // Show must run on the UI thread that owns the dialog.
            return Ui.Run(() => { dlg.Show(); return dlg; });
        }

        private static string Account(SendDialog d) => Fixtures.Field<Label>(d, "_lblAccount").Text;

        [Fact]
        public void ASavedSignInIsRefreshedWhenTheServiceRefusesItsAccessTokenAndDroppedWhenItRefusesBoth()
        {
            var old = SignIn();
            // The refused access token makes the dialog fall back to the saved refresh token; on
            // success a new pair is saved, so the refresh token changes at 250.
            var dlg = ShowWith(new Tokens { AccessToken = "refused", RefreshToken = old.RefreshToken });
            Ui.WaitFor(() => Account(dlg), t => t == "Signed in as " + User);
            Ui.Run(() => { dlg.Dispose(); return 0; });
            var saved = TokenStore.Load();
            Assert.NotEqual(old.RefreshToken, saved.RefreshToken);
            Assert.Equal(User, ApiClient.UserDisplayName(ApiClient.GetUser(saved.AccessToken)));

            // With both tokens refused the dialog drops the saved sign-in, so the token file
            // disappears and the label reverts.
            dlg = ShowWith(new Tokens { AccessToken = "refused", RefreshToken = "refused" });
            Ui.WaitFor(() => File.Exists(TokenFile), exists => !exists);
            Assert.Equal("Not signed in", Ui.Run(() => Account(dlg)));
            Ui.Run(() => { dlg.Dispose(); return 0; });
        }

        [Fact]
        public void LogOutSignsOutAndRemovesTheTokenFile()
        {
            var dlg = ShowWith(SignIn());
            Ui.WaitFor(() => Account(dlg), t => t == "Signed in as " + User);
            // Clicking, reading the label and disposing all happen in one UI call, so the label is
            // read right after the click handler finishes.
            string account = Ui.Run(() => { Fixtures.Field<Button>(dlg, "_btnLogout").PerformClick(); var a = Account(dlg); dlg.Dispose(); return a; });
            Assert.Equal("Not signed in", account);
            Assert.False(File.Exists(TokenFile));
        }

        [Fact]
        public void SettingsComeFromTheEnvFileAndTheEnvironmentOverridesIt()
        {
            string env = Path.Combine(EvsaVioDir, ".env");
            Directory.CreateDirectory(EvsaVioDir);
            // The file sets debug with a quoted "yes" and its own base domain; the domain
            // assertion expects the environment variable to win over the file.
            File.WriteAllText(env, "# EvsaVio\nSP_DEBUG=\"yes\"\nSP_BASE_DOMAIN=from-the-file.example\n");
            try
            {
                // Reload makes Config read the new file; the finally block deletes it and reloads
                // so later tests see the usual settings.
                Config.Reload();
                Assert.True(Config.DebugEnabled());
                Assert.Equal(Environment.GetEnvironmentVariable("SP_BASE_DOMAIN"), Config.BaseDomain());
            }
            finally { File.Delete(env); Config.Reload(); }
        }

        [Fact]
        public void DialogSendsWhenSignedInAndANewDialogRestoresThePreferences()
        {
            var dlg = ShowWith(SignIn());
            Ui.WaitFor(() => Account(dlg), t => t == "Signed in as " + User);
            Ui.Run(() =>
            {
                // The format and quality are chosen before Send so that they become the saved
                // preferences.
                Fixtures.Field<ComboBox>(dlg, "_cmbFormat").SelectedItem = "3MF";
                Fixtures.Field<ComboBox>(dlg, "_cmbQuality").SelectedItem = "Coarse";
                Fixtures.Field<Button>(dlg, "_btnSend").PerformClick();
                return 0;
            });
            // Waits until the status starts with "Upload " but not "Uploading", which is a
            // finished state.
            string status = Ui.WaitFor(() => Fixtures.Field<Label>(dlg, "_lblStatus").Text, t => t.StartsWith("Upload ") && !t.StartsWith("Uploading"));
            Assert.Equal("Upload complete — opening EvsaVio.", status);
            Ui.Run(() => { dlg.Dispose(); return 0; });
            // The chosen 3MF format shows in the stored file's name under the service's data
            // folder.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(ServerData, "files"), "cube.3mf", SearchOption.AllDirectories));

            // The tokens are cleared, so the restored choices come from the saved preferences and
            // not from a sign-in.
            TokenStore.Clear();
            var restored = Ui.Run(() =>
            {
                // This dialog is only constructed, read and disposed on the UI thread; it is never
                // shown.
                using (var d = new SendDialog(Fixtures.Open(new[] { "cube" })))
                    return Fixtures.Field<ComboBox>(d, "_cmbFormat").SelectedItem + " " + Fixtures.Field<ComboBox>(d, "_cmbQuality").SelectedItem;
            });
            Assert.Equal("3MF Coarse", restored);
        }
    }
}
