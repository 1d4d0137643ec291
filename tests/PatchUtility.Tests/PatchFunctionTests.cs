/*
 * xUnit tests for PatchFunction covering the compression and index round trips, reading a
 * hand-built patch, version checking and the file helpers. MakePatch builds the same layout that
 * Pack writes, but stores its first entry uncompressed and its second compressed, so the offsets
 * are known exactly. Each test that needs a patch builds a fresh stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using PatchUtility;
using Xunit;
namespace PatchUtility.Tests
{
    public class PatchFunctionTests
    {
        private static readonly byte[] Data = Encoding.ASCII.GetBytes("patch data, patch data, patch data");

        /// <summary>
        /// 16 bytes of version 102, the two files' bytes, the index, 16 bytes of its length
        /// </summary>
        private static MemoryStream MakePatch()
        {
            byte[] second = PatchFunction.Compress(Data);
            // a.txt points at the raw bytes "abc" at offsets 16 to 19, right after the header, and
            // b.bin starts at 19 with its size and end offset taken from the compressed length.
            PatchItemInfo[] list = new PatchItemInfo[]
            {
                new PatchItemInfo { FileName = "a.txt", FileSize = 3, StartOffset = 16, EndOffset = 19 },
                new PatchItemInfo { FileName = "b.bin", FileSize = second.Length, StartOffset = 19, EndOffset = 19 + second.Length }
            };
            byte[] index = PatchFunction.Serialize(list);
            MemoryStream ms = new MemoryStream();
            // This is the 16-digit header Pack would write for version 102.
            ms.Write(Encoding.Default.GetBytes("0000000000000102"));
            ms.Write(Encoding.ASCII.GetBytes("abc"));
            ms.Write(second);
            ms.Write(index);
            ms.Write(Encoding.Default.GetBytes(index.Length.ToString("D16")));
            return ms;
        }

        [Fact]
        public void CompressRoundTrip()
        {
            Assert.Equal(Data, PatchFunction.Decompress(PatchFunction.Compress(Data)));
        }

        [Fact]
        public void SerializeRoundTripAndRefuseForeignTypes()
        {
            PatchItemInfo[] list = (PatchItemInfo[])PatchFunction.Deserialize(PatchFunction.Serialize(new PatchItemInfo[] { new PatchItemInfo { FileName = "a", md5 = "B", FileSize = 7 } }));
            Assert.Equal("a", list[0].FileName);
            Assert.Equal("B", list[0].md5);
            Assert.Equal(7, list[0].FileSize);
            // Deserialize must reject any serialized type other than the index array by throwing
            // SerializationException.
            Assert.Throws<SerializationException>(() => PatchFunction.Deserialize(PatchFunction.Serialize(new List<string>())));
        }

        [Fact]
        public void ReadPatch()
        {
            MemoryStream ms = MakePatch();
            Assert.Equal(102, PatchFunction.GetVersionCode(ms));
            PatchItemInfo[] list = PatchFunction.GetListInfo(ms);
            Assert.Equal("b.bin", list[1].FileName);
            // GetFileBytes returns the stored bytes unchanged, so the uncompressed first entry
            // reads back as "abc" while the second entry needs Decompress.
            Assert.Equal("abc", Encoding.ASCII.GetString(PatchFunction.GetFileBytes(ms, list[0])));
            Assert.Equal(Data, PatchFunction.Decompress(PatchFunction.GetFileBytes(ms, list[1])));
        }

        [Fact]
        public void VerfityPatch()
        {
            Assert.True(PatchFunction.VerfityPatch(MakePatch(), 102));
            Assert.False(PatchFunction.VerfityPatch(MakePatch(), 103));
            List<byte> bytes = new List<byte>(MakePatch().ToArray());
            // Dropping the byte at offset 16 keeps the header and the trailing index intact but
            // shifts the file data, and the test expects the patch to be rejected.
            bytes.RemoveAt(16);
            Assert.False(PatchFunction.VerfityPatch(new MemoryStream(bytes.ToArray()), 102));
            // Data with no patch layout at all must return false rather than throw.
            Assert.False(PatchFunction.VerfityPatch(new MemoryStream(Data), 102));
        }

        [Fact]
        public void FileJobs()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                // The helper copies the whole file into a memory stream, here the three bytes of
                // "abc".
                Assert.Equal(new byte[] { 97, 98, 99 }, PatchFunction.GetMemoryStreamFromPatchFile(fs).ToArray());
            }
            // This is the expected uppercase hex digest of the three-byte file.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", PatchFunction.md5_hash(path));
            File.Delete(path);
            // Once the file is deleted, md5_hash is expected to return an empty string instead of
            // throwing.
            Assert.Equal("", PatchFunction.md5_hash(path));
        }
    }
}
