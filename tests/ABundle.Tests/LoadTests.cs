/*
 * Checks asset loading after a successful launch: dependency-aware sync and async loads, decoding
 * of encoded bundles, reference counting and release, loading through a bundle handler, debug
 * output, Destroy, and development mode. Most tests call Launch, which builds a package, requires
 * the launch to reach finish and turns on isDebug, so DebugAllBundleInfo writes to the captured
 * log. Reference-count checks read that log text.
 */
using System.Collections.Generic;
using System.IO;
using ABundle;
using UnityEngine;
using Xunit;

namespace ABundle.Tests
{
    // 第 5 到 10 项：开发模式、同步加载、异步加载、释放、单独的包、调试信息和销毁
    public class LoadTests : ABundleTestBase
    {
        private AssetObject Load(string fullPath)
        {
            return bundleAsset.LoadAsset(fullPath, typeof(UnityEngine.Object));
        }

        private void Launch(bool memoryEnCode = false)
        {
            // Memory-encoded packages get bundle version "2", so when a test launches again in
            // that mode the files unpacked by the first launch are replaced by encoded ones, as
            // the checks at 256 show.
            MakePackage(memoryEnCode ? "2" : "1", Bundles(), memoryEnCode);
            Assert.Equal(ABundleStateEnum.finish, Run(false));
            ABundleVersion.isDebug = true;
        }

        [Fact]
        public void LoadAssetLoadsDependencyFirstAndFilePackBundles()
        {
            Launch();
            // Loading Hero must also load and count prefabscommon, its dependency from rawInfo,
            // which has reference count 1 afterwards.
            Assert.Equal("Hero", Load("Prefabs/Hero/Hero").asset.name);
            bundleAsset.DebugAllBundleInfo();
            Assert.Contains("prefabscommon , referenceCount: 1", log.ToString());
            Assert.Equal("Shared", bundleAsset.LoadAsset("Prefabs/Common", "Shared", typeof(UnityEngine.Object)).asset.name);
            Assert.Equal("a.txt", Load("FilePack/Cfg/a.txt").asset.name);
            // A missing asset still returns an AssetObject, only with a null asset.
            Assert.Null(Load("Prefabs/Hero/Missing").asset);
        }

        [Fact]
        public void EncodedBundlesAreDecodedBeforeLoading()
        {
            Launch();
            // Without memory mode, dirpackluascript is still stored encoded on disk yet loads
            // decoded.
            Assert.NotEqual("main\nlogin\n", RawText("dirpackluascript"));
            Assert.Equal("login", Load("DirPack/LuaScript/login").asset.name);

            // In memory-encode mode every bundle but version.txt is stored encoded, including the
            // FilePack one.
            Launch(true);
            Assert.NotEqual("Hero\n", RawText("prefabshero"));
            Assert.Equal("Hero", Load("Prefabs/Hero/Hero").asset.name);
            Assert.Equal("a.txt", Load("FilePack/Cfg/a.txt").asset.name);
        }

        [Fact]
        public void LoadAssetAsyncCallsBackAfterBundleAndDependencyLoaded()
        {
            Launch();
            var loaded = new List<AssetObject>();
            bundleAsset.LoadAssetAsync("Prefabs/Hero/Hero", typeof(UnityEngine.Object), loaded.Add);
            bundleAsset.LoadAssetAsync("Prefabs/Hero", "Hero", typeof(UnityEngine.Object), loaded.Add);
            // Neither callback runs inside the call; both arrive on later frames.
            Assert.Empty(loaded);

            Assert.True(FrameLoop.RunUntil(() => loaded.Count == 2));
            // The full-path and the bundle-plus-name forms resolve to the same AssetObject, so
            // Hero's bundle counts 2 while its dependency is counted once.
            Assert.Same(loaded[0], loaded[1]);
            Assert.Equal("Hero", loaded[0].asset.name);
            bundleAsset.DebugAllBundleInfo();
            Assert.Contains("prefabshero , referenceCount: 2", log.ToString());
            Assert.Contains("prefabscommon , referenceCount: 1", log.ToString());
        }

        [Fact]
        public void UnLoadReleasesTheBundleAtZeroReferences()
        {
            Launch();
            AssetObject async = null;
            bundleAsset.LoadAssetAsync("Prefabs/Hero/Hero", typeof(UnityEngine.Object), ao => async = ao);
            FrameLoop.RunUntil(() => async != null);
            async.UnLoad();
            log.GetStringBuilder().Clear();
            bundleAsset.DebugAllBundleInfo();
            // The log was cleared just before, so empty output means releasing the only asset
            // freed both Hero's bundle and its dependency.
            Assert.Equal("", log.ToString());

            var first = Load("FilePack/Cfg/a.txt");
            Assert.Same(first, Load("FilePack/Cfg/a.txt"));
            first.UnLoad();
            // Count trace: load to 1, load to 2, release to 1, load to 2, then two releases to 0,
            // after which the next load builds a new object.
            Assert.Same(first, Load("FilePack/Cfg/a.txt"));
            first.UnLoad();
            first.UnLoad();
            var next = Load("FilePack/Cfg/a.txt");
            Assert.NotSame(first, next);

            next.UnLoad();
            log.GetStringBuilder().Clear();
            next.UnLoad();
            // A release at zero logs this exact line instead of throwing.
            Assert.Equal("AssetObject 引用计数被多次释放\n", log.ToString());
        }

        [Fact]
        public void LoadBundleHandlerLoadsABundleOnItsOwn()
        {
            Launch();
            var handler = bundleAsset.LoadBundleHandler("Prefabs/Common");
            Assert.Equal("Shared", handler.LoadAsset("Shared", typeof(UnityEngine.Object)).asset.name);
        }

        [Fact]
        public void DebugAllBundleInfoAndDestroy()
        {
            Launch();
            // prefabscommon 先被加载，prefabshero 依赖它也要计数；Destroy 时它的计数在遍历中归零
            var shared = Load("Prefabs/Common/Shared");
            Load("Prefabs/Hero/Hero");
            // Releasing Shared leaves prefabscommon at 1, held by prefabshero's dependency.
            shared.UnLoad();
            var called = false;
            // This async load is still pending when Destroy runs, so Destroy releases its bundle
            // too and its callback must never fire.
            bundleAsset.LoadAssetAsync("DirPack/LuaScript/main", typeof(UnityEngine.Object), ao => called = true);
            bundleAsset.DebugAllBundleInfo();
            Assert.Contains("prefabshero , referenceCount: 1", log.ToString());
            Assert.Contains("prefabscommon , referenceCount: 1", log.ToString());

            bundleAsset.Destroy();
            Assert.Contains("prefabscommon 被释放", log.ToString());
            Assert.Contains("prefabshero 被释放", log.ToString());
            Assert.Contains("dirpackluascript 被释放", log.ToString());
            Assert.False(FrameLoop.RunUntil(() => called, 0.5f));
        }

        [Fact]
        public void DevelopmentModeLoadsThroughTheEditor()
        {
            ABundleVersion.development = true;
            ABundleVersion.loadObjectByEditor = (bundle, asset, type) => new UnityEngine.Object { name = bundle + ":" + asset + ":" + type.Name };
            Assert.Equal(ABundleStateEnum.finish, Run(false));
            // Development mode reports finish as its only state, with no unpacking.
            Assert.Single(states);

            // The editor delegate gets the split bundle path, asset name and requested type, which
            // the stub joins as "bundle:asset:type".
            Assert.Equal("Prefabs/Hero:Hero:GameObject", bundleAsset.LoadAsset("Prefabs/Hero/Hero", typeof(GameObject)).asset.name);
            AssetObject async = null;
            bundleAsset.LoadAssetAsync("UI/Login", "Panel", typeof(UnityEngine.Object), ao => async = ao);
            Assert.True(FrameLoop.RunUntil(() => async != null));
            Assert.Equal("UI/Login:Panel:Object", async.asset.name);
        }
    }
}
