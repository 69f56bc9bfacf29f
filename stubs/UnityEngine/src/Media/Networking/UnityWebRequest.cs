// Stand-in for UnityEngine.Networking's web requests: done for real with HttpClient, but only towards the address in
// StandIn.Driver.WebBase (env STANDIN_WEB_BASE), which takes the place of the URL's scheme and host; with none set, no
// request leaves the machine and the result is a connection error. file:// URLs are read from disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text { get { return data == null ? null : System.Text.Encoding.UTF8.GetString(data); } }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal readonly AudioType Type;
        internal AudioClip Clip;
        internal DownloadHandlerAudioClip(AudioType type) { Type = type; }
        public AudioClip audioClip { get { return Clip; } }
        public static AudioClip GetContent(UnityWebRequest www) { return (www?.downloadHandler as DownloadHandlerAudioClip)?.Clip; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal static readonly List<UnityWebRequest> Running = new List<UnityWebRequest>();
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private Task<(Result result, long code, byte[] body, string error)> _task;
        private UnityWebRequestAsyncOperation _op;

        public UnityWebRequest(string url) { this.url = url; }

        public string url { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri); }

        public void SetRequestHeader(string name, string value) { _headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be changed");
            _op = new UnityWebRequestAsyncOperation { webRequest = this };
            _task = Fetch(url, timeout, new Dictionary<string, string>(_headers));
            Running.Add(this);
            return _op;
        }

        private static async Task<(Result, long, byte[], string)> Fetch(string url, int timeout, Dictionary<string, string> headers)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return (Result.ConnectionError, 0, null, "Cannot resolve destination host");
            if (uri.IsFile)
            {
                try { return (Result.Success, 0, await File.ReadAllBytesAsync(uri.LocalPath), null); }
                catch (Exception) { return (Result.ConnectionError, 0, null, "Cannot connect to destination host"); }
            }
            string root = StandIn.Driver.WebBase;
            if (string.IsNullOrEmpty(root)) return (Result.ConnectionError, 0, null, "Cannot connect to destination host");
            var target = new Uri(root.TrimEnd('/') + uri.PathAndQuery);
            using (var cancel = new CancellationTokenSource())
            {
                if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                try
                {
                    var message = new HttpRequestMessage(HttpMethod.Get, target);
                    foreach (var h in headers) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (HttpResponseMessage answer = await Http.SendAsync(message, cancel.Token))
                    {
                        byte[] body = await answer.Content.ReadAsByteArrayAsync(cancel.Token);
                        int code = (int)answer.StatusCode;
                        return code >= 400
                            ? (Result.ProtocolError, code, body, "HTTP/1.1 " + code + " " + answer.ReasonPhrase)
                            : (Result.Success, code, body, null);
                    }
                }
                catch (OperationCanceledException) { return (Result.ConnectionError, 0, null, "Request timeout"); }
                catch (Exception) { return (Result.ConnectionError, 0, null, "Cannot connect to destination host"); }
            }
        }

        // Called on the main thread at the start of a frame once the fetch has ended.
        internal void Complete()
        {
            var r = _task.Result;
            result = r.result; responseCode = r.code; error = r.error;
            if (downloadHandler != null) downloadHandler.data = r.body;
            if (result == Result.Success && downloadHandler is DownloadHandlerAudioClip audio)
            {
                audio.Clip = AudioDecoding.Decode(r.body, audio.Type, Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath), out string why);
                if (audio.Clip == null) { result = Result.DataProcessingError; error = why; }
            }
            isDone = true;
            _op.Finish();
        }

        internal static void FinishEnded()
        {
            foreach (UnityWebRequest r in Running.ToArray())
                if (r._task.IsCompleted) { Running.Remove(r); r.Complete(); }
        }

        // A request still on its way is aborted.
        public void Dispose()
        {
            if (isDone || _op == null || !Running.Remove(this)) return;
            result = Result.ConnectionError; error = "Request aborted"; isDone = true;
            _op.Finish();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(audioType) };
        }

        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) { return GetAudioClip(uri.AbsoluteUri, audioType); }
    }
}
