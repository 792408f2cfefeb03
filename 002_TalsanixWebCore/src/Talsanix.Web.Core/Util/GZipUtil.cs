/*
 * Converts between raw bytes and gzip data in memory, with string helpers that use UTF-8. GZip
 * returns Base64 text while UnZip expects raw gzip bytes, so a round trip needs
 * Convert.FromBase64String in between.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Talsanix.Web.Core.Util
{
    public static class GZipUtil
    {
        /// <summary>
        /// 解压。
        /// </summary>
        public static byte[] Decompress(byte[] zippedData)
        {
            // Reads the gzip data in 1024-byte blocks; an exception while reading ends the loop,
            // and the bytes gathered so far are returned.
            MemoryStream ms = new MemoryStream(zippedData);
            GZipStream compressedzipStream = new GZipStream(ms, CompressionMode.Decompress);
            MemoryStream outBuffer = new MemoryStream();
            byte[] block = new byte[1024];
            try
            {
                while (true)
                {
                    int bytesRead = compressedzipStream.Read(block, 0, block.Length);
                    if (bytesRead > 0)
                        outBuffer.Write(block, 0, bytesRead);
                    else
                        break;
                }
            }
            catch (System.Exception)
            {
            }
            compressedzipStream.Close();
            return outBuffer.ToArray();
        }

        /// <summary>
        /// 字符串解压。
        /// </summary>
        public static string UnZip(byte[] zippedData)
        {
            return Encoding.UTF8.GetString(Decompress(zippedData));
        }

        public static string GZip(string rawString)
        {
            // Null or empty input gives "" rather than the Base64 of an empty gzip stream.
            if (string.IsNullOrEmpty(rawString) || rawString.Length == 0)
            {
                return "";
            }


            byte[] rawData = System.Text.Encoding.UTF8.GetBytes(rawString.ToString());
            byte[] zippedData = Compress(rawData);

            return System.Convert.ToBase64String(zippedData); ;
        }

        public static byte[] Compress(byte[] rawData)
        {
            MemoryStream ms = new MemoryStream();
            GZipStream compressedzipStream = new GZipStream(ms, CompressionMode.Compress, true);
            compressedzipStream.Write(rawData, 0, rawData.Length);
            // Closing the gzip stream writes its trailer, so it must happen before ms.ToArray;
            // leaveOpen keeps ms usable afterwards.
            compressedzipStream.Close();
            return ms.ToArray();
        }
    }
}
