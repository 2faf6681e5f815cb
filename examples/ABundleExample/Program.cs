// ABundle 的示例：在替身的帧循环上扮演 Unity 宿主，启动、更新，然后加载和释放资源。
using System;
using System.Collections.Generic;
using System.IO;
using ABundle;
using UnityEngine;

namespace ABundleExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var argList = new List<string>(args);
            // List.Remove takes out the first "--update" wherever it appears and reports whether
            // it was there, so the other arguments close up; for "sa pd --update ui/a" the list
            // becomes [sa, pd, ui/a] and the flag is true.
            bool isLauchServerUpdate = argList.Remove("--update");
            if (argList.Count < 2)
            {
                Console.WriteLine("usage: ABundleExample <streamingAssetsPath> <persistentDataPath> [--update] <asset path>...");
                return 1;
            }
            Application.streamingAssetsPath = Path.GetFullPath(argList[0]);
            Application.persistentDataPath = Path.GetFullPath(argList[1]);
            ABundleVersion.isDebug = true;

            var bundleAsset = new ABundleAsset();
            // Starting at updateProcess keeps the wait below running until the Initialize callback
            // reports finish or downNewClient.
            var state = ABundleStateEnum.updateProcess;
            bundleAsset.Initialize(isLauchServerUpdate, (stateEnum, msg, process) =>
            {
                state = stateEnum;
                Console.WriteLine("[" + stateEnum + "] " + msg + " " + process.ToString("f2"));
            });
            // The limit is 60 seconds of real time. On timeout the state is not finish, so the
            // program destroys the asset object and exits with 1.
            FrameLoop.RunUntil(() => state == ABundleStateEnum.finish || state == ABundleStateEnum.downNewClient, 60f);
            if (state != ABundleStateEnum.finish)
            {
                bundleAsset.Destroy();
                return state == ABundleStateEnum.downNewClient ? 0 : 1;
            }

            for (int i = 2; i < argList.Count; i++)
            {
                var path = argList[i];
                // A null result is reported as "no bundle" and skips the async load. A non-null
                // result whose asset is null is reported as "not found".
                var assetObject = bundleAsset.LoadAsset(path, typeof(UnityEngine.Object));
                if (assetObject == null)
                {
                    Console.WriteLine("LoadAsset " + path + ": no bundle");
                    continue;
                }
                Console.WriteLine("LoadAsset " + path + ": " + (assetObject.asset != null ? assetObject.asset.name : "not found"));
                AssetObject asyncObject = null;
                bundleAsset.LoadAssetAsync(path, typeof(UnityEngine.Object), ao => asyncObject = ao);
                // The callback fills asyncObject, and frames keep running until then, within
                // RunUntil's default ten-second limit.
                FrameLoop.RunUntil(() => asyncObject != null);
                Console.WriteLine("LoadAssetAsync " + path + ": " + (asyncObject.asset != null ? asyncObject.asset.name : "not found"));
                assetObject.UnLoad();
                asyncObject.UnLoad();
            }
            bundleAsset.DebugAllBundleInfo();
            bundleAsset.Destroy();
            return 0;
        }
    }
}
