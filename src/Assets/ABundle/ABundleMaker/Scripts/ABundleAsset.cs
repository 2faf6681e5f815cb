/*
 * Sets up and drives the asset bundle system. The constructor prepares persistent raw and temp
 * folders under a shared ABundleVersion root, normalises the encoded bundle name list, and creates
 * a persistent ABundleUpdate object that runs coroutines. Initialize runs the streaming-asset
 * extraction and, when asked, the server update. Both report back through CallStateEvent. A
 * BundleManager is created only when CallStateEvent receives finish, so LoadAsset, LoadAssetAsync
 * and DebugAllBundleInfo depend on that state having been reached.
 */
using System;
using UnityEngine;

namespace ABundle
{
    public class ABundleAsset
    {
        internal ABundleUpdate bundleUpdate;
        internal Action<ABundleStateEnum, string, float> abundleStateEv;
        private BundleManager bundleManager;
        public ABundleStateEnum aBundleStateEnum = ABundleStateEnum.updateProcess;

        public ABundleAsset()
        {
            // The data root is taken from Unity only when nothing has set it yet. The raw and temp
            // paths are rebuilt from it on every construction.
            if (string.IsNullOrEmpty(ABundleVersion.persistentDataPath))
            {
                ABundleVersion.persistentDataPath = Application.persistentDataPath;
            }
            ABundleVersion.persistentAssetPath = ABundleVersion.persistentDataPath + "/raw";
            if (!System.IO.Directory.Exists(ABundleVersion.persistentAssetPath))
            {
                System.IO.Directory.CreateDirectory(ABundleVersion.persistentAssetPath);
            }
            ABundleVersion.persistentDataTempPath = ABundleVersion.persistentDataPath + "/temp";
            if (!System.IO.Directory.Exists(ABundleVersion.persistentDataTempPath))
            {
                System.IO.Directory.CreateDirectory(ABundleVersion.persistentDataTempPath);
            }

            // Each entry is normalised in place with the same rule used for pack paths, so lookups
            // compare like with like. The rule gives the same result when applied twice, so a
            // second construction leaves the entries unchanged.
            for(int i=0;i<ABundleVersion.encodeBundleSet.Count;i++)
            {
                ABundleVersion.encodeBundleSet[i]= ABundleUtil.ToStringEecode(ABundleVersion.encodeBundleSet[i]);
            }

            // The host object survives scene loads, so coroutines that the update classes start on
            // it keep running.
            if (bundleUpdate == null)
            {
                var go = new GameObject("ABundleUpdate");
                UnityEngine.Object.DontDestroyOnLoad(go);
                bundleUpdate = go.AddComponent<ABundleUpdate>();
            }
        }

        /// <summary>
        /// 启动更新AB
        /// </summary>
        public void Initialize(bool isLauchServerUpdate, Action<ABundleStateEnum, string, float> aStateEv)
        {
            abundleStateEv = aStateEv;
            // In development mode, extraction and the server check are skipped. Finish is raised
            // at once, and this also builds the BundleManager.
            if (ABundleVersion.development)
            {
                CallStateEvent(ABundleStateEnum.finish);
                return;
            }
            new ABundleInitialize(this).InitAsset(() =>
            {
                if (isLauchServerUpdate)
                {
                    new ABundleServerUpdate(this).Init();
                }
                else
                {
                    // Without a server check, coroutines on the host are stopped before finish is
                    // reported.
                    bundleUpdate.StopAllCoroutines();
                    CallStateEvent(ABundleStateEnum.finish);
                }
            });
        }

        /// <summary>
        /// On finish, the BundleManager is built before the callback runs, so the callback can load
        /// assets at once. The callback is then cleared, so state events after finish reach no
        /// listener.
        /// </summary>
        public void CallStateEvent(ABundleStateEnum stateEnum, string msg = "", float process = 0)
        {
            aBundleStateEnum = stateEnum;
            if (stateEnum == ABundleStateEnum.finish)
            {
                bundleManager = new BundleManager(this);
                bundleManager.InitManifest();
            }
            if (abundleStateEv != null)
            {
                abundleStateEv(stateEnum, msg, process);
            }
            if (stateEnum == ABundleStateEnum.finish)
            {
                abundleStateEv = null;
            }
        }

        public BundleHandler LoadBundleHandler(string packPath)
        {
            var handler = new BundleHandler(null);
            // The pack path is normalised before loading, e.g. "UI/Main Menu" becomes
            // "uimainmenu".
            handler.LoadBundle(ABundleUtil.ToStringEecode(packPath), false);
            return handler;
        }

        /// <summary>
        /// Splits at the last '/', e.g. "ui/panels/login" loads asset "login" from bundle
        /// "ui/panels". bundleManager is assigned only on finish, so it is null before that state.
        /// </summary>
        public AssetObject LoadAsset(string fullPathAssetName, Type type)
        {
            return bundleManager.LoadAsset(ABundleUtil.GetDirectoryName(fullPathAssetName),
                ABundleUtil.GetFileName(fullPathAssetName),
                type);
        }
        public AssetObject LoadAsset(string bundleName, string assetName, Type type)
        {
            return bundleManager.LoadAsset(bundleName, assetName, type);
        }

        public void LoadAssetAsync(string fullPathAssetName, Type type, Action<AssetObject> ev)
        {
            bundleManager.LoadAssetAsync(ABundleUtil.GetDirectoryName(fullPathAssetName), ABundleUtil.GetFileName(fullPathAssetName), type, ev);
        }
        public void LoadAssetAsync(string bundleName, string assetName, Type type, Action<AssetObject> ev)
        {
            bundleManager.LoadAssetAsync(bundleName, assetName, type, ev);
        }

        public void DebugAllBundleInfo()
        {
            bundleManager.DebugAllBundleInfo();
        }

        /// <summary>
        /// Both members are nulled after teardown, so a repeated call does nothing further.
        /// </summary>
        public void Destroy()
        {
            if(bundleManager!=null)
            {
                bundleManager.Destroy();
            }
            bundleManager = null;
            if (bundleUpdate!=null)
            {
                UnityEngine.Object.Destroy(bundleUpdate.gameObject);
            }
            bundleUpdate = null;
        }
    }
}
