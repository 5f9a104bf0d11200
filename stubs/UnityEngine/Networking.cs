// Engine stand-in: UnityWebRequest, its handlers and WWW, doing real HTTP with System.Net.Http.
// A request runs on the thread pool and ends on the player loop's thread, where isDone turns true.

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string fileName { get; }
        byte[] sectionData { get; }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public string fileName { get; }
        public byte[] sectionData { get; }
        public MultipartFormFileSection(string fileName, byte[] data) { this.fileName = fileName; sectionData = data; }
    }

    public class DownloadHandler : IDisposable
    {
        protected Stream stream = new MemoryStream();
        private byte[] _data;

        internal void Receive(byte[] buffer, int count) => stream.Write(buffer, 0, count);

        internal void Complete()
        {
            _data = (stream as MemoryStream)?.ToArray();
            stream.Dispose();
        }

        public byte[] data => _data ?? new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public void Dispose() => stream.Dispose();
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerFile : DownloadHandler
    {
        // Throws an IOException where a part of the path is a file.
        public DownloadHandlerFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            stream = File.Create(path);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Has no DataProcessingError, unlike Unity's Result. Here a failure while writing received
        /// bytes into the download handler happens inside Run's try block and is reported as
        /// ConnectionError.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public const string kHttpVerbGET = "GET";
        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public readonly string url;
        public readonly string method;
        private HttpContent _content;
        public DownloadHandler downloadHandler;
        public int timeout;
        public bool chunkedTransfer;
        public bool disposeDownloadHandlerOnDispose = true;
        private UnityWebRequestAsyncOperation _operation;
        public bool isDone => _operation?.isDone == true;
        public Result result { get; private set; }
        public string error { get; private set; }
        public float downloadProgress { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string url, List<IMultipartFormSection> multipartFormSections)
        {
            var form = new MultipartFormDataContent();
            foreach (var section in multipartFormSections) form.Add(new ByteArrayContent(section.sectionData), "file", section.fileName);
            return new UnityWebRequest(url, "POST") { _content = form, downloadHandler = new DownloadHandlerBuffer() };
        }

        public UnityWebRequestAsyncOperation Send() => SendWebRequest();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            _operation = new UnityWebRequestAsyncOperation();
            Task.Run(Run).ContinueWith(_ => PlayerLoop.Post(_operation.Complete));
            return _operation;
        }

        private async Task Run()
        {
            using var cancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
            try
            {
                using var response = await _client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url) { Content = _content }, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                using var body = await response.Content.ReadAsStreamAsync(cancel.Token);
                long length = response.Content.Headers.ContentLength ?? 0, received = 0;
                var buffer = new byte[16384];
                for (int count; (count = await body.ReadAsync(buffer, cancel.Token)) > 0;)
                {
                    downloadHandler?.Receive(buffer, count);
                    received += count;
                    if (length > 0) downloadProgress = (float)received / length;
                }
                downloadProgress = 1;
                result = (int)response.StatusCode >= 400 ? Result.ProtocolError : Result.Success;
                if (result == Result.ProtocolError) error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = cancel.IsCancellationRequested ? "Request timeout" : "Cannot connect to destination host: " + e.Message;
            }
            downloadHandler?.Complete();
        }

        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }
    }
}

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly Networking.UnityWebRequest _request;

        public WWW(string url)
        {
            _request = Networking.UnityWebRequest.Get(url);
            _request.SendWebRequest();
        }

        public override bool keepWaiting => !_request.isDone;
        public string error => _request.error;

        // The size is read from the PNG header; nothing is decoded beyond that.
        public Texture2D texture
        {
            get
            {
                var png = _request.downloadHandler.data;
                // A body shorter than the header gives 0 for that size. A failed download
                // therefore yields a 0 by 0 texture rather than an error.
                int BigEndian(int at) => png.Length < at + 4 ? 0 : png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
                return new Texture2D(BigEndian(16), BigEndian(20));
            }
        }

        public void Dispose() => _request.Dispose();
    }
}
