using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PrideVex
{
    /// <summary>
    /// An upload body read from a stream, reporting the bytes sent so far after each buffer.
    /// </summary>
    public class ProgressStreamContent : HttpContent
    {
        readonly Stream stream;
        readonly int bufferSize;

        public event BBUpdate.ProgressHandler ProgressChanged;

        public ProgressStreamContent(Stream stream, int bufferSize)
        {
            this.stream = stream;
            this.bufferSize = bufferSize;
        }

        protected override Task SerializeToStreamAsync(Stream target, TransportContext context)
        {
            return SerializeToStreamAsync(target, context, CancellationToken.None);
        }

        protected override async Task SerializeToStreamAsync(Stream target, TransportContext context, CancellationToken cancelToken)
        {
            byte[] buffer = new byte[bufferSize];
            long total = stream.Length, current = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancelToken)) > 0)
            {
                await target.WriteAsync(buffer, 0, read, cancelToken);
                current += read;
                ProgressChanged?.Invoke(current, total);
            }
        }

        /// <summary>
        /// The length is known, so uploads that need a Content-Length (pre-signed PUTs) work.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = stream.Length;
            return true;
        }
    }
}
