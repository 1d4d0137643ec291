/*
 * Command-line front end that either packs files into one patch file or unpacks a patch into a
 * folder. Pack writes a 16-digit version header, each file's compressed bytes, a serialized index
 * of entry offsets and a 16-digit index length. Apply checks the version, then uses that index to
 * locate, decompress and write each entry.
 */
using System;
using System.IO;
using System.Text;
using PatchUtility;
namespace Example
{
    public class Program
    {
        /// <summary>
        /// pack &lt;version&gt; &lt;patch file&gt; &lt;file&gt;... | apply &lt;version&gt; &lt;patch file&gt; &lt;folder&gt;
        /// </summary>
        public static int Main(string[] args)
        {
            // args[1] is the version for both commands, and any first argument other than "pack"
            // runs Apply.
            int version = Convert.ToInt32(args[1]);
            if (args[0] == "pack")
            {
                Pack(version, args[2], args[3..]);
                return 0;
            }
            return Apply(version, args[2], args[3]);
        }

        /// <summary>
        /// 制作更新包: version, compressed files, index, index length
        /// </summary>
        public static void Pack(int version, string patchPath, string[] files)
        {
            FileStream fs = new FileStream(patchPath, FileMode.Create);
            // This header is always 16 characters, so version 102 becomes "0000000000000102" and
            // the first file starts at offset 16.
            fs.Write(Encoding.Default.GetBytes(version.ToString("D16")));
            PatchItemInfo[] list = new PatchItemInfo[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                byte[] bytes = PatchFunction.Compress(File.ReadAllBytes(files[i]));
                list[i] = new PatchItemInfo();
                list[i].FileName = Path.GetFileName(files[i]);
                // The hash is taken from the original uncompressed file, which Apply compares with
                // the decompressed file it writes.
                list[i].md5 = PatchFunction.md5_hash(files[i]);
                list[i].FileSize = bytes.Length;
                // The stream positions around the write become the entry's offsets, which
                // GetFileBytes later uses to slice the bytes back out.
                list[i].StartOffset = fs.Position;
                fs.Write(bytes);
                list[i].EndOffset = fs.Position;
                Console.WriteLine("packed " + list[i].FileName + " " + bytes.Length + " bytes");
            }
            byte[] index = PatchFunction.Serialize(list);
            fs.Write(index);
            // The index length is written last as 16 digits, so a reader can find the index by
            // counting back from the end.
            fs.Write(Encoding.Default.GetBytes(index.Length.ToString("D16")));
            fs.Close();
        }

        /// <summary>
        /// 应用更新包 to the folder
        /// </summary>
        public static int Apply(int version, string patchPath, string folder)
        {
            FileStream fs = new FileStream(patchPath, FileMode.Open, FileAccess.Read);
            MemoryStream ms = PatchFunction.GetMemoryStreamFromPatchFile(fs);
            fs.Close();
            if (!PatchFunction.VerfityPatch(ms, version))
            {
                Console.WriteLine("patch is not valid for version " + version);
                return 1;
            }
            Directory.CreateDirectory(folder);
            // The trailing separator stops a sibling folder such as "out2" from passing the prefix
            // check against "out".
            string root = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
            foreach (PatchItemInfo pii in PatchFunction.GetListInfo(ms))
            {
                // GetFullPath resolves ".." segments, so a name such as "../x" ends up outside
                // root and stops the loop, with earlier entries already written.
                string path = Path.GetFullPath(Path.Combine(folder, pii.FileName));
                if (!path.StartsWith(root))
                {
                    Console.WriteLine(pii.FileName + " is outside " + folder);
                    return 1;
                }
                byte[] bytes = PatchFunction.Decompress(PatchFunction.GetFileBytes(ms, pii));
                File.WriteAllBytes(path, bytes);
                // A differing hash is only reported, and the method still returns 0.
                bool same = PatchFunction.md5_hash(path) == pii.md5;
                Console.WriteLine(pii.FileName + " " + bytes.Length + " bytes, md5 " + (same ? "matches" : "differs"));
            }
            return 0;
        }
    }
}
