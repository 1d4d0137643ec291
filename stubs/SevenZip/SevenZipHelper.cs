// Stand-in for the LZMA SDK's SevenZipHelper: the same two calls, handing the LZMA work on to SharpCompress.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;
namespace SevenZip.Compress
{
    public static class SevenZipHelper
    {
        /// <summary>
        /// 压缩数据: 5 bytes of coder properties, the uncompressed length as 8 bytes little-endian, then the LZMA stream
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            MemoryStream body = new MemoryStream();
            LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(), false, body);
            lzma.Write(data, 0, data.Length);
            lzma.Dispose();
            output.Write(lzma.Properties, 0, 5);
            output.Write(BitConverter.GetBytes((Int64)data.Length), 0, 8);
            body.WriteTo(output);
            return output.ToArray();
        }

        /// <summary>
        /// 解压缩数据 written by Compress
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            byte[] properties = new byte[5];
            Array.Copy(data, properties, 5);
            Int64 length = BitConverter.ToInt64(data, 5);
            MemoryStream input = new MemoryStream(data, 13, data.Length - 13);
            LzmaStream lzma = new LzmaStream(properties, input, data.Length - 13, length);
            byte[] output = new byte[length];
            lzma.ReadExactly(output, 0, output.Length);
            return output;
        }
    }
}
