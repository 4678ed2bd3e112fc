using System.IO;
using System.IO.Compression;

namespace Hoard.Pure
{
    /// <summary>
    /// Inflate a message the sender gzipped, refusing anything that inflates
    /// past the message limit (a compression-bomb guard against a client the
    /// server does not trust).
    /// </summary>
    public static class BoundedGzip
    {
        /// <returns>The inflated bytes, or throws if they would pass <paramref name="max"/>.</returns>
        public static byte[] Inflate(byte[] gz, int max)
        {
            // A null message is read as empty input.
            using (var input = new MemoryStream(gz ?? new byte[0], false))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                // The input is inflated in 64 KiB chunks, so at most one chunk is read past the
                // point where the limit check stops it.
                var chunk = new byte[64 * 1024];
                int n;
                while ((n = gzip.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // The check runs before the write, so output never exceeds max; a message that
                    // inflates to exactly max is accepted.
                    if (output.Length + n > max) throw new InvalidDataException("the message inflates past " + max + " bytes");
                    output.Write(chunk, 0, n);
                }
                return output.ToArray();
            }
        }
    }
}
