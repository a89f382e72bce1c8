/*
 * Wraps the EvsaVio HTTP API for the add-in. Every call goes through NewRequest, which builds the
 * absolute URL from Config.BaseDomain and attaches the Bearer token and the profile's User-Agent.
 * It then goes through Send, which blocks on the shared Http.Client, turns any non-success status
 * into ApiException and parses the JSON reply into a dictionary. UploadFile chooses between one
 * multipart POST and a numbered series of chunk POSTs followed by a JSON finalising POST, and
 * reports progress through the optional callback. The domain and User-Agent are read per request,
 * so EvsaVioClient.Init must have run first, or OAuth.UserAgent throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace EvsaVio.Integrations.Core
{
    /// <summary>
    /// Thin EvsaVio API client (Bearer-auth). The application identifies itself
    /// with its own OAuth profile's User-Agent on all requests.
    /// </summary>
    public static class ApiClient
    {
        /// <summary>Files above this size are uploaded in chunks.</summary>
        public const long ChunkThreshold = 98995000L;

        // ---- request construction ----

        private static string BaseUrl()
        {
            // Read on every call, so a Config.Reload takes effect on the next request.
            return "https://" + Config.BaseDomain() + "/api";
        }

        private static HttpRequestMessage NewRequest(HttpMethod method, string endpoint,
            string accessToken, byte[] body, string contentType)
        {
            string url = BaseUrl() + "/" + endpoint.TrimStart('/');
            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // OAuth.UserAgent reads EvsaVioClient.Profile, so this throws
            // InvalidOperationException before Init.
            req.Headers.TryAddWithoutValidation("User-Agent", OAuth.UserAgent);

            // A null body, as for GET, leaves the request without content; an empty array still
            // sends an empty body.
            if (body != null)
            {
                var content = new ByteArrayContent(body);
                // Added without validation so the multipart boundary parameter passes through
                // exactly as BuildMultipart wrote it.
                if (!string.IsNullOrEmpty(contentType))
                    content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                req.Content = content;
            }
            return req;
        }

        private static Dictionary<string, object> Send(HttpMethod method, string endpoint,
            string accessToken, byte[] body, string contentType)
        {
            using (var req = NewRequest(method, endpoint, accessToken, body, contentType))
            {
                // Blocks the calling thread until the response arrives or the shared client's
                // ten-minute timeout fires; transport errors and timeouts propagate as their own
                // exceptions, not as ApiException.
                var resp = Http.Client.SendAsync(req).GetAwaiter().GetResult();
                string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // The error message keeps the status code, the endpoint and at most the first 300
                // characters of the body, e.g. "HTTP 401 on /account/GetUser: ...".
                if (!resp.IsSuccessStatusCode)
                {
                    int preview = Math.Min((text ?? "").Length, 300);
                    throw new ApiException(
                        "HTTP " + (int)resp.StatusCode + " on " + endpoint + ": " + (text ?? "").Substring(0, preview));
                }
                // An empty body, or a JSON value that is not an object, parses to an empty
                // dictionary rather than null.
                return Json.Parse(text);
            }
        }

        // ---- endpoints ----

        /// <summary>GET /account/GetUser — the authenticated account; throws ApiException on failure.</summary>
        public static Dictionary<string, object> GetUser(string accessToken)
        {
            return Send(HttpMethod.Get, "/account/GetUser", accessToken, null, null);
        }

        /// <summary>Best-effort display name from a GetUser response (username > name > email, then the nested user object).</summary>
        public static string UserDisplayName(Dictionary<string, object> user)
        {
            // Returns the first non-empty of username, name and email at the top level, e.g.
            // {"username":"","name":"ops"} yields "ops". A nested "user" object is searched the
            // same way only when all three are empty or missing, and "" comes back when nothing
            // matches.
            if (user == null) return "";
            foreach (string k in new[] { "username", "name", "email" })
            {
                // Json.GetString turns non-string values into text via ToString, so a numeric name
                // would come back as digits.
                string v = Json.GetString(user, k);
                if (!string.IsNullOrEmpty(v)) return v;
            }
            object nested;
            if (user.TryGetValue("user", out nested) && nested is Dictionary<string, object>)
            {
                var obj = (Dictionary<string, object>)nested;
                foreach (string k in new[] { "username", "name", "email" })
                {
                    string v = Json.GetString(obj, k);
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            return "";
        }

        /// <summary>Upload progress: bytes sent so far and the total size.</summary>
        public delegate void ProgressHandler(long sent, long total);

        /// <summary>Upload a file to the user's EvsaVio queue as a multipart POST
        /// (or chunked POSTs for big files). Returns the parsed JSON response.</summary>
        public static Dictionary<string, object> UploadFile(byte[] fileData, string fileName,
            string accessToken, ProgressHandler onProgress = null)
        {
            // fileData must be non-null; a file of exactly ChunkThreshold bytes still goes as a
            // single request.
            long total = fileData.Length;
            if (total <= ChunkThreshold)
                return UploadSingle(fileData, fileName, total, accessToken, onProgress);
            return UploadChunked(fileData, fileName, total, accessToken, onProgress);
        }

        /// <summary>Builds a multipart/form-data body.</summary>
        private static byte[] BuildMultipart(byte[] fileData, string fileName, out string contentType)
        {
            // The "N" format gives 32 hex digits with no dashes; a fresh random boundary per body
            // makes a clash with the file bytes improbable.
            string boundary = Guid.NewGuid().ToString("N");
            contentType = "multipart/form-data; boundary=" + boundary;

            // A quote or line break in fileName is percent-encoded, as browsers do, so it cannot
            // end the quoted name or the part header.
            string start = "--" + boundary + "\r\n"
                         + "Content-Disposition: form-data; name=\"file\"; filename=\""
                         + fileName.Replace("\"", "%22").Replace("\r", "%0D").Replace("\n", "%0A") + "\"\r\n"
                         + "Content-Type: application/octet-stream\r\n\r\n";
            string end = "\r\n--" + boundary + "--\r\n";

            // Header and trailer are UTF-8, so a non-ASCII file name travels as raw UTF-8 bytes
            // inside the quoted filename.
            byte[] s = Encoding.UTF8.GetBytes(start);
            byte[] e = Encoding.UTF8.GetBytes(end);
            // Body layout: opening boundary and part headers, then the untouched file bytes, then
            // the closing boundary; its length is the sum of the three.
            byte[] body = new byte[s.Length + fileData.Length + e.Length];
            Buffer.BlockCopy(s, 0, body, 0, s.Length);
            Buffer.BlockCopy(fileData, 0, body, s.Length, fileData.Length);
            Buffer.BlockCopy(e, 0, body, s.Length + fileData.Length, e.Length);
            return body;
        }

        private static Dictionary<string, object> UploadSingle(byte[] fileData, string fileName,
            long size, string accessToken, ProgressHandler onProgress)
        {
            string contentType;
            byte[] body = BuildMultipart(fileData, fileName, out contentType);
            // Only two progress reports are made here, 0 before and size after, because the POST
            // goes out as one block; if Send throws, the final report is skipped.
            if (onProgress != null) onProgress(0, size);

            var result = Send(HttpMethod.Post, "/files/TempUpload", accessToken, body, contentType);

            if (onProgress != null) onProgress(size, size);
            return result;
        }

        private static Dictionary<string, object> UploadChunked(byte[] fileData, string fileName,
            long size, string accessToken, ProgressHandler onProgress)
        {
            // Chunks are evened out rather than filled to the threshold. For 200,000,000 bytes,
            // chunks = ceil(2.02) = 3 and chunkSize = ceil(66,666,666.7) = 66,666,667, so the
            // parts are 66,666,667, 66,666,667 and 66,666,666 bytes.
            int chunks = (int)Math.Ceiling(size / (double)ChunkThreshold);
            int chunkSize = (int)Math.Ceiling(size / (double)chunks);
            long sent = 0;
            long? chunkId = null;

            for (int i = 0; i < chunks; i++)
            {
                long offset = (long)i * chunkSize;
                // Only the last chunk can be shorter, by whatever rounding chunkSize left over.
                int len = (int)Math.Min(chunkSize, size - offset);
                var chunk = new byte[len];
                Buffer.BlockCopy(fileData, (int)offset, chunk, 0, len);

                string contentType;
                // Each chunk is its own multipart body, with a new boundary and the original file
                // name.
                byte[] body = BuildMultipart(chunk, fileName, out contentType);

                // The first request announces the upload with the escaped name, chunk count and
                // total size. Later ones refer back to it with the id the server returned, so
                // chunks must be sent in order starting at i = 0.
                string query = "i=" + i;
                if (i == 0)
                    query += "&filename=" + Uri.EscapeDataString(fileName)
                           + "&chunks=" + chunks + "&totalsize=" + size + "&temp=1";
                else
                    query += "&id=" + chunkId + "&temp=1";

                var result = Send(HttpMethod.Post, "/files/ChunkReceive?" + query, accessToken, body, contentType);

                long? id = Json.GetLong(result, "id");
                // The id is overwritten only when a reply carries one, so a later reply without an
                // id keeps the earlier value.
                if (id != null) chunkId = id;
                sent += len;
                if (onProgress != null) onProgress(sent, size);
                // A reply whose status is missing, false or zero stops the loop and is returned as
                // is. No finalising request is sent, and progress stays at the bytes sent so far.
                if (!Json.GetBool(result, "status")) return result; // error — surface it
            }

            // POST /files/TempUpload with chunkId (no file field) completes the chunked upload.
            var tempPayload = new Dictionary<string, object>();
            // If no chunk reply ever carried an id, chunkId is null and is sent as JSON null.
            tempPayload["chunkId"] = chunkId;

            // Unlike the single upload, this TempUpload call sends a JSON body instead of a file
            // part.
            var tempResult = Send(HttpMethod.Post, "/files/TempUpload",
                accessToken, Encoding.UTF8.GetBytes(Json.Serialize(tempPayload)), "application/json");

            if (onProgress != null) onProgress(size, size);
            return tempResult;
        }

        /// <summary>
        /// Panel import URL: /panel?import=tmp:{uuid}&amp;filename=...
        /// </summary>
        public static string MakeImportUrl(string tmpUuid, string fileName)
        {
            // The file name goes through Uri.EscapeDataString, so characters such as space and &
            // become %20 and %26 and cannot split the query.
            return "https://" + Config.BaseDomain() + "/panel?import=tmp:" + tmpUuid
                 + "&filename=" + Uri.EscapeDataString(fileName);
        }

        /// <summary>Plain panel URL.</summary>
        public static string MakePanelUrl()
        {
            return "https://" + Config.BaseDomain() + "/panel";
        }
    }
}
