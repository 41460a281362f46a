// Stand-in for UnityEngine.Networking.UnityWebRequest. Nothing leaves the machine: a request to
// one of the telemetry backend's hosts is answered in-process by the backend's stand-in
// (TelemetryBackend.TelemetryService); any other host is unreachable (responseCode 0). The send
// operation completes on a later frame, when the answer is handed to the request and completed
// is raised.
using System;
using System.Collections.Generic;
using System.Linq;
using TelemetryBackend;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        private readonly string _url;
        private readonly string _method;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UploadHandlerRaw uploadHandler { get; set; }
        public DownloadHandlerBuffer downloadHandler { get; set; }
        public int timeout { get; set; }

        /// <summary>The HTTP status of the answer; 0 until it arrives, and for an unreachable host.</summary>
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            _headers[name] = value;
        }

        public AsyncOperation SendWebRequest()
        {
            (long status, string body) answer = (0L, "");
            if (Uri.TryCreate(_url, UriKind.Absolute, out Uri uri) && TelemetryService.Serves(uri.Host))
                answer = TelemetryService.Handle(_method, uri, _headers, uploadHandler?.Data);
            var operation = new AsyncOperation(() =>
            {
                responseCode = answer.status;
                if (downloadHandler != null) downloadHandler.text = answer.body;
            });
            WebRequestPump.CompleteLater(operation);
            return operation;
        }

        public void Dispose()
        {
            uploadHandler = null;
            downloadHandler = null;
        }
    }

    /// <summary>Stand-in only: completes the sent operations, each on a frame after the one it was sent in.</summary>
    internal sealed class WebRequestPump : MonoBehaviour
    {
        private static readonly List<(AsyncOperation operation, int frame)> Pending = new List<(AsyncOperation, int)>();
        private static WebRequestPump _instance;

        internal static void CompleteLater(AsyncOperation operation)
        {
            Pending.Add((operation, Time.frameCount));
            if (_instance == null) _instance = new GameObject("UnityWebRequest").AddComponent<WebRequestPump>();
        }

        private void Update()
        {
            foreach (var sent in Pending.Where(p => p.frame < Time.frameCount).ToList())
            {
                Pending.Remove(sent);
                sent.operation.Complete();
            }
        }
    }
}
