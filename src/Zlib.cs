/*
 * Decompresses zlib data by skipping its two-byte header and inflating the rest with
 * DeflateStream.
 */
using System.IO;
using System.IO.Compression;

namespace WebGameShellNet
{
    public class Zlib
    {
        //解压zlib格式数据：跳过2字节头，解压deflate数据
        public static byte[] decompressZlibData(byte[] data)
        {
            // Input shorter than two bytes makes the count negative, and the MemoryStream
            // constructor throws.
            using (MemoryStream input = new MemoryStream(data, 2, data.Length - 2))
            using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
