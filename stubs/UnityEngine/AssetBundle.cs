// Unity 引擎的替身（stubs/UnityEngine）：替身的资源包是 UTF-8 文本，每行一个资源名；清单包每行是 "包名" 或 "包名:依赖1,依赖2"。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private string[] m_lines;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return LoadFromMemory(File.ReadAllBytes(path));
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var lines = Encoding.UTF8.GetString(binary).Split('\n').Select(line => line.TrimEnd('\r'));
            return new AssetBundle { m_lines = lines.Where(line => line.Length > 0).ToArray() };
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest { m_task = Task.Run(() => LoadFromFile(path)) };
        }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            return new AssetBundleCreateRequest { m_task = Task.Run(() => LoadFromMemory(binary)) };
        }

        /// <summary>
        /// 名字与某一行相同（不分大小写）时返回该资源，否则返回 null；要 AssetBundleManifest 时返回整个包的清单
        /// </summary>
        public Object LoadAsset(string name, Type type)
        {
            // Unlike Unity, where only the manifest bundle holds an AssetBundleManifest, this stub
            // builds one from the lines of any bundle.
            if (type == typeof(AssetBundleManifest))
            {
                return new AssetBundleManifest(m_lines);
            }
            var line = m_lines.FirstOrDefault(l => string.Equals(l, name, StringComparison.OrdinalIgnoreCase));
            return line == null ? null : new Object { name = line };
        }

        /// <summary>
        /// Unlike Unity, this stub ignores unloadAllLoadedObjects and only empties the line list,
        /// so objects it already returned stay as they were.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            m_lines = new string[0];
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle
        {
            get { return ((Task<AssetBundle>)m_task).Result; }
        }
    }

    public class AssetBundleManifest : Object
    {
        private Dictionary<string, string[]> m_dependencies = new Dictionary<string, string[]>();

        internal AssetBundleManifest(string[] lines)
        {
            foreach (var line in lines)
            {
                var parts = line.Split(':');
                m_dependencies[parts[0]] = parts.Length > 1 ? parts[1].Split(',') : new string[0];
            }
        }

        public string[] GetAllAssetBundles()
        {
            return m_dependencies.Keys.ToArray();
        }

        public string[] GetAllDependencies(string assetBundleName)
        {
            string[] dependencies;
            return m_dependencies.TryGetValue(assetBundleName, out dependencies) ? dependencies : new string[0];
        }
    }
}
