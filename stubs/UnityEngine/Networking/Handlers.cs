// Stand-in for Unity's web request helpers: DownloadHandler(Buffer/File), UploadHandler(Raw), WWWForm and UnityWebRequestAsyncOperation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>Receives the response body. The request calls Begin/Receive/Complete/Abort from its worker thread under its lock.</summary>
    public class DownloadHandler : IDisposable
    {
        public virtual byte[] data => null;
        /// <summary>
        /// Always decodes as UTF-8, whereas Unity takes the charset from the response's
        /// Content-Type and only falls back to UTF-8.
        /// </summary>
        public virtual string text { get { var d = data; return d == null ? null : Encoding.UTF8.GetString(d); } }
        internal virtual void Begin() { }
        internal virtual void Receive(byte[] buffer, int count) { }
        internal virtual void Complete() { }
        internal virtual void Abort() { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream body = new MemoryStream();
        byte[] done;
        public override byte[] data { get { lock (body) return done ?? body.ToArray(); } }
        internal override void Receive(byte[] buffer, int count) { lock (body) body.Write(buffer, 0, count); }
        internal override void Complete() { lock (body) done = body.ToArray(); }
    }

    /// <summary>Streams the body to a file created when the response starts.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { this.path = path ?? throw new ArgumentNullException(nameof(path)); }
        public override byte[] data => throw new NotSupportedException("Raw data access is not supported for DownloadHandlerFile.");
        public override string text => throw new NotSupportedException("String access is not supported for DownloadHandlerFile.");
        internal override void Begin() { file ??= new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete); }
        internal override void Receive(byte[] buffer, int count) => file?.Write(buffer, 0, count);
        internal override void Complete() { file?.Dispose(); file = null; }
        internal override void Abort()
        {
            file?.Dispose(); file = null;
            if (removeFileOnAbort) try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        public override void Dispose() { file?.Dispose(); file = null; }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data ?? Array.Empty<byte>(); }
    }

    /// <summary>Text fields only, sent as application/x-www-form-urlencoded.</summary>
    public sealed class WWWForm
    {
        readonly StringBuilder body = new StringBuilder();
        public void AddField(string fieldName, string value)
        {
            if (body.Length > 0) body.Append('&');
            body.Append(Uri.EscapeDataString(fieldName ?? "")).Append('=').Append(Uri.EscapeDataString(value ?? ""));
        }
        public byte[] data => Encoding.UTF8.GetBytes(body.ToString());
        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" };
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public override bool isDone => webRequest.isDone;
    }
}
