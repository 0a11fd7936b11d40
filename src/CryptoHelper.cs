using System.IO;
using System.IO.Compression;

namespace Nioh3CZ
{
    /// <summary>
    /// Unpacks the embedded resources: decryption as Program does it, then un-gzipping.
    /// </summary>
    static class CryptoHelper
    {
        public static byte[] Decrypt(byte[] data)
        {
            return Program.Decrypt(data);
        }

        public static byte[] DecompressGZip(byte[] data)
        {
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
