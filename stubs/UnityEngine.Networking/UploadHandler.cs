// Stand-in for UnityEngine.Networking's upload handlers: the bytes sent as the request body.
using System;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        /// <summary>Content-Type sent when the request sets none; null means application/octet-stream.</summary>
        public string contentType { get; set; }

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
