/*
 * Runs the Authorization Code flow with PKCE for the active profile and makes the token requests.
 * StartFlow creates the verifier, challenge and state. A background thread then takes the
 * single-flow slot, listens on the loopback callback port, opens the browser at the authorize URL
 * and polls for the redirect. The returned code and state are checked and the code is traded at
 * the token endpoint, with the outcome passed to the callback except after cancellation.
 * _flowInProgress and _cancelRequested are the shared state: a new flow cancels a running one and
 * waits for it to release the port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace EvsaVio.Integrations.Core
{
    /// <summary>Result of a code exchange / refresh_token grant.</summary>
    public class AuthResult
    {
        /// <summary>
        /// On failure only Error is set; on success AccessToken is non-empty, but RefreshToken may
        /// be null when the server omits it.
        /// </summary>
        public bool Success;
        public string AccessToken;
        public string RefreshToken;
        public string Error;

        public static AuthResult Fail(string error) { return new AuthResult { Success = false, Error = error }; }

        /// <summary>
        /// Copies both tokens as they are, without checking Success.
        /// </summary>
        public Tokens ToTokens()
        {
            return new Tokens { AccessToken = AccessToken, RefreshToken = RefreshToken };
        }
    }

    /// <summary>
    /// OAuth for EvsaVio: Authorization Code + PKCE, redirect_uri = http://localhost:{port}/callback.
    /// The add-in opens the user's browser to the authorize endpoint; the browser is redirected
    /// to the loopback callback carrying the code + echoed state; ExchangeCodeForTokens() trades
    /// it (+ the PKCE verifier) for tokens. The application identifies its own User-Agent on all requests.
    /// </summary>
    public static class OAuth
    {
        /// <summary>
        /// Upper bound on waiting for the browser redirect, five minutes, after which the flow
        /// fails with a timeout.
        /// </summary>
        private const int LoginTimeoutSeconds = 300;

        // One login at a time (shared listener/port).
        private static bool _flowInProgress;
        /// <summary>
        /// Volatile because RunFlow's poll loop reads it without taking FlowGate, while CancelFlow
        /// sets it from another thread.
        /// </summary>
        private static volatile bool _cancelRequested;
        private static readonly object FlowGate = new object();

        /// <summary>
        /// Both read the active profile, so they throw before EvsaVioClient.Init.
        /// </summary>
        public static string UserAgent { get { return EvsaVioClient.Profile.UserAgent; } }
        public static string ClientScopes { get { return EvsaVioClient.Profile.ClientScopes; } }

        // ---- endpoints ----

        private static string CallbackUrl() { return "http://localhost:" + Config.CallbackPort() + "/callback"; }
        /// <summary>
        /// The domain is read from Config on each call, so all endpoints follow a Reload.
        /// </summary>
        private static string OAuthServerUrl() { return "https://" + Config.BaseDomain() + "/panel/oauth2"; }
        private static string TokenUrl() { return "https://" + Config.BaseDomain() + "/api/oauth2/Token"; }
        private static string AuthSuccessRedirect() { return "https://" + Config.BaseDomain() + "/login-success"; }

        // ---- PKCE ----

        private static string Base64Url(byte[] data)
        {
            string s = Convert.ToBase64String(data);
            // Standard Base64 made URL-safe by dropping padding and replacing + and / with - and
            // _, so 32 bytes become 43 characters.
            return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string GenerateCodeVerifier()
        {
            byte[] bytes = new byte[32];
            // Cryptographic randomness, since both the verifier and the state come from here.
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return Base64Url(bytes);
        }

        private static string GenerateCodeChallenge(string verifier)
        {
            using (var sha = SHA256.Create())
            {
                // S256: the challenge is the SHA-256 of the verifier's ASCII bytes,
                // base64url-encoded to 43 characters.
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            }
        }

        // ---- authorize URL ----

        private static string BuildAuthorizationUrl(string state, string codeChallenge)
        {
            var qs = new Dictionary<string, string> {
                { "client_id", Config.ClientId() },
                { "redirect_uri", CallbackUrl() },
                { "scope", ClientScopes },
                { "response_type", "code" },
                { "state", state },
                { "code_challenge", codeChallenge },
                { "code_challenge_method", "S256" },
            };
            // Every key and value is percent-escaped by UrlEncode.
            return OAuthServerUrl() + "/authorize?" + UrlEncode(qs);
        }

        private static string UrlEncode(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            var sb = new StringBuilder();
            foreach (var kv in pairs)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key));
                sb.Append('=');
                // A null value is sent as an empty parameter rather than skipped.
                sb.Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            return sb.ToString();
        }

        // ---- token exchange ----

        public static AuthResult ExchangeCodeForTokens(string code, string codeVerifier)
        {
            // Goes through PostToken, so failures arrive as AuthResult.Fail rather than as
            // exceptions.
            return PostToken(new Dictionary<string, string> {
                { "grant_type", "authorization_code" },
                { "client_id", Config.ClientId() },
                { "code", code },
                { "redirect_uri", CallbackUrl() }, // must byte-for-byte match what was sent to /authorize
                { "code_verifier", codeVerifier },        // PKCE — verifies against the stored challenge
            });
        }

        public static AuthResult RefreshAccessToken(string refreshToken)
        {
            // Sends only the client id and the refresh token; if the reply has no new refresh
            // token, RefreshToken in the result is null.
            return PostToken(new Dictionary<string, string> {
                { "grant_type", "refresh_token" },
                { "client_id", Config.ClientId() },
                { "refresh_token", refreshToken },
            });
        }

        private static AuthResult PostToken(Dictionary<string, string> form)
        {
            // Every failure is caught and returned as AuthResult.Fail with the exception message,
            // including network errors, timeouts and the User-Agent lookup before Init.
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, TokenUrl()))
                {
                    // FormUrlEncodedContent sends the pairs as application/x-www-form-urlencoded.
                    req.Content = new FormUrlEncodedContent(form);
                    req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                    var resp = Http.Client.SendAsync(req).GetAwaiter().GetResult();
                    string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // The error keeps the status code and at most 200 characters of the body.
                    if (!resp.IsSuccessStatusCode)
                        return AuthResult.Fail("HTTP " + (int)resp.StatusCode + ": " + Truncate(text, 200));
                    var obj = Json.Parse(text);
                    string access = Json.GetString(obj, "access_token");
                    string refresh = Json.GetString(obj, "refresh_token");
                    // A 2xx reply without access_token still counts as a failure.
                    if (string.IsNullOrEmpty(access))
                        return AuthResult.Fail("Token response missing access_token: " + Truncate(text, 200));
                    return new AuthResult { Success = true, AccessToken = access, RefreshToken = refresh };
                }
            }
            catch (Exception ex)
            {
                return AuthResult.Fail(ex.Message);
            }
        }

        private static string Truncate(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= n ? s : s.Substring(0, n);
        }

        // ---- browser loopback flow ----

        /// <summary>
        /// Asks any running login to cancel. Takes effect within ~100 ms, so the
        /// loopback listener is released promptly.
        /// </summary>
        public static void CancelFlow()
        {
            _cancelRequested = true;
        }

        public static void StartFlow(Action<AuthResult> callback)
        {
            // All three values are created on the calling thread before the worker starts. The
            // port is captured now, so a later config change does not move a running listener.
            string verifier = GenerateCodeVerifier();
            string challenge = GenerateCodeChallenge(verifier);
            string state = GenerateCodeVerifier(); // CSRF nonce — the auth server echoes it back on the callback
            int port = Config.CallbackPort();

            var t = new Thread(() =>
            {
                // If the slot cannot be taken in time, the callback still gets a failure, so the
                // caller is not left waiting.
                if (!AcquireFlow())
                {
                    callback(AuthResult.Fail("A previous sign-in is still closing — please try again in a moment."));
                    return;
                }
                try
                {
                    RunFlow(port, state, challenge, verifier, callback);
                }
                finally
                {
                    // Released in finally so that an exception inside RunFlow cannot lock out
                    // later sign-ins.
                    lock (FlowGate) { _flowInProgress = false; }
                }
            });
            // Background, so a pending login does not keep the process alive on exit.
            t.IsBackground = true;
            t.Start();
        }

        private static bool AcquireFlow()
        {
            lock (FlowGate)
            {
                // A running flow is asked to stop so that its listener closes and the port is
                // freed.
                if (_flowInProgress) _cancelRequested = true;
            }
            // Polls every 50 ms for up to 8 seconds; RunFlow checks the cancel flag every 100 ms,
            // so a running flow normally exits well within this.
            var deadline = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < deadline)
            {
                lock (FlowGate)
                {
                    if (!_flowInProgress)
                    {
                        _flowInProgress = true;
                        // The flag is cleared only after the slot is won, so the cancel aimed at
                        // the old flow does not also stop this one.
                        _cancelRequested = false;
                        return true;
                    }
                }
                Thread.Sleep(50);
            }
            return false;
        }

        private static void RunFlow(int port, string state, string challenge, string verifier, Action<AuthResult> callback)
        {
            TcpListener listener;
            try
            {
                // Loopback only (127.0.0.1, not exposed on the LAN), via a plain TCP accept loop
                // so the port can be re-bound cleanly right after a previous login.
                listener = new TcpListener(IPAddress.Loopback, port);
                // Setting ReuseAddress is best effort; if it fails, Start is still attempted.
                try { listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); } catch { }
                listener.Start();
            }
            catch (Exception ex)
            {
                // Reached, for example, when another socket already holds the port.
                callback(AuthResult.Fail("Could not start callback server on port " + port + ": " + ex.Message));
                return;
            }

            try
            {
                OpenBrowser(BuildAuthorizationUrl(state, challenge));

                string code = null, returnedState = null;
                bool got = false;
                DateTime deadline = DateTime.UtcNow.AddSeconds(LoginTimeoutSeconds);

                // The loop ends on the first /callback request, on cancellation or at the
                // deadline. Polling Pending lets the flags be rechecked every 100 ms instead of
                // blocking inside Accept.
                while (!got && !_cancelRequested && DateTime.UtcNow < deadline)
                {
                    if (!listener.Pending()) { Thread.Sleep(100); continue; }
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        string target;
                        Dictionary<string, string> query;
                        SplitTarget(ReadRequestTarget(stream), out target, out query);

                        // Any other path gets a 404, and the loop keeps waiting for the callback.
                        if (target != "/callback") { WriteResponse(stream, "404 Not Found", null); continue; }
                        query.TryGetValue("code", out code);
                        query.TryGetValue("state", out returnedState);
                        got = true;
                        // The browser is sent to the login-success page whatever the query held;
                        // the query is validated only after the loop.
                        WriteResponse(stream, "302 Found", AuthSuccessRedirect());
                    }
                }

                // No callback is invoked on cancellation, so callers must not count on one
                // arriving after CancelFlow.
                if (_cancelRequested) return; // cancelled — abort silently

                if (!got) { callback(AuthResult.Fail("Sign-in timed out — the browser authorization was not completed.")); return; }

                // The state must equal the one generated in StartFlow; a missing state is null and
                // also fails.
                if (returnedState != state)
                {
                    string why = returnedState == null
                        ? "auth server did not echo the state parameter"
                        : "got '" + returnedState + "', expected '" + state + "'";
                    callback(AuthResult.Fail("State mismatch (" + why + ") - possible CSRF, or client_id not registered."));
                    return;
                }
                if (string.IsNullOrEmpty(code)) { callback(AuthResult.Fail("No authorization code received.")); return; }

                // Runs on the worker thread, so the callback is invoked there too, not on the
                // caller's thread.
                callback(ExchangeCodeForTokens(code, verifier));
            }
            catch (Exception ex)
            {
                // Exceptions raised while handling the browser round trip end in a failure
                // callback rather than escaping the thread.
                callback(AuthResult.Fail(ex.Message));
            }
            finally
            {
                // Stopped in every outcome so the port is free for the next flow.
                try { listener.Stop(); } catch { }
            }
        }

        private static void OpenBrowser(string url)
        {
            // A failed launch is ignored; the flow then simply waits until it times out or is
            // cancelled.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // ---- minimal HTTP/1.1 request parsing + response writing for the loopback callback ----

        /// <summary>Reads the request line's target (e.g. /callback?code=..&amp;state=..).</summary>
        private static string ReadRequestTarget(NetworkStream stream)
        {
            // A single read of up to 8 KB with a 5 s timeout is made, which covers the request
            // line that carries the query; the rest of the headers is ignored.
            stream.ReadTimeout = 5000;
            byte[] buf = new byte[8192];
            StringBuilder head = new StringBuilder();
            try
            {
                int n = stream.Read(buf, 0, buf.Length);
                if (n > 0) head.Append(Encoding.ASCII.GetString(buf, 0, n));
            }
            catch { }

            string text = head.ToString();
            int eol = text.IndexOf("\r\n", StringComparison.Ordinal);
            string requestLine = eol >= 0 ? text.Substring(0, eol) : text;
            string[] parts = requestLine.Split(' ');
            // For "GET /callback?code=abc&state=xyz HTTP/1.1" this returns
            // "/callback?code=abc&state=xyz"; an empty or unreadable request yields "/" and so a
            // 404.
            return parts.Length >= 2 ? parts[1] : "/";
        }

        private static void SplitTarget(string target, out string path, out Dictionary<string, string> query)
        {
            query = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(target)) { path = "/"; return; }
            int q = target.IndexOf('?');
            if (q < 0) { path = target; return; }
            path = target.Substring(0, q);
            string qs = target.Substring(q + 1);
            foreach (string pair in qs.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                // Keys and values are percent-decoded, e.g. code=a%2Fb gives "a/b", and '+' is not
                // turned into a space. A parameter without = maps to "", and a repeated key keeps
                // its last value.
                if (eq < 0) query[Uri.UnescapeDataString(pair)] = "";
                else query[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
        }

        /// <summary>
        /// Writes a minimal, empty-bodied response (optionally a redirect) on the raw loopback stream.
        /// </summary>
        private static void WriteResponse(NetworkStream stream, string status, string location)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append("\r\n");
            if (!string.IsNullOrEmpty(location))
                sb.Append("Location: ").Append(location).Append("\r\n");
            sb.Append("Content-Length: 0\r\n");
            // Connection: close with an empty body tells the browser nothing more comes on this
            // socket, which the using blocks then close.
            sb.Append("Connection: close\r\n\r\n");
            byte[] outBytes = Encoding.ASCII.GetBytes(sb.ToString());
            // Write errors are ignored, since the browser may already have disconnected.
            try { stream.Write(outBytes, 0, outBytes.Length); } catch { }
        }
    }
}
