/*
 * Reads and checks patch packages held in memory. Each package starts with a 16-byte text version
 * number and ends with a 16-byte text length of a serialized PatchItemInfo index, with file data
 * and the index in between. VerfityPatch accepts a package only when the version matches and the
 * total length adds up. GetListInfo uses the trailing length to find and deserialize the index,
 * and GetFileBytes copies one entry's bytes out by offset. Each reader sets the stream position
 * itself, so they can be called in any order.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using SevenZip.Compress;
namespace PatchUtility
{
    [Serializable]
    public class PatchItemInfo
    {
        private string _FileName;

        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        private string _md5;

        public string md5
        {
            get { return _md5; }
            set { _md5 = value; }
        }

        private Int64 _FileSize;

        public Int64 FileSize
        {
            get { return _FileSize; }
            set { _FileSize = value; }
        }
        private Int64 _StartOffset;

        public Int64 StartOffset
        {
            get { return _StartOffset; }
            set { _StartOffset = value; }
        }

        private Int64 _EndOffset;

        public Int64 EndOffset
        {
            get { return _EndOffset; }
            set { _EndOffset = value; }
        }
    }

    sealed class PatchItemBinder : SerializationBinder
    {
        /// <summary>
        /// Ignores assemblyName and looks the name up only in the assembly that defines
        /// PatchItemInfo. A name not found there throws SerializationException, which stops
        /// deserialization.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = typeof(PatchItemInfo).Assembly.GetType(typeName);
            if (type == null)
            {
                throw new SerializationException("Type not allowed: " + typeName);
            }
            return type;
        }
    }

    public class PatchFunction
    {
        /// <summary>
        /// 解压缩数据
        /// </summary>
        public static byte[] Decompress(Byte[] data)
        {
            return SevenZipHelper.Decompress(data);
        }
        
        /// <summary>
        /// 压缩数据
        /// </summary>
        public static byte[] Compress(Byte[] data)
        {
            return SevenZipHelper.Compress(data);
        }

        /// <summary>
        /// 验证更新包
        /// </summary>
        public static bool VerfityPatch(MemoryStream ms, int NextVersion)
        {
            // Any failure while parsing, reading or deserializing gives false instead of an
            // exception.
            try
            {
                //从更新文件中读取记录的版本的信息
                int VersionCode = GetVersionCode(ms);
                if (VersionCode == NextVersion)
                {
                    PatchItemInfo[] systemPii = GetListInfo(ms);
                    Int64 ListLen = GetListLen(ms);
                    //记录下载包的长度
                    Int64 length = ListLen + 32;
                    for (int i = 0; i < systemPii.Length; i++)
                    {
                        length += systemPii[i].FileSize;
                    }
                    if (ms.Length == length)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获得更新压缩包的内部版本号
        /// </summary>
        public static int GetVersionCode(MemoryStream ms)
        {
            byte[] bytes = new byte[16];
            ms.Position = 0;
            // Decodes the first 16 bytes with the system default encoding. Convert.ToInt32 allows
            // only whitespace around the digits, and non-numeric text throws FormatException.
            ms.Read(bytes, 0, 16);
            string str = System.Text.Encoding.Default.GetString(bytes);
            return Convert.ToInt32(str);
        }
        /// <summary>
        /// 获得系统更新包的索引文件信息
        /// </summary>
        public static PatchItemInfo[] GetListInfo(MemoryStream ms)
        {
            long len = GetListLen(ms);
            // If ms.Length is 10000 and the index is 500 bytes, reading starts at 9484 and stops
            // just before the trailing 16-byte length field.
            long start = ms.Length - 16 - len;
            byte[] bytes = new byte[len];
            ms.Position = start;
            ms.Read(bytes, 0, bytes.Length);
            return (PatchItemInfo[])Deserialize(bytes);
        }

        /// <summary>
        /// 获得系统更新压缩包的头文件长度
        /// </summary>
        public static Int64 GetListLen(MemoryStream ms)
        {
            byte[] bytes = new byte[16];
            // Parses the last 16 bytes the same way as the version header, but as a 64-bit length.
            ms.Position = ms.Length - 16;
            ms.Read(bytes, 0, 16);
            string str = System.Text.Encoding.Default.GetString(bytes);
            return Convert.ToInt64(str);
        }

        /// <summary>
        /// 从patch包中获得对应文件的字节数组
        /// </summary>
        public static byte[] GetFileBytes(MemoryStream ms, PatchItemInfo pii)
        {
            byte[] fileBytes = new byte[pii.FileSize];            
            ms.Position = pii.StartOffset;
            // A MemoryStream read returns fewer bytes only if the stream ends first, in which case
            // the rest of the array stays zero.
            ms.Read(fileBytes, 0, fileBytes.Length);
            return fileBytes;
        }
        
        /// <summary>
        /// 从文件流获得MemoryStream
        /// </summary>
        public static MemoryStream GetMemoryStreamFromPatchFile(FileStream fs)
        {
            byte[] bytes = new byte[fs.Length];
            // Resets the position so the whole file is copied even if the stream was already read.
            fs.Position = 0;
            fs.Read(bytes, 0, bytes.Length);
            return new MemoryStream(bytes);
        }

        /// <summary>
        /// 获得MD5
        /// </summary>
        public static String md5_hash(string path)
        {
            try
            {
                FileStream fs = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                MD5CryptoServiceProvider crypto = new System.Security.Cryptography.MD5CryptoServiceProvider();
                // BitConverter gives dash-separated uppercase hex pairs. Removing the dashes
                // leaves 32 uppercase hex characters.
                byte[] hash = crypto.ComputeHash(fs);            
                string md5 = System.BitConverter.ToString(hash);
                md5 = md5.Replace("-", "");
                fs.Close();
                fs.Dispose();
                return md5;
            }
            catch
            {
                // A missing or unreadable file gives an empty string instead of an exception.
                return "";
            }
        }
        
        /// <summary>
        /// 将Object类型序列化为byte数组
        /// </summary>
        public static byte[] Serialize(object obj)
        {
            BinaryFormatter serializer = new BinaryFormatter();
            // The 10 KB value is only the starting capacity, and the stream grows as needed.
            // Seeking back to 0 lets the full serialized output be copied into an array.
            MemoryStream memoryStream = new MemoryStream(10 * 1024);
            serializer.Serialize(memoryStream, obj);
            memoryStream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[memoryStream.Length];
            memoryStream.Read(bytes, 0, bytes.Length);
            memoryStream.Close();
            return bytes;
        }

        /// <summary>
        /// 将byte数组序列化为Object类型
        /// </summary>
        public static object Deserialize(byte[] buffer)
        {
            BinaryFormatter serializer = new BinaryFormatter();
            // The binder must be set before Deserialize so that every type name in the buffer
            // passes through PatchItemBinder.
            serializer.Binder = new PatchItemBinder();
            MemoryStream memoryStream = new MemoryStream(buffer, 0, buffer.Length, false);
            object dataObject = serializer.Deserialize(memoryStream);
            memoryStream.Close();
            return dataObject;
        }
    }
}
