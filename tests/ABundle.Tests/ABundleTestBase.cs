using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ABundle;
using UnityEngine;

namespace ABundle.Tests
{
    /// <summary>
    /// 在临时目录里按 design.md 的格式做 StreamingAssets 包和 CDN 目录（file:// 地址），每个测试前重置静态状态
    /// </summary>
    public abstract class ABundleTestBase : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no hyphens, so each test instance gets its
        /// own tree, which Dispose deletes recursively.
        /// </summary>
        protected readonly string root = Path.Combine(Path.GetTempPath(), "abundle-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter log = new StringWriter();
        /// <summary>
        /// states and messages are filled in step by the Run callback, so index i in one matches
        /// index i in the other; both are cleared at every Run.
        /// </summary>
        protected readonly List<ABundleStateEnum> states = new List<ABundleStateEnum>();
        protected readonly List<string> messages = new List<string>();
        protected ABundleAsset bundleAsset;
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the real console
        /// writers from before the redirect, and Dispose puts them back.
        /// </summary>
        private readonly TextWriter m_out = Console.Out;
        private readonly TextWriter m_error = Console.Error;

        protected string RawPath
        {
            get { return root + "/persistent/raw"; }
        }

        protected string CdnPath
        {
            // Fixed at bundle version 1, which matches the MakePackage("1", ...) calls in the
            // update tests; MakeCdn writes here whatever bundle version its versionCode string
            // carries.
            get { return root + "/cdn/Android/Release/1"; }
        }

        protected ABundleTestBase()
        {
            FrameLoop.Reset();
            Console.SetOut(log);
            Console.SetError(log);
            Application.streamingAssetsPath = root + "/StreamingAssets";
            Application.persistentDataPath = root + "/persistent";
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            // These statics outlive a test, and tests set development, isDebug and both delegates,
            // so each one is cleared here before the next test.
            ABundleVersion.persistentDataPath = "";
            ABundleVersion.development = false;
            ABundleVersion.isDebug = false;
            ABundleVersion.confimCancelEvent = null;
            ABundleVersion.loadObjectByEditor = null;
        }

        public void Dispose()
        {
            if (bundleAsset != null)
            {
                bundleAsset.Destroy();
            }
            Console.SetOut(m_out);
            Console.SetError(m_error);
            // The delete is recursive, so the asset is destroyed first and nothing may still hold
            // a file under root open.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Prefabs/Hero 依赖 Prefabs/Common；DirPack/LuaScript 是加密包；FilePack/Cfg/a.txt 一个文件一个包
        /// </summary>
        protected static Dictionary<string, string> Bundles()
        {
            // Keys are bundle file names and values their text; the rawInfo lines use
            // "bundle:dependency", so prefabshero depends on prefabscommon.
            return new Dictionary<string, string>
            {
                { "prefabshero", "Hero\n" },
                { "prefabscommon", "Shared\n" },
                { "filepackcfgatxt", "a.txt\n" },
                { "dirpackluascript", "main\nlogin\n" },
                { "rawInfo", "prefabshero:prefabscommon\nprefabscommon\nfilepackcfgatxt\ndirpackluascript\n" },
            };
        }

        /// <summary>
        /// 包里存放的内容：加密包先 BytesToEnCode
        /// </summary>
        protected static byte[] Content(string fileName, string content, bool memoryEnCode)
        {
            // version.txt is never encoded, dirpackluascript always is, and the other bundles only
            // in memory-encode mode; for example, ("prefabshero", "Hero\n", false) returns the
            // plain bytes.
            var bytes = ABundleUtil.GetBytes(content);
            if (fileName != "version.txt" && (memoryEnCode || fileName == "dirpackluascript"))
            {
                bytes = ABundleUtil.BytesToEnCode(bytes);
            }
            return bytes;
        }

        protected static string VersionList(Dictionary<string, string> files)
        {
            // Each entry is "name,HASH,1;" where HASH is uppercase hex of the MD5 of the plain
            // text, taken before any encoding, and the entries are joined in dictionary order.
            return string.Concat(files.Select(f => f.Key + "," + Convert.ToHexString(MD5.HashData(ABundleUtil.GetBytes(f.Value))) + ",1;"));
        }

        /// <summary>
        /// byte0.raw 是索引，byte1.raw… 是切成 chunkSize 大小的数据块
        /// </summary>
        protected void MakePackage(string bundleVersion, Dictionary<string, string> files, bool memoryEnCode = false, int chunkSize = 40)
        {
            // This copies the dictionary so the caller's copy stays unchanged, then adds
            // version.txt; the initializer's Add throws if files already has that key.
            files = new Dictionary<string, string>(files) { { "version.txt", VersionList(files) } };
            var dir = Application.streamingAssetsPath + "/raw";
            Directory.CreateDirectory(dir);
            var index = new StringBuilder();
            var joined = new MemoryStream();
            foreach (var file in files)
            {
                // Each stored entry is compressed first, and then only its first half is
                // decremented by one, using integer division, so an 11-byte entry shifts bytes 0
                // to 4.
                var stored = ABundleUtil.CompressionBytes(Content(file.Key, file.Value, memoryEnCode));
                for (int i = 0; i < stored.Length / 2; i++)
                {
                    stored[i] -= 1;
                }
                // The index records the stored length, after compression, in the same order the
                // entries are appended, which is what lets the joined data be split apart again.
                index.Append(file.Key + "|" + stored.Length + "\n");
                joined.Write(stored, 0, stored.Length);
            }
            var indexBytes = ABundleUtil.GetBytes(index.ToString());
            // Unlike the entries, the index is shifted in full and before compression.
            for (int i = 0; i < indexBytes.Length; i++)
            {
                indexBytes[i] -= 1;
            }
            File.WriteAllBytes(dir + "/byte0.raw", ABundleUtil.CompressionBytes(indexBytes));
            var data = joined.ToArray();
            // The data is cut into chunkSize pieces numbered from byte1 and the last may be
            // shorter; for example, 100 bytes with size 40 give byte1 and byte2 of 40 bytes and
            // byte3 of 20.
            for (int c = 0; c * chunkSize < data.Length; c++)
            {
                File.WriteAllBytes(dir + "/byte" + (c + 1) + ".raw", data.Skip(c * chunkSize).Take(chunkSize).ToArray());
            }
            var versionCode = ABundleVersion.GetVersionFormatStr("1.0", bundleVersion, "Android", "Release", "md5a", "file://" + root + "/cdn", memoryEnCode);
            File.WriteAllBytes(dir + "/versionCode.txt", ABundleUtil.GetBytes(versionCode));
        }

        /// <summary>
        /// CDN：versionCode.txt 是 "version|md5|bundleVersion[|channelURL]"，assets/ 下是压缩后的文件
        /// </summary>
        protected void MakeCdn(string versionCode, Dictionary<string, string> files)
        {
            // The CDN side is simpler: versionCode.txt and version.txt are plain text, and each
            // asset is compressed without shifting, chunking or memory encoding.
            Directory.CreateDirectory(CdnPath + "/assets");
            File.WriteAllText(CdnPath + "/versionCode.txt", versionCode);
            File.WriteAllText(CdnPath + "/assets/version.txt", VersionList(files));
            foreach (var file in files)
            {
                File.WriteAllBytes(CdnPath + "/assets/" + file.Key, ABundleUtil.CompressionBytes(Content(file.Key, file.Value, false)));
            }
        }

        /// <summary>
        /// 像游戏一样新建 ABundleAsset 并 Initialize，运行帧循环直到 finish、downNewClient 或 error，返回最后的状态
        /// </summary>
        protected ABundleStateEnum Run(bool isLauchServerUpdate)
        {
            if (bundleAsset != null)
            {
                bundleAsset.Destroy();
            }
            states.Clear();
            messages.Clear();
            bundleAsset = new ABundleAsset();
            // The progress argument is ignored; only the state and message are kept.
            bundleAsset.Initialize(isLauchServerUpdate, (state, msg, process) =>
            {
                states.Add(state);
                messages.Add(msg);
            });
            // The wait ends once any of the three end states has appeared, and the result is the
            // last recorded state; Last throws if nothing was reported.
            FrameLoop.RunUntil(() => states.Contains(ABundleStateEnum.finish) || states.Contains(ABundleStateEnum.downNewClient) || states.Contains(ABundleStateEnum.error));
            return states.Last();
        }

        protected string RawText(string fileName)
        {
            return File.ReadAllText(RawPath + "/" + fileName);
        }
    }
}
