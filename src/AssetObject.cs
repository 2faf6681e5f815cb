/*
 * Wraps one asset loaded from a bundle and counts its users, passing each count change on to the
 * owning BundleHandler. A synchronous instance loads the asset in the constructor. An asynchronous
 * one attaches Update to the manager's update event and waits until the bundle and all its
 * dependencies are ready, then loads the asset once and invokes the queued callbacks. Each Load
 * adds one reference here and on the handler, and each UnLoad removes one; that can make the
 * handler unload its bundle when its count reaches zero.
 */
using System;
using UnityEngine;

namespace ABundle
{
    public class AssetObject
    {
        public UnityEngine.Object asset;

        private System.Action<AssetObject> action = null;

        private BundleHandler bundleHandler;

        private string m_path;
        private Type m_type;
        private bool enabled = false;

        private int referenceCount = 0;


        public AssetObject(BundleHandler handler, string path, Type type, bool isAsync = false)
        {
            bundleHandler = handler;
            if (isAsync)
            {
                // enabled records whether Update is attached, so AddAsyncEvent does not subscribe
                // it a second time.
                enabled = true;
                bundleHandler.bundleManager.update += Update;
                m_path = path;
                m_type = type;
            }
            else
            {
                if (ABundleVersion.development)
                {
                    asset = ABundleVersion.loadObjectByEditor(bundleHandler.BundleName, path, type);
                }
                else
                {
                    // BundleHandler.LoadAsset builds synchronous instances only after IsDone, so
                    // assetBundle is already loaded on this path.
                    asset = handler.assetBundle.LoadAsset(path, type);
                }
            }
        }

        /// <summary>
        /// 使用异步加载,且依赖的包为非完成时，临时添加一个异步完成回调
        /// </summary>
        public void AddAsyncEvent(System.Action<AssetObject> ev = null)
        {
            if (ev != null)
            {
                this.action += ev;
            }
            // Attaches Update again after it detached on an earlier completion, so later requests
            // for an already loaded asset still get their callback on the next update tick.
            if (!enabled)
            {
                enabled = true;
                bundleHandler.bundleManager.update += Update;
            }
        }

        private void Update()
        {
            //包是异步加载状态
            if (bundleHandler.IsDone && bundleHandler.IsAllDependenFinish())
            {
                // m_path is cleared after the first load, so the asset is loaded only once even
                // when callbacks arrive in several rounds.
                if (m_path != null)
                {
                    if (ABundleVersion.development)
                    {
                        asset = ABundleVersion.loadObjectByEditor(bundleHandler.BundleName, m_path, m_type);
                    }
                    else
                    {
                        asset = bundleHandler.assetBundle.LoadAsset(m_path, m_type);
                    }
                    m_path = null;
                    m_type = null;
                }
                // With no pending callback, Update stays attached and keeps checking on every
                // tick.
                if (action != null)
                {
                    var a = action;
                    action = null;

                    this.bundleHandler.bundleManager.update -= Update;
                    enabled = false;
                    // Adds one reference per subscribed callback before invoking them, so each
                    // receiver owns one Load and must match it with one UnLoad. Example: three
                    // callbacks give three Load calls.
                    var al = a.GetInvocationList();
                    for (int i = 0, len = al.Length; i < len; i++)
                    {
                        this.Load();
                    }
                    a(this);
                }
            }
        }

        internal void Load()
        {
            if (ABundleVersion.development)
            {
                return;
            }
            referenceCount++;
            bundleHandler.AddReferenceCount();
        }

        public void UnLoad()
        {
            if (ABundleVersion.development)
            {
                return;
            }
            referenceCount--;
            if (referenceCount > -1)//特殊情况下包还没有完成释放这里会是-1，这里会有一个空引用
            {
                bundleHandler.LostReferenceCount();
            }
            // A count below zero means more UnLoad than Load calls. It is logged, and the handler
            // was not decremented for this call.
            if (referenceCount < 0)
            {
                ABundleVersion.LogError("AssetObject 引用计数被多次释放");
                return;
            }
        }
    }

}
