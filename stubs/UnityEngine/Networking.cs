// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient; GARRELOR_GITHUB_API replaces https://api.github.com (see README.md, "Stand-ins").
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_data;
        public byte[] data => m_data;
        public string text => m_data == null ? null : Encoding.UTF8.GetString(m_data);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }
    public class UploadHandler : IDisposable
    {
        internal byte[] m_data;
        public byte[] data => m_data;
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { m_data = data; } }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal Task m_task;
        internal override void Poll() { if (m_task != null && m_task.IsCompleted) { webRequest.Finish(); Complete(); } }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbHEAD = "HEAD", kHttpVerbDELETE = "DELETE";
        static readonly HttpClient s_client = new HttpClient();

        readonly System.Collections.Generic.Dictionary<string, string> m_headers = new System.Collections.Generic.Dictionary<string, string>();
        UnityWebRequestAsyncOperation m_op;
        HttpResponseMessage m_response;
        byte[] m_body;
        Exception m_error;
        bool m_timedOut;

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(m_body?.Length ?? 0);
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
        public static string EscapeURL(string s) => Uri.EscapeDataString(s);
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s);

        public void SetRequestHeader(string name, string value) => m_headers[name] = value;
        public string GetRequestHeader(string name) => m_headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name)
        {
            if (m_response == null) return null;
            if (m_response.Headers.TryGetValues(name, out var v)) return string.Join(",", v);
            if (m_response.Content.Headers.TryGetValues(name, out var c)) return string.Join(",", c);
            return null;
        }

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
            if (m_op != null) return m_op;
            m_op = new UnityWebRequestAsyncOperation { webRequest = this };
            m_op.m_task = Task.Run(Send);
            return m_op;
        }
        async Task Send()
        {
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(method), RewriteUrl(url));
                if (uploadHandler?.data != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType)) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in m_headers)
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                m_response = await s_client.SendAsync(msg, cts.Token).ConfigureAwait(false);
                m_body = await m_response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException e) { m_error = e; m_timedOut = true; }
            catch (Exception e) { m_error = e; }
        }
        internal void Finish()
        {
            if (isDone) return;
            isDone = true;
            if (m_error != null)
            {
                result = Result.ConnectionError;
                error = m_timedOut ? "Request timeout" : (m_error.InnerException ?? m_error).Message;
                return;
            }
            responseCode = (long)m_response.StatusCode;
            if (downloadHandler != null) { downloadHandler.m_data = m_body; downloadHandler.isDone = true; }
            if (responseCode >= 400) { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + m_response.ReasonPhrase; }
            else result = Result.Success;
        }
        public void Abort() { }
        public void Dispose()
        {
            m_response?.Dispose();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
