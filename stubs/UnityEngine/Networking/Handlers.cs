// Stand-in for UnityEngine.Networking's UploadHandlerRaw (the request body) and
// DownloadHandlerBuffer (the response body, read as text).
namespace UnityEngine.Networking
{
    public class UploadHandlerRaw
    {
        internal readonly byte[] Data;

        public UploadHandlerRaw(byte[] data)
        {
            Data = data;
        }
    }

    public class DownloadHandlerBuffer
    {
        public string text { get; internal set; }
    }
}
