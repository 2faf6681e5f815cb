/*
 * Owns one loaded AssetBundle, the reference count that keeps it alive, and a cache of AssetObject
 * wrappers keyed by asset path. LoadBundle first asks the BundleManager to resolve and load the
 * bundle's dependencies and takes one reference on each. It then opens the bundle file under
 * persistentAssetPath, either directly or through an in-memory decode step, and either
 * synchronously or through an AssetBundleCreateRequest. For async loads, Update is polled through
 * the manager's update event until the request completes and every dependency reports IsDone. When
 * LostReferenceCount drives the count to zero, the manager removes the handler, and UnLoad
 * releases the dependency references and unloads the bundle with its loaded objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ABundle
{
    public class BundleHandler
    {

        public BundleManager bundleManager;

        private AssetBundle m_assetBundle = null;
        public AssetBundle assetBundle
        {
            get
            {
                return m_assetBundle;
            }
        }
        /// <summary>
        /// In development mode this is always true, so assets come from loadObjectByEditor.
        /// Otherwise it becomes true once the AssetBundle object exists, and it stays false when
        /// the bundle file was missing.
        /// </summary>
        public bool IsDone
        {
            get
            {
                if (ABundleVersion.development)
                {
                    return true;
                }
                return m_assetBundle != null;
            }
        }

        public string BundleName
        {
            get { return m_bundleName; }
        }
        private string m_bundleName = "";

        private AssetBundleCreateRequest createRequest = null;
        private List<string> otherBundleDependenList = null;
        private Dictionary<string, AssetObject> assetObjectDic = null;


        private bool enabled = false;
        /// <summary>
        /// Sync and development loads set this at once. Async loads clear it until Update has seen
        /// every dependency report IsDone.
        /// </summary>
        private bool isDependenLoadFinish = false;

        /// <summary>
        /// Counts AssetObject Load calls, plus one for each loaded bundle that lists this one as a
        /// dependency.
        /// </summary>
        private int referenceCount = 0;


        public BundleHandler(BundleManager manager)
        {
            bundleManager = manager;
            assetObjectDic = new Dictionary<string, AssetObject>();
        }

        public void LoadBundle(string bundleName, bool isAsync = false)
        {
            m_bundleName = bundleName;

            if (bundleManager != null)
            {
                // Resolving dependencies also loads any missing ones, sync or async to match this
                // call, before this bundle itself is opened.
                otherBundleDependenList = bundleManager.CheckDependencies(bundleName, isAsync);
                for (int i = 0, len = otherBundleDependenList.Count; i < len; i++)
                {
                    BundleHandler bl = bundleManager.GetBundleHandler(otherBundleDependenList[i]);
                    if (bl != null)
                    {
                        // Each dependent bundle holds one reference on each of its dependencies,
                        // and UnLoad releases it again.
                        bl.AddReferenceCount();
                    }
                    else
                    {
                        ABundleVersion.Log("依赖关系不正确，添加依赖时获取到空：" + otherBundleDependenList[i]);
                    }
                }
            }

            string localPath = ABundleVersion.persistentAssetPath + "/" + bundleName;
            // A missing file leaves m_assetBundle null, so IsDone stays false and LoadAsset
            // returns null; the dependency references taken above are kept.
            if (!ABundleVersion.development && !ABundleUtil.FileExists(localPath))
            {
                return;
            }

            if (isAsync)
            {
                if (!ABundleVersion.development)
                {
                    isDependenLoadFinish = false;
                    // An exact name match in encodeBundleSet, or the global memory switch, selects
                    // the path that reads the whole file and decodes it before loading from
                    // memory.
                    if (ABundleVersion.isUseMemoryEnCodeModel || ABundleVersion.encodeBundleSet.Contains(bundleName))
                    {
                        byte[] bs = ABundleUtil.GetFileAllBytes(localPath);
                        bs = ABundleUtil.BytesToDnCode(bs);
                        createRequest = AssetBundle.LoadFromMemoryAsync(bs);
                    }
                    else
                    {
                        createRequest = AssetBundle.LoadFromFileAsync(localPath);
                    }
                }
                else
                {
                    // In development there is no request, so the first Update finds createRequest
                    // null and the flag already set, and detaches.
                    isDependenLoadFinish = true;
                }
                enabled = true;
                bundleManager.update += Update;

            }
            else
            {
                isDependenLoadFinish = true;
                if (!ABundleVersion.development)
                {
                    if (ABundleVersion.isUseMemoryEnCodeModel || ABundleVersion.encodeBundleSet.Contains(bundleName))
                    {
                        byte[] bs = ABundleUtil.GetFileAllBytes(localPath);
                        bs = ABundleUtil.BytesToDnCode(bs);
                        m_assetBundle = AssetBundle.LoadFromMemory(bs);
                    }
                    else
                    {
                        m_assetBundle = AssetBundle.LoadFromFile(localPath);
                    }
                }
            }
        }

        private void Update()
        {
            // Phase one waits for the file request. Phase two checks dependencies until all are
            // done. Phase three detaches on the tick after that check passes.
            if (createRequest != null)
            {
                if (createRequest.isDone)
                {
                    m_assetBundle = createRequest.assetBundle;
                    createRequest = null;
                }
            }
            else
            {
                if (!isDependenLoadFinish)
                {
                    isDependenLoadFinish = true;
                    // Scans from the end and stops at the first dependency that is not yet IsDone,
                    // clearing the flag again so the next tick repeats the scan.
                    for (int i = otherBundleDependenList.Count - 1; i > -1; i--)
                    {
                        if (!bundleManager.IsBundleReadyOK(otherBundleDependenList[i]))
                        {
                            isDependenLoadFinish = false;
                            return;
                        }
                    }
                }
                else
                {
                    enabled = false;
                    bundleManager.update -= this.Update;
                }
            }
        }

        public bool IsAllDependenFinish()
        {
            return isDependenLoadFinish;//所有依赖都加载完成了，不一定加载了子资源
        }

        public void AddReferenceCount()
        {
            referenceCount++;
        }

        public void LostReferenceCount()
        {
            referenceCount--;
            // At zero or below, the manager removes this handler from its dictionary and calls
            // UnLoad, so the handler must not be used after that.
            if (referenceCount <= 0)
            {
                //回收这个回传驱动
                bundleManager.RemoveBundleHandler(m_bundleName);
            }
        }

        public void UnLoad()
        {
            ABundleVersion.Log(m_bundleName + " 被释放，引用计数：" + referenceCount);

            if (otherBundleDependenList != null)
            {
                // Releasing a dependency reference here can drop that dependency to zero and
                // unload it in turn, walking down the dependency chain.
                for (int i = 0; i < otherBundleDependenList.Count; i++)
                {
                    BundleHandler bl = bundleManager.GetBundleHandler(otherBundleDependenList[i]);
                    if (bl != null)
                    {
                        bl.LostReferenceCount();
                    }
                    else
                    {
                        ABundleVersion.Log("依赖关系不正确，卸载时移除依赖引用计数获取到空：" + otherBundleDependenList[i]);
                    }
                }
            }

            if (enabled)
            {
                enabled = false;
                bundleManager.update -= this.Update;
                this.bundleManager = null;
            }

            assetObjectDic.Clear();
            assetObjectDic = null;
            if (m_assetBundle != null)
            {
                //强制释放包，不管有没有asset还在引用，要注意这样依旧会存在包内的Unkonw Shader
                m_assetBundle.Unload(true);
            }

            m_assetBundle = null;
            otherBundleDependenList = null;
        }

        public AssetObject LoadAsset(string path, Type type)
        {
            // The cache key is the path alone, so a second request with another type returns the
            // first wrapper. Each call adds one reference through Load, which the caller releases
            // with AssetObject.UnLoad.
            if (IsDone)//加载完成
            {
                if (!assetObjectDic.ContainsKey(path))
                {
                    assetObjectDic.Add(path, new AssetObject(this, path, type));
                }
                //已经包含了，说明这样的一个包对象存在
                assetObjectDic[path].Load();
                return assetObjectDic[path];
            }
            // Returns null while the bundle is still loading asynchronously or when its file was
            // missing.
            return null;
        }



        /// <summary>
        /// 不管依赖包有没有加载完成，这里都进行异步加载
        /// </summary>
        public void LoadAssetAsync(string path, Type type, System.Action<AssetObject> objEv)
        {
            // The wrapper is shared with synchronous calls for the same path. An asset that is
            // already loaded still reports through the callback on the next update tick.
            if (!assetObjectDic.ContainsKey(path))
            {
                assetObjectDic.Add(path, new AssetObject(this, path, type, true));
            }

            //这里不需要增加计数，因为异步包的最终回调回去加载一次的
            assetObjectDic[path].AddAsyncEvent(objEv);
        }

        public void DebugBundleInfo()
        {
            ABundleVersion.Log(m_bundleName + " , referenceCount: " + referenceCount);
        }

    }
}
