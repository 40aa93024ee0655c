/*
 * Fakes the web request of an upload page for tests: a POST whose body is built in full up front
 * as multipart/form-data carrying one file part. Post makes that request HttpContext.Current and
 * returns a handle whose Dispose restores the previous context, so callers wrap it in a using
 * block.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace Calmebex.Tests
{
    /// <summary>
    /// The web request of SharePoint's upload page: a multipart POST carrying one file, made the
    /// current HttpContext while the list receives the document.
    /// </summary>
    public sealed class Upload : SimpleWorkerRequest
    {
        /// <summary>
        /// Must match between the body delimiters and the Content-Type header.
        /// </summary>
        private const string Boundary = "----calmebex-upload";
        private readonly byte[] body;

        private Upload(string fileName, string content) : base("/", Path.GetTempPath(), "upload.aspx", "", new StringWriter())
        {
            // Opening delimiter, part headers, a blank line, the content, then the closing
            // delimiter ending in "--".
            body = Encoding.UTF8.GetBytes("--" + Boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n" + content + "\r\n--" + Boundary + "--\r\n");
        }

        public static IDisposable Post(string fileName, string content)
        {
            // The earlier context is kept, so disposing the returned handle puts it back.
            HttpContext previous = HttpContext.Current;
            HttpContext.Current = new HttpContext(new Upload(fileName, content));
            return new Restore(previous);
        }

        public override string GetHttpVerbName() { return "POST"; }
        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentType) return "multipart/form-data; boundary=" + Boundary;
            // The length is the byte count of the UTF-8 body, not the character count.
            if (index == HeaderContentLength) return body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        /// <summary>
        /// The whole body is already preloaded, so nothing remains to read.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        private sealed class Restore : IDisposable
        {
            private readonly HttpContext previous;
            public Restore(HttpContext previous) { this.previous = previous; }
            public void Dispose() { HttpContext.Current = previous; }
        }
    }
}
