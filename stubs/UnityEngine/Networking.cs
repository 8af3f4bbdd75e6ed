// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient; GARRELOR_GITHUB_API replaces https://api.github.com (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_data;
        public string text => m_data == null ? null : Encoding.UTF8.GetString(m_data);
        /// <summary>
        /// Dispose does nothing here, while Unity's DownloadHandler.Dispose frees the native memory
        /// behind the handler.
        /// </summary>
        public void Dispose() { }
    }

    // isDone turns true on the main thread, when the frame loop (or a caller) looks at it after the request ended
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest m_request;
        internal Task m_task;
        internal override void Poll() { if (m_task != null && m_task.IsCompleted) { m_request.Finish(); Complete(); } }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        static readonly HttpClient s_client = new HttpClient();
        readonly Dictionary<string, string> m_headers = new Dictionary<string, string>();
        UnityWebRequestAsyncOperation m_op;
        HttpResponseMessage m_response;
        byte[] m_body;
        Exception m_error;
        bool m_timedOut, m_done;

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => m_done;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri, downloadHandler = new DownloadHandler() };
        public void SetRequestHeader(string name, string value) => m_headers[name] = value;

        internal static string RewriteUrl(string url)
        {
            string api = Environment.GetEnvironmentVariable("GARRELOR_GITHUB_API");
            const string gh = "https://api.github.com";
            if (!string.IsNullOrEmpty(api) && url != null && url.StartsWith(gh, StringComparison.OrdinalIgnoreCase))
                return api.TrimEnd('/') + url.Substring(gh.Length);
            return url;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call hands back the same operation here; Unity throws an
            // InvalidOperationException when a request that was already sent is sent again.
            if (m_op != null) return m_op;
            m_op = new UnityWebRequestAsyncOperation { m_request = this };
            m_op.m_task = Task.Run(Send);
            return m_op;
        }
        async Task Send()
        {
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(method), RewriteUrl(url));
                foreach (var h in m_headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                m_response = await s_client.SendAsync(msg, cts.Token).ConfigureAwait(false);
                m_body = await m_response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException e) { m_error = e; m_timedOut = true; }
            catch (Exception e) { m_error = e; }
        }
        internal void Finish()
        {
            if (m_done) return;
            m_done = true;
            if (m_error != null)
            {
                result = Result.ConnectionError;
                error = m_timedOut ? "Request timeout" : (m_error.InnerException ?? m_error).Message;
                return;
            }
            responseCode = (long)m_response.StatusCode;
            if (downloadHandler != null) downloadHandler.m_data = m_body;
            if (responseCode >= 400) { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + m_response.ReasonPhrase; }
            else result = Result.Success;
        }
        public void Dispose() { m_response?.Dispose(); downloadHandler?.Dispose(); }
    }
}
