using System.IO;
using System.Linq;
using ABundle;
using UnityEngine;
using Xunit;

namespace ABundle.Tests
{
    // 第 1 到 4 项：启动、首次启动、再次启动、热更新
    public class UpdateTests : ABundleTestBase
    {
        [Fact]
        public void FirstLaunchUnpacksThePackage()
        {
            MakePackage("1", Bundles());
            // byte3.raw shows the joined data needs at least three 40-byte chunks, so reassembly
            // across chunks is covered.
            Assert.True(File.Exists(Application.streamingAssetsPath + "/raw/byte3.raw"));

            Assert.Equal(ABundleStateEnum.finish, Run(false));
            Assert.True(Directory.Exists(root + "/persistent/temp"));
            Assert.Contains("dirpackluascript", ABundleVersion.encodeBundleSet);
            foreach (var file in Bundles())
            {
                // Unpacked files equal Content: decompressed and unshifted, but dirpackluascript
                // keeps its encoding on disk.
                Assert.Equal(Content(file.Key, file.Value, false), File.ReadAllBytes(RawPath + "/" + file.Key));
            }
            Assert.Equal(VersionList(Bundles()), RawText("version.txt"));
            // buildCode.txt holds the package's bundle version, "1" here.
            Assert.Equal("1", RawText("buildCode.txt"));
            Assert.Equal(File.ReadAllBytes(Application.streamingAssetsPath + "/raw/versionCode.txt"), File.ReadAllBytes(RawPath + "/versionCode.txt"));
            Assert.Equal(ABundleVersion.textConfig["checkUpdate"], messages[0]);
            // Every state before the last one is updateProcess.
            Assert.All(states.GetRange(0, states.Count - 1), s => Assert.Equal(ABundleStateEnum.updateProcess, s));

            Assert.Equal("Hero", bundleAsset.LoadAsset("Prefabs/Hero/Hero", typeof(UnityEngine.Object)).asset.name);
            ABundleVersion.isDebug = true;
            bundleAsset.DebugAllBundleInfo();
            Assert.Contains("prefabscommon , referenceCount:", log.ToString());
        }

        [Fact]
        public void LaterLaunchReadsTheLocalVersion()
        {
            MakePackage("1", Bundles());
            Run(false);
            // A changed local file and a local versionCode with the same bundle version but a
            // different md5 show that a relaunch reads the local version and does not unpack
            // again.
            File.WriteAllText(RawPath + "/prefabshero", "Changed\n");
            var localVersion = ABundleVersion.GetVersionFormatStr("1.0", "1", "Android", "Release", "md5local", "file://" + root + "/cdn", false);
            File.WriteAllBytes(RawPath + "/versionCode.txt", ABundleUtil.GetBytes(localVersion));

            Assert.Equal(ABundleStateEnum.finish, Run(false));
            Assert.Equal("Changed\n", RawText("prefabshero"));
            Assert.Equal("md5local", ABundleVersion.versionFileMD5);
        }

        [Fact]
        public void PackageErrorsStopTheStartBeforeTheVersionIsSaved()
        {
            MakePackage("1", Bundles());
            var raw = Application.streamingAssetsPath + "/raw/";
            File.Move(raw + "versionCode.txt", raw + "versionCode.bak");
            Assert.Equal(ABundleStateEnum.error, Run(false));
            // The check uses index 1, the message that follows the first reported one.
            Assert.Equal(ABundleVersion.textConfig["unkonwVersionFile"], messages[1]);
            File.Move(raw + "versionCode.bak", raw + "versionCode.txt");

            // 缺少最后一个数据块，或者数据块损坏：报错，不保存版本，也不再回调 finish
            var lastChunk = raw + "byte" + (Directory.GetFiles(raw, "byte*").Length - 1) + ".raw";
            File.Move(lastChunk, raw + "chunk.bak");
            Assert.Equal(ABundleStateEnum.error, Run(false));
            Assert.False(FrameLoop.RunUntil(() => states.Contains(ABundleStateEnum.finish), 0.5f));
            File.Move(raw + "chunk.bak", lastChunk);
            var firstChunk = File.ReadAllBytes(raw + "byte1.raw");
            // byte1.raw starts with the first stored entry, and the message check expects that
            // entry to be prefabshero.
            File.WriteAllBytes(raw + "byte1.raw", new byte[] { 0xF0 }.Concat(firstChunk.Skip(1)).ToArray());
            Run(false);
            Assert.False(FrameLoop.RunUntil(() => states.Contains(ABundleStateEnum.finish), 0.5f));
            Assert.Contains(messages, m => m.StartsWith(ABundleVersion.textConfig["fileDeCodeError"] + "prefabshero"));
            // No buildCode.txt means the failed launches saved no version.
            Assert.False(File.Exists(RawPath + "/buildCode.txt"));

            File.WriteAllBytes(raw + "byte1.raw", firstChunk);
            // Nothing was saved before, so restoring the chunk lets a normal first launch finish.
            Assert.Equal(ABundleStateEnum.finish, Run(false));
            Assert.Equal("Hero\n", RawText("prefabshero"));
        }

        [Fact]
        public void HotUpdateDownloadsOnlyTheMissingEntries()
        {
            MakePackage("1", Bundles());
            // The CDN matches the package version, so this run finishes without the local-asset
            // check message.
            MakeCdn("1.0|md5a|1", Bundles());
            Assert.Equal(ABundleStateEnum.finish, Run(true));
            Assert.DoesNotContain(ABundleVersion.textConfig["verfyLocalAsset"], messages);

            var updated = Bundles();
            updated["prefabshero"] = "HeroV2\n";
            updated["newbundle"] = "New\n";
            MakeCdn("1.0|md5b|2", updated);
            // 没有变的文件不在 CDN 上，再下载就会出错；newbundle 下载失败：报错，不保存版本
            File.Delete(CdnPath + "/assets/prefabscommon");
            File.Move(CdnPath + "/assets/newbundle", root + "/newbundle");
            // prefabscommon's hash is unchanged, so the update must not request it, and deleting
            // it checks that; newbundle is moved away so its download fails.
            Assert.Equal(ABundleStateEnum.error, Run(true));
            Assert.False(FrameLoop.RunUntil(() => states.Contains(ABundleStateEnum.finish), 0.5f));
            // After the failure, version.txt still lists the old hashes.
            Assert.Equal(VersionList(Bundles()), RawText("version.txt"));

            // 已经下载过的文件记在 downHandler.txt 里，不再下载
            File.Move(root + "/newbundle", CdnPath + "/assets/newbundle");
            // With prefabshero deleted from the CDN, a finish here proves the copy fetched during
            // the failed run was kept.
            File.Delete(CdnPath + "/assets/prefabshero");
            Assert.Equal(ABundleStateEnum.finish, Run(true));
            Assert.DoesNotContain(ABundleStateEnum.error, states);
            Assert.Equal("HeroV2\n", RawText("prefabshero"));
            Assert.Equal("New\n", RawText("newbundle"));
            Assert.Equal(VersionList(updated), RawText("version.txt"));
            // The temp folder is left empty after a finished update.
            Assert.Empty(Directory.GetFileSystemEntries(root + "/persistent/temp"));
            Assert.Equal("HeroV2", bundleAsset.LoadAsset("Prefabs/Hero/HeroV2", typeof(UnityEngine.Object)).asset.name);
            ABundleVersion.DeCodeVersionFormatStr(RawText("versionCode.txt"));
            // The saved versionCode now carries the CDN's md5b and bundle version 2.
            Assert.Equal("md5b", ABundleVersion.versionFileMD5);
            Assert.Equal("2", ABundleVersion.bundleVersion);
        }

        [Fact]
        public void NewClientVersionGoesToTheChannel()
        {
            MakePackage("1", Bundles());
            MakeCdn("2.0|md5c|3|market://details?id=abundle", Bundles());
            // A higher client version with a channel field stops with downNewClient, and the last
            // message is that channel.
            Assert.Equal(ABundleStateEnum.downNewClient, Run(true));
            Assert.Equal("market://details?id=abundle", messages[messages.Count - 1]);

            MakeCdn("2.0|md5c|3", Bundles());
            // The same version jump without a channel field finishes instead.
            Assert.Equal(ABundleStateEnum.finish, Run(true));
        }

        [Fact]
        public void OffWifiAsksFirstAndNetworkErrorsAreReported()
        {
            MakePackage("1", Bundles());
            var updated = Bundles();
            updated["prefabshero"] = "HeroV2\n";
            MakeCdn("1.0|md5b|1", updated);
            Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
            string question = null;
            ABundleVersion.confimCancelEvent = (msg, answer) =>
            {
                question = msg;
                answer(false);
            };
            Run(true);
            // On carrier data the confirm event is asked first, with the size formatted to two
            // decimals; answering no leaves the old hero in place.
            Assert.Equal(string.Format(ABundleVersion.textConfig["requipDownLoad"], "0.00"), question);
            Assert.False(FrameLoop.RunFrame(0.02f));
            Assert.Equal("Hero\n", RawText("prefabshero"));

            // Clears the frame loop left by the refused launch before launching again.
            FrameLoop.Reset();
            ABundleVersion.confimCancelEvent = (msg, answer) => answer(true);
            Assert.Equal(ABundleStateEnum.finish, Run(true));
            Assert.Equal("HeroV2\n", RawText("prefabshero"));

            // 下载的文件损坏：报错，不保存版本
            MakeCdn("1.0|md5c|1", Bundles());
            // Text in place of compressed data cannot be decompressed, so the run reports
            // fileDeCodeError and the saved versionCode keeps md5b from the previous update.
            File.WriteAllText(CdnPath + "/assets/prefabshero", "<html>error</html>");
            Run(true);
            Assert.False(FrameLoop.RunUntil(() => states.Contains(ABundleStateEnum.finish), 0.5f));
            Assert.StartsWith(ABundleVersion.textConfig["fileDeCodeError"] + "prefabshero", messages[messages.Count - 1]);
            ABundleVersion.DeCodeVersionFormatStr(RawText("versionCode.txt"));
            Assert.Equal("md5b", ABundleVersion.versionFileMD5);

            Application.internetReachability = NetworkReachability.NotReachable;
            Assert.Equal(ABundleStateEnum.error, Run(true));
            Assert.Equal(ABundleVersion.textConfig["notNetwork"], messages[messages.Count - 1]);

            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            // A missing CDN versionCode gives an errorAssetUrl message.
            File.Delete(CdnPath + "/versionCode.txt");
            Assert.Equal(ABundleStateEnum.error, Run(true));
            Assert.StartsWith(ABundleVersion.textConfig["errorAssetUrl"], messages[messages.Count - 1]);
        }
    }
}
