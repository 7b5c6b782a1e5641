// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest. There is no network here: every request
// ends at once with a connection error, which the game handles as it would offline.
using System;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public string text => "";
        public byte[] data => Array.Empty<byte>();

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");
        /// <summary>
        /// postData and contentType are ignored here, while Unity sends them as the body and the
        /// Content-Type header.
        /// </summary>
        public static UnityWebRequest Post(string uri, string postData, string contentType) => new UnityWebRequest(uri, "POST");

        /// <summary>
        /// Headers are dropped here, while Unity keeps them for the request.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError;
            error = "Cannot connect to destination host";
            responseCode = 0;
            isDone = true;
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.Complete();
            return op;
        }

        public void Abort()
        {
        }

        public void Dispose()
        {
        }
    }
}
