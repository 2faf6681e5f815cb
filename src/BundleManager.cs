/*
 * Keeps one BundleHandler per encoded bundle name, the dependency lists read from the
 * AssetBundleManifest, and a cache of encoded bundle names. Its Update is driven by the
 * bundleAsset's bundleUpdate event and fans out to the update event that handlers and async
 * AssetObjects attach to. InitManifest must run before other bundles are loaded, because
 * CheckDependencies reads manifestDic and finds nothing for bundles loaded earlier. LoadAsset and
 * LoadAssetAsync map a bundle and asset name to an encoded bundle name, create or reuse the
 * handler, and let it return or deliver an AssetObject. Destroy unloads every handler.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ABundle
{
    public class BundleManager
    {


        public ABundleAsset bundleAsset = null;

        private Dictionary<string, BundleHandler> bundleHandlerDic;
        /// <summary>
        /// Holds only bundles that have at least one dependency; a missing key means none.
        /// </summary>
        private Dictionary<string, string[]> manifestDic;
        /// <summary>
        /// Caches ABundleUtil.ToStringEecode results per unencoded name for the manager's lifetime.
        /// </summary>
        private Dictionary<string, string> bundlePathToEnCodeNameDic;

        /// <summary>
        /// BundleHandler更新
        /// </summary>
        public Action update;

        /// <summary>
        /// 创建AssetBundle管理器
        /// </summary>
        public BundleManager(ABundleAsset aBundle)
        {
            bundleAsset = aBundle;
            if (bundleAsset != null)
            {
                bundleAsset.bundleUpdate.update += Update;
            }

            bundleHandlerDic = new Dictionary<string, BundleHandler>();
            manifestDic = new Dictionary<string, string[]>();
            bundlePathToEnCodeNameDic = new Dictionary<string, string>();
        }

        /// <summary>
		/// 初始化清单文件
		/// </summary>
		public void InitManifest()
        {
            if (ABundleVersion.development)
            {
                return;
            }
            // rawInfo is used as the file name as is, without EnCodeBundleName. The load sets the
            // counts on the object and the handler to one, and ao.UnLoad at the end brings both to
            // zero. That removes the handler and unloads the bundle, which is why the dependency
            // arrays are copied into manifestDic first.
            AssetObject ao = LoadBundleHandler(ABundleVersion.rawInfo).LoadAsset("AssetBundleManifest", typeof(AssetBundleManifest));
            // A null result means the rawInfo bundle file was missing, which leaves manifestDic
            // empty so no bundle gets dependencies.
            if (ao == null)
            {
                return;
            }

            AssetBundleManifest assetBundleManifest = ao.asset as AssetBundleManifest;
            var allAr = assetBundleManifest.GetAllAssetBundles();

            foreach (var bundle in allAr)
            {
                var ar = assetBundleManifest.GetAllDependencies(bundle);
                if (ar != null && ar.Length > 0)
                {
                    manifestDic[bundle] = ar;
                }
            }
            ao.UnLoad();
        }

        public void Update()
        {
            if (update != null)
            {
                update();
            }
        }

        public void Destroy()
        {
            if (bundleAsset != null)
            {
                bundleAsset.bundleUpdate.update -= Update;
            }
            //强制释放所有加载的包
            var enu = new List<BundleHandler>(bundleHandlerDic.Values).GetEnumerator();
            // Iterates a copy of the values because each removal changes bundleHandlerDic, and
            // unloading one handler can remove its dependencies too. RemoveBundleHandler skips
            // those names through its ContainsKey check.
            while (enu.MoveNext())
            {
                RemoveBundleHandler(enu.Current.BundleName);
            }

            update = null;
            manifestDic = null;
            bundleHandlerDic = null;
        }
        /// <summary>
		/// 获取一个bundle，如果不存在返回null
		/// </summary>
		/// <param name="bundleName"></param>
		/// <returns></returns>
		public BundleHandler GetBundleHandler(string bundleName)
        {
            if (bundleHandlerDic.ContainsKey(bundleName))
            {
                return bundleHandlerDic[bundleName];
            }
            return null;
        }

        /// <summary>
        /// 同步加载一个BundleHandler
        /// </summary>
        /// <param name="bundleName"></param>
        /// <returns></returns>
        private BundleHandler LoadBundleHandler(string bundleName)
        {
            // Only the first request creates and loads a handler. Later calls return the existing
            // one, even while it is still loading asynchronously.
            if (!bundleHandlerDic.ContainsKey(bundleName))
            {
                bundleHandlerDic.Add(bundleName, new BundleHandler(this));
                bundleHandlerDic[bundleName].LoadBundle(bundleName, false);
            }
            return bundleHandlerDic[bundleName];
        }


        private BundleHandler LoadBundleHandlerAsync(string bundleName)
        {
            if (!bundleHandlerDic.ContainsKey(bundleName))
            {
                bundleHandlerDic.Add(bundleName, new BundleHandler(this));
                bundleHandlerDic[bundleName].LoadBundle(bundleName, true);
            }
            return bundleHandlerDic[bundleName];
        }

        /// <summary>
        /// UnLoad runs before the entry is removed, so the dependency cascade inside it still finds
        /// the other handlers in the dictionary.
        /// </summary>
        public void RemoveBundleHandler(string bundleName)
        {
            if (bundleHandlerDic.ContainsKey(bundleName))
            {
                bundleHandlerDic[bundleName].UnLoad();
                bundleHandlerDic.Remove(bundleName);
            }
        }

        /// <summary>
        /// 检测一个资源包相关的依赖包信息
        /// </summary>
        /// <param name="bundleName"></param>
        /// <returns></returns>
        public List<string> CheckDependencies(string bundleName, bool isAsync)
        {
            // Returns a list without repeats of the direct and indirect dependencies, loading each
            // unknown one along the way. Example: A depends on B and B on C, none loaded. Loading
            // B first resolves and loads C for B; then the walk for A adds B, finds C already
            // loaded and adds it, giving [B, C].
            List<string> allDependenList = new List<string>();
            //需要加载这个包的依赖包，这些依赖包可能还依赖其余包。这里需要多级依赖
            if (manifestDic.ContainsKey(bundleName))
            {
                string[] ar = manifestDic[bundleName];
                for (int i = 0; i < ar.Length; i++)
                {
                    ParseCheckDependencies(allDependenList, ar[i], isAsync);
                }
            }
            return allDependenList;
        }


        //所有的Bundle包管理的依赖包都是一个平级的。
        private void ParseCheckDependencies(List<string> allDependenList, string bundleName, bool isAsync)
        {
            // A bundle that is already in the dictionary is added, but its own dependencies are
            // not walked again from here.
            if (bundleHandlerDic.ContainsKey(bundleName))
            {
                //包已经被加载过了
                if (!allDependenList.Contains(bundleName))
                {
                    allDependenList.Add(bundleName);
                }
                return;
            }
            else
            {
                //发现了一个新的包
                if (isAsync)
                {
                    LoadBundleHandlerAsync(bundleName);
                    if (!allDependenList.Contains(bundleName))
                    {
                        allDependenList.Add(bundleName);//加进去等到他全部加载完成了才可以释放资源
                    }
                }
                else
                {
                    LoadBundleHandler(bundleName);
                    allDependenList.Add(bundleName);
                }
            }
            //之前没有判断过这个bundle的时候。从所有依赖表中读取一下依赖关系
            if (manifestDic.ContainsKey(bundleName))
            {
                string[] ar = manifestDic[bundleName];
                for (int i = 0; i < ar.Length; i++)
                {
                    ParseCheckDependencies(allDependenList, ar[i], isAsync);
                }
            }

        }

        /// <summary>
        /// 依赖的包并不一定是full状态
        /// </summary>
        public bool IsBundleReadyOK(string bundleName)
        {
            // True once the bundle object exists, or always in development; it does not check that
            // bundle's own dependencies.
            return bundleHandlerDic.ContainsKey(bundleName) && bundleHandlerDic[bundleName].IsDone;
        }


        public AssetObject LoadAsset(string bundleName, string assetName, Type type)
        {
            // Returns null when the bundle is not IsDone, including while an async load of the
            // same bundle is still running.
            BundleHandler b = LoadBundleHandler(EnCodeBundleName(bundleName, assetName));
            return b.LoadAsset(assetName, type);
        }


        public void LoadAssetAsync(string bundleName, string assetName, Type type, Action<AssetObject> ev)
        {
            // Creating the handler through the async path also loads any missing dependencies
            // asynchronously.
            BundleHandler b = LoadBundleHandlerAsync(EnCodeBundleName(bundleName, assetName));
            b.LoadAssetAsync(assetName, type, ev);
        }

        /// <summary>
        /// 基础资源文件名过滤下名字
        /// </summary>
        private string EnCodeBundleName(string bundleName, string assetName)
        {
            if (ABundleVersion.development)
            {
                return bundleName;
            }
            // Under FilePack the asset name is appended, giving one bundle name per asset.
            // Example: FilePack/ui with icon becomes FilePack/ui/icon before encoding.
            if (bundleName.StartsWith("FilePack"))
            {
                bundleName = bundleName + "/" + assetName;
            }

            if (!bundlePathToEnCodeNameDic.ContainsKey(bundleName))
            {
                bundlePathToEnCodeNameDic[bundleName] = ABundleUtil.ToStringEecode(bundleName);
            }

            return bundlePathToEnCodeNameDic[bundleName];
        }

        public void DebugAllBundleInfo()
        {
            var enu = bundleHandlerDic.Values.GetEnumerator();
            while (enu.MoveNext())
            {
                enu.Current.DebugBundleInfo();
            }
        }
    }
}
