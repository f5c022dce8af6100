/*
 * Expands a whole gzip byte array in memory by reading it through a GZipStream into a growing
 * MemoryStream.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Renmelor.Agent.Utils
{
    public static class GzipUtils
    {
        /// <summary>
        /// Decompresses gzip data. Data that is not gzip throws InvalidDataException.
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            using (MemoryStream input = new MemoryStream(data))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                // CopyTo reads to the end of the gzip stream, so the whole decompressed result is
                // held in memory at once.
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
