// Stand-in for UnityEngine.Networking's download handlers: DownloadHandler keeps the body in memory,
// DownloadHandlerFile writes it to a real file. The request feeds them from its worker thread.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        MemoryStream mBuffer;
        byte[] mData;

        public bool isDone { get; private set; }
        public string error { get; internal set; }

        /// <summary>The received body; null for handlers that do not keep it in memory.</summary>
        public byte[] data => GetData();

        public string text
        {
            get
            {
                var bytes = GetData();
                // Always UTF-8, and null when there is no data; Unity takes the charset from
                // Content-Type and gives an empty string.
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }
        }

        protected virtual bool KeepsBody => true;

        protected virtual byte[] GetData()
        {
            lock (this)
            {
                if (mData != null) return mData;
                return mBuffer?.ToArray() ?? (KeepsBody ? Array.Empty<byte>() : null);
            }
        }

        internal virtual void Begin(long contentLength)
        {
            if (!KeepsBody) return;
            lock (this) mBuffer = contentLength > 0 && contentLength < int.MaxValue ? new MemoryStream((int)contentLength) : new MemoryStream();
        }

        internal virtual void Receive(byte[] buffer, int count)
        {
            if (!KeepsBody) return;
            lock (this) mBuffer.Write(buffer, 0, count);
        }

        internal virtual void Complete()
        {
            lock (this)
            {
                if (mBuffer != null) mData = mBuffer.ToArray();
                mBuffer = null;
            }
            isDone = true;
        }

        /// <summary>Called when the request failed or was aborted before the body was complete.</summary>
        internal virtual void Fail(bool aborted)
        {
            lock (this)
            {
                if (mBuffer != null) mData = mBuffer.ToArray();
                mBuffer = null;
            }
        }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string mPath;
        FileStream mStream;

        public DownloadHandlerFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path for DownloadHandlerFile cannot be empty.");
            mPath = Path.GetFullPath(path);
        }

        public bool removeFileOnAbort { get; set; }

        /// <summary>
        /// Here data and text give null; Unity's DownloadHandlerFile throws NotSupportedException
        /// for both.
        /// </summary>
        protected override bool KeepsBody => false;

        internal override void Begin(long contentLength)
        {
            var folder = Path.GetDirectoryName(mPath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            lock (this) mStream = new FileStream(mPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        internal override void Receive(byte[] buffer, int count)
        {
            lock (this) mStream.Write(buffer, 0, count);
        }

        internal override void Complete()
        {
            Close();
            base.Complete();
        }

        internal override void Fail(bool aborted)
        {
            Close();
            if (aborted && removeFileOnAbort && File.Exists(mPath)) File.Delete(mPath);
        }

        public override void Dispose() => Close();

        void Close()
        {
            lock (this)
            {
                mStream?.Dispose();
                mStream = null;
            }
        }
    }
}
