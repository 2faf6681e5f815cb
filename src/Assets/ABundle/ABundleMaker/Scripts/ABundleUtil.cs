/*
 * Static helpers shared by the update classes. They cover LZMA compression with a 13-byte header,
 * UTF-8 conversion and bundle name normalisation. They also provide reversible XOR transforms for
 * strings and for the first 500 bytes of a buffer, and platform file URL prefixes. The rest are
 * whole-file read and write, path splitting on '/', and reachability checks. Files read back as
 * empty when missing, and writes replace any existing file.
 */
using System.IO;

namespace ABundle
{
    public class ABundleUtil
    {
        /// <summary>
        /// Matches any Unicode punctuation character.
        /// </summary>
        private static System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(@"\p{P}");


        /// <summary>
        /// lzma 解压
        /// </summary>
        public static byte[] DecompressBytes(byte[] bytesInput)
        {
            // Expects the layout CompressionBytes writes: 5 property bytes, then an 8-byte
            // uncompressed length in BitConverter order, then the LZMA stream. The output array is
            // sized from that length.
            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
            System.IO.MemoryStream inStream = new System.IO.MemoryStream(bytesInput);
            byte[] properties = new byte[5];
            inStream.Read(properties, 0, 5);
            byte[] fileLengthBytes = new byte[8];
            inStream.Read(fileLengthBytes, 0, 8);
            long fileLength = System.BitConverter.ToInt64(fileLengthBytes, 0);
            decoder.SetDecoderProperties(properties);
            bytesInput = new byte[fileLength];
            System.IO.MemoryStream outStream = new System.IO.MemoryStream(bytesInput);
            decoder.Code(inStream, outStream, inStream.Length, fileLength, null);
            outStream.Flush();
            outStream.Close();
            outStream.Dispose();
            outStream = null;
            inStream.Flush();
            inStream.Close();
            inStream.Dispose();
            inStream = null;
            return bytesInput;
        }
        /// <summary>
        /// lzma压缩
        /// </summary>
        public static byte[] CompressionBytes(byte[] bs)
        {
            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();
            MemoryStream msIn = new MemoryStream(bs);
            MemoryStream msOut = new MemoryStream();
            encoder.WriteCoderProperties(msOut);
            // The uncompressed length is stored after the properties so DecompressBytes can size
            // its output.
            msOut.Write(System.BitConverter.GetBytes(msIn.Length), 0, 8);
            encoder.Code(msIn, msOut, msIn.Length, -1, null);
            bs = msOut.ToArray();
            msOut.Flush();
            msOut.Close();
            msIn.Flush();
            msIn.Close();
            return bs;
        }

        /// <summary>
        /// 用utf8编码到bytes
        /// </summary>
        public static byte[] GetBytes(string st)
        {
            return System.Text.Encoding.UTF8.GetBytes(st);
        }

        public static string GetString(byte[] st)
        {
            return System.Text.Encoding.UTF8.GetString(st, 0, st.Length);
        }

        /// <summary>
        /// AB包文件名编码
        /// </summary>
        public static string ToStringEecode(string Name)
        {
            // Strips punctuation and spaces, then lower-cases, e.g. "My_Pack.v2" becomes
            // "mypackv2".
            return rgx.Replace(Name, "").Replace(" ", "").ToLower();
        }
        /// <summary>
        /// 字符串加密
        /// </summary>
        public static string StringToEnCode(string info)
        {
            var source = GetBytes(info);
            // Working forward, each byte is XORed with the following byte before that byte
            // changes, e.g. [a,b,c] becomes [a^b, b^c, c]. The last byte stays as it is.
            for (int i = 0, j = 1, len = source.Length; i < len && j < len; i++, j++)
            {
                source[i] ^= source[j];
            }
            return GetString(source);
        }

        /// <summary>
        /// 字符串解密
        /// </summary>
        public static string StringToDeCode(string info)
        {
            var source = GetBytes(info);
            // Works backward from the second-to-last byte, so each byte is XORed with its already
            // restored successor: [a^b, b^c, c] gives back [a,b,c].
            for (int i = source.Length - 2; i > -1; i--)
            {
                source[i] ^= source[i + 1];
            }
            return GetString(source);
        }

        /// <summary>
        /// 字节前500个加密
        /// </summary>
        public static byte[] BytesToEnCode(byte[] bytes)
        {
            int len = bytes.Length;
            // Only the first min(length, 500) bytes are used. Byte i is XORed with byte i+1 inside
            // that range, so the range's last byte is unchanged, and the array is changed in
            // place.
            len = len < 500 ? len : 500;
            for (int i = 0; i < len - 1;i++)
            {
                bytes[i] ^= bytes[i + 1];
            }
            return bytes;
        }

        /// <summary>
        /// 字节前500解密
        /// </summary>
        public static byte[] BytesToDnCode(byte[] bytes)
        {
            int len = bytes.Length;
            len = len < 500 ? len : 500;
            // Reverse order undoes BytesToEnCode, changing the array in place and also returning
            // it.
            for (int i = len - 2; i > -1; i--)
            {
                bytes[i] ^= bytes[i + 1];
            }
            return bytes;
        }

        /// <summary>
        /// 路径平台适配
        /// </summary>
        public static string GetPlaformURL(string path)
        {
            string url = "";
            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXEditor
            || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer
            || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer
            )
            {
                url = "file://";
            }
            else if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor
                || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer)
            {
                url = "file:///";
            }
            return url + path;
        }

        /// <summary>
        /// 写入文件
        /// </summary>
        public static void WriteFileAllBytes(string path, byte[] bytes)
        {
            // An existing file is deleted first, so the result holds exactly the given bytes. The
            // parent directory must already exist.
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            FileInfo t = new FileInfo(path);
            FileStream fs = t.Create();
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush();
            fs.Close();
            fs.Dispose();
        }

        /// <summary>
        /// 读取文件
        /// </summary>
        public static byte[] GetFileAllBytes(string path)
        {
            FileInfo t = new FileInfo(path);
            // A missing file gives an empty array instead of an exception.
            if (t.Exists)
            {
                FileStream fs = t.OpenRead();
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, bytes.Length);
                fs.Flush();
                fs.Close();
                fs.Dispose();
                return bytes;
            }
            else
            {
                return new byte[0];
            }
        }

        public static string LoadFileToText(string path)
        {
            var bytes = GetFileAllBytes(path);
            // Missing and empty files both give an empty string.
            if (bytes.Length == 0)
            {
                return "";
            }
            return GetString(bytes);
        }

        /// <summary>
        /// 获取目录名字
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            // Cuts at the last '/', e.g. "a/b/c" gives "a/b". A path with no '/' is returned
            // whole.
            int sp = path.LastIndexOf('/');
            if (sp != -1)
            {
                path = path.Remove(sp);
            }
            return path;
        }

        /// <summary>
        /// 获取文件名
        /// </summary>
        public static string GetFileName(string path)
        {
            // Keeps what follows the last '/', e.g. "a/b/c" gives "c". With a trailing '/', as in
            // "a/b/", the whole path comes back.
            int sp = path.LastIndexOf('/');
            if (sp != -1)
            {
                sp += 1;
                if (sp < path.Length)
                {
                    path = path.Substring(sp);
                }
            }
            return path;
        }

        /// <summary>
        /// 文件判断
        /// </summary>
        public static bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        /// <summary>
        /// 是否wifi
        /// </summary>
        public static bool IsWifi()
        {
            // True only for local-area reachability. Mobile data does not count.
            return UnityEngine.Application.internetReachability == UnityEngine.NetworkReachability.ReachableViaLocalAreaNetwork;
        }
        /// <summary>
        /// 是否有网
        /// </summary>
        public static bool IsNetwork()
        {
            // Any reachability other than NotReachable counts as online. This reflects the
            // reported connection type, not whether a server answers.
            return UnityEngine.Application.internetReachability != UnityEngine.NetworkReachability.NotReachable;
        }
    }
}
