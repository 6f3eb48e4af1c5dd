// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP on the thread pool through one shared HttpClient; env ZALMEVEL_SERVER sends every http(s) request to that base, keeping path, query and the original Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        // No automatic redirects (redirectLimit decides) and no cookie jar: callers send and read cookies themselves.
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false })
        { Timeout = Timeout.InfiniteTimeSpan };

        readonly object gate = new object();
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        CancellationTokenSource abort;
        UnityWebRequestAsyncOperation operation;
        volatile bool done;
        long code, received, expected = -1;
        Result outcome = Result.InProgress;

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds for the whole request; 0 waits for ever.</summary>
        public int timeout { get; set; }
        /// <summary>Redirects followed at most; 0 returns the 3xx answer itself.</summary>
        public int redirectLimit { get; set; } = 32;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(formData.data));
            foreach (var header in formData.headers) request.SetRequestHeader(header.Key, header.Value);
            return request;
        }

        public bool isDone => done;
        public Result result { get { lock (gate) return outcome; } }
        public long responseCode => Interlocked.Read(ref code);
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        public float downloadProgress
        {
            get
            {
                if (done) return 1f;
                long total = Interlocked.Read(ref expected);
                return total > 0 ? Math.Min(1f, Interlocked.Read(ref received) / (float)total) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name.");
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered.");
            requestHeaders[name] = value;
        }
        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) { lock (gate) return responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; a request cannot be sent twice.");
            operation = new UnityWebRequestAsyncOperation(this);
            abort = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) || (target.Scheme != "http" && target.Scheme != "https"))
                Finish(Result.ConnectionError, 0);
            else
            {
                byte[] body = uploadHandler?.data;
                string contentType = GetRequestHeader("Content-Type") ?? (body != null ? "application/octet-stream" : null);
                var headers = requestHeaders.Where(h => !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).ToArray();
                Task.Run(() => Run(target, method ?? "GET", body, contentType, headers, abort.Token));
            }
            return operation;
        }

        /// <summary>Ends the request at once: isDone turns true with ConnectionError.</summary>
        public void Abort()
        {
            lock (gate)
            {
                if (done) return;
                if (operation == null) return;
                abort.Cancel();
                downloadHandler?.Abort();
                outcome = Result.ConnectionError; done = true;
            }
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        static HttpRequestMessage Build(Uri target, string method, byte[] body, string contentType, KeyValuePair<string, string>[] headers)
        {
            // Unlike Unity, a set ZALMEVEL_SERVER replaces scheme, host and port with its base.
            // For example, a request to host a on port 8443 for /x?q goes to the base plus /x?q,
            // with Host a:8443.
            var server = Environment.GetEnvironmentVariable("ZALMEVEL_SERVER");
            var message = new HttpRequestMessage(new HttpMethod(method), target);
            if (!string.IsNullOrEmpty(server))
            {
                message.RequestUri = new Uri(server.TrimEnd('/') + target.PathAndQuery);
                message.Headers.Host = target.IsDefaultPort ? target.Host : target.Host + ":" + target.Port;
            }
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                if (contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            foreach (var h in headers)
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            return message;
        }

        async Task Run(Uri target, string verb, byte[] body, string contentType, KeyValuePair<string, string>[] headers, CancellationToken token)
        {
            try
            {
                for (int redirects = 0; ; redirects++)
                {
                    using var message = Build(target, verb, body, contentType, headers);
                    using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                    int status = (int)response.StatusCode;
                    if (status >= 300 && status < 400 && response.Headers.Location != null && redirects < redirectLimit)
                    {
                        target = new Uri(target, response.Headers.Location);
                        if (status == 303 || ((status == 301 || status == 302) && verb == "POST")) { verb = "GET"; body = null; contentType = null; }
                        continue;
                    }
                    var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in response.Headers.Concat(response.Content.Headers)) names[h.Key] = string.Join(", ", h.Value);
                    lock (gate)
                    {
                        if (done) return;
                        responseHeaders = names;
                        Interlocked.Exchange(ref code, status);
                        Interlocked.Exchange(ref expected, response.Content.Headers.ContentLength ?? -1);
                        downloadHandler?.Begin();
                    }
                    using (var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    {
                        var buffer = new byte[81920];
                        int n;
                        while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                            lock (gate)
                            {
                                if (done) return;
                                downloadHandler?.Receive(buffer, n);
                                Interlocked.Add(ref received, n);
                            }
                    }
                    lock (gate)
                    {
                        if (done) return;
                        downloadHandler?.Complete();
                    }
                    if (status >= 400) Finish(Result.ProtocolError, status);
                    else Finish(Result.Success, status);
                    return;
                }
            }
            catch (OperationCanceledException) { Finish(Result.ConnectionError, 0); }
            catch (HttpRequestException) { Finish(Result.ConnectionError, 0); }
            catch (IOException e) when (e.InnerException is SocketException || e.InnerException is HttpRequestException) { Finish(Result.ConnectionError, 0); }
            catch (Exception) { Finish(Result.DataProcessingError, -1); }
        }

        /// <summary>A status of 0 or less keeps the response code already received (0 when none came).</summary>
        void Finish(Result result, long status)
        {
            lock (gate)
            {
                if (done) return;
                if (status > 0) Interlocked.Exchange(ref code, status);
                outcome = result; done = true;
            }
        }
    }
}
