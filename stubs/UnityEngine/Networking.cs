// Stand-in for Unity's networking (UnityWebRequest), which is not rebuilt here: the members the launcher's scripts
// call, making real HTTP requests with HttpClient in the background and completing them on the player loop.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string _url;
        private readonly string _method;
        private long _received;
        private long? _length;
        private UnityWebRequestAsyncOperation _operation;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public bool chunkedTransfer { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public bool isDone => _operation != null && _operation.isDone;
        public float downloadProgress => _length > 0 ? (float)_received / _length.Value : 0;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            _operation = new UnityWebRequestAsyncOperation();
            Task.Run(Fetch);
            return _operation;
        }

        public UnityWebRequestAsyncOperation Send() => SendWebRequest();

        private async Task Fetch()
        {
            try
            {
                using CancellationTokenSource cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                using HttpResponseMessage response = await _client.SendAsync(new HttpRequestMessage(new HttpMethod(_method), _url), HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                isHttpError = (int)response.StatusCode >= 400;
                if (isHttpError)
                    error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                _length = response.Content.Headers.ContentLength;
                using Stream body = await response.Content.ReadAsStreamAsync(cancel.Token);
                byte[] buffer = new byte[81920];
                int count;
                while ((count = await body.ReadAsync(buffer, cancel.Token)) > 0)
                {
                    downloadHandler?.Receive(buffer, count);
                    _received += count;
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
            finally
            {
                // The handler is disposed as soon as the body ends, whatever
                // disposeDownloadHandlerOnDispose says, so a file handler's file is closed before
                // completion is posted; Unity leaves this to the request's Dispose.
                downloadHandler?.Dispose();
                PlayerLoop.Post(_operation.Complete);
            }
        }

        /// <summary>
        /// Does nothing here; Unity releases the request there, and its handler too when
        /// disposeDownloadHandlerOnDispose is set.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public abstract class DownloadHandler : IDisposable
    {
        public virtual string text => null;

        internal abstract void Receive(byte[] buffer, int count);

        public virtual void Dispose()
        {
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream _data = new MemoryStream();

        public byte[] data => _data.ToArray();
        public override string text => Encoding.UTF8.GetString(data);

        internal override void Receive(byte[] buffer, int count) => _data.Write(buffer, 0, count);
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly FileStream _file;

        // Makes the folders on the path and opens the file: a file standing where a folder must be throws an IOException.
        public DownloadHandlerFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _file = new FileStream(path, FileMode.Create);
        }

        internal override void Receive(byte[] buffer, int count) => _file.Write(buffer, 0, count);

        public override void Dispose() => _file.Dispose();
    }
}
