/*
 * Brings the persistent assets up to the server's version after start-up extraction. A coroutine
 * on the ABundleUpdate host polls every 0.2 s, retrying after request errors, until it reaches a
 * finish, new-client or stopping error. It reads the server's versionCode.txt as '|' fields:
 * version, version file hash, bundle version and an optional client download address. When the
 * version matches but the hash differs, it diffs the server's version.txt against the local one
 * and downloads each new entry into the temp folder, tracking finished entries in downHandler.txt.
 * It then decompresses the files on worker threads into the raw folder and saves the new version
 * data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ABundle
{
    public class ABundleServerUpdate
    {
        private ABundleAsset aBundleAsset;

        /// <summary>
        /// Next index into lzmFilePaths. It is advanced only under lockObject.
        /// </summary>
        private int globalIndex;
        private int lzmFileCount;
        /// <summary>
        /// Files handled by workers. It is raised with Interlocked and polled for progress.
        /// </summary>
        private int finishCount;
        private object lockObject = new object();
        private string decompressError;
        /// <summary>
        /// Downloaded files waiting for decompression. It is filled only after every download has
        /// succeeded.
        /// </summary>
        private string[] lzmFilePaths = new string[0];
 
        public ABundleServerUpdate(ABundleAsset a)
        {
            aBundleAsset = a;
        }

        public void Init()
        {
            aBundleAsset.CallStateEvent(ABundleStateEnum.updateProcess, ABundleVersion.textConfig["checkServerVer"]);
            aBundleAsset.bundleUpdate.StartCoroutine(CheckUpdate());
        }

        private IEnumerator CheckUpdate()
        {
            // Exits only through break or yield break. Failed requests and a missing network
            // report an error state and loop again.
            while (true)
            {
                yield return new WaitForSeconds(0.2f);
                if (ABundleUtil.IsNetwork())
                {
                    // versionCode.txt comes from serverPlaformUrl, while version.txt and asset
                    // files come from serverAssetUrl.
                    var req = UnityWebRequest.Get(ABundleVersion.serverPlaformUrl + "/versionCode.txt");
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success && string.IsNullOrEmpty(req.error) && req.downloadHandler!=null && !string.IsNullOrEmpty(req.downloadHandler.text))
                    {
                        // The reply needs at least three '|' fields. The fourth is optional.
                        string[] serverVersionCode = req.downloadHandler.text.Split('|');
                        string cur_version = serverVersionCode[0];
                        string versionMD5 = serverVersionCode[1];
                        string bundleVersion = serverVersionCode[2];
                        string channelURL = "";
                        if (serverVersionCode.Length > 3)
                        {
                            channelURL = serverVersionCode[3];
                        }
                        // With the same client version, the version file hash decides whether
                        // assets changed. A different client version goes to the new-client branch
                        // below.
                        if (ABundleVersion.version.Equals(cur_version))
                        {
                            if (ABundleVersion.versionFileMD5.Equals(versionMD5))
                            {
                                // The hash matches, so the assets are current.
                                aBundleAsset.CallStateEvent(ABundleStateEnum.finish);
                                break;
                            }
                            else
                            {
                                aBundleAsset.CallStateEvent(ABundleStateEnum.updateProcess, ABundleVersion.textConfig["verfyLocalAsset"]);
                                req = UnityWebRequest.Get(ABundleVersion.serverAssetUrl + "/version.txt");
                                yield return req.SendWebRequest();
                                if (req.result == UnityWebRequest.Result.Success && string.IsNullOrEmpty(req.error) && req.downloadHandler != null && !string.IsNullOrEmpty(req.downloadHandler.text))
                                {
                                    string serverStr = req.downloadHandler.text;
                                    // Entries in version.txt are separated by ';', and each entry
                                    // is a comma list with the file name first and its size third.
                                    var serverVersionArr = new List<string>(serverStr.Split(';'));
                                    var localVersionArr = new List<string>(ABundleUtil.LoadFileToText(ABundleVersion.persistentAssetPath + "/version.txt").Split(';'));
                                    var downHandlerPath = ABundleVersion.persistentDataTempPath + "/downHandler.txt";
                                    var downHandlerArr = new List<string>(ABundleUtil.LoadFileToText(downHandlerPath).Split(';'));
                                    float totalKB = 0;
                                    var updateList = new List<string>();
                                    for (int i = 0, len = serverVersionArr.Count; i < len; i++)
                                    {
                                        // An entry is new only if it is missing locally, not
                                        // already queued, and not listed in downHandler.txt.
                                        if (!string.IsNullOrEmpty(serverVersionArr[i]) && !localVersionArr.Contains(serverVersionArr[i]) && !updateList.Contains(serverVersionArr[i]) && !downHandlerArr.Contains(serverVersionArr[i]))
                                        {
                                            updateList.Add(serverVersionArr[i]);
                                            // A size that fails to parse counts as 0.
                                            string lengthStr = serverVersionArr[i].Split(',')[2];
                                            float fileKB = 0;
                                            float.TryParse(lengthStr, out fileKB);
                                            totalKB += fileKB;
                                        }
                                    }
                                    // Nothing new, or new entries with a total size of zero,
                                    // counts as up to date. The version data is not saved in this
                                    // case.
                                    if (updateList.Count == 0 || totalKB == 0)
                                    {
                                        aBundleAsset.CallStateEvent(ABundleStateEnum.finish);
                                    }
                                    else
                                    {
                                        // 弹款提示
                                        if (!ABundleUtil.IsWifi()&&ABundleVersion.confimCancelEvent!=null)
                                        {
                                            // Off Wi-Fi, and only when a confirm handler is set,
                                            // the user is asked with the size in MB, e.g. 2560 KB
                                            // shows "2.50". The coroutine waits frame by frame
                                            // until the callback sets 1 or 0.
                                            var confimState = -1;
                                            ABundleVersion.confimCancelEvent(string.Format(ABundleVersion.textConfig["requipDownLoad"], (totalKB / 1024).ToString("f2")), (isConfim) =>
                                             {
                                                 confimState = isConfim ? 1 : 0;
                                             });
                                            while(confimState==-1)
                                            {
                                                yield return new WaitForEndOfFrame();
                                            }
                                            // On refusal the list is cleared and quit is
                                            // requested, so no download runs and finish is
                                            // reported below.
                                            if(confimState==0)
                                            {
                                                updateList.Clear();
                                                Application.Quit();
                                            }
                                        }

                                        StringBuilder sb = new StringBuilder();
                                        if (updateList.Count > 0)
                                        {
                                            var updateLen = updateList.Count;
                                            for (int i = 0; i < updateLen; i++)
                                            {
                                                string fileName = updateList[i].Split(',')[0];
                                                // Any earlier copy in temp is deleted before
                                                // DownloadHandlerFile writes the new file.
                                                string tempSavePath = ABundleVersion.persistentDataTempPath + "/" + fileName;
                                                if(System.IO.File.Exists(tempSavePath))
                                                {
                                                    System.IO.File.Delete(tempSavePath);
                                                }
                                                req = UnityWebRequest.Get(ABundleVersion.serverAssetUrl + "/" + fileName);
                                                req.downloadHandler = new DownloadHandlerFile(tempSavePath);
                                                var unityWebRequest = req.SendWebRequest();
                                                ulong lastDownByteLength=0;
                                                float useTime = 0;
                                                float process = (i * 1f) / updateLen;
                                                string msg = ABundleVersion.textConfig["downAssetFile"] + ((int)(process * 100f)).ToString() + "%";
                                                // About once a second, the progress callback gets
                                                // the byte change since the last sample, computed
                                                // from progress times downloadedBytes, shown as
                                                // kb/s. process is the fraction of files already
                                                // done, e.g. index 2 of 10 gives 0.2.
                                                while(!unityWebRequest.isDone)
                                                {
                                                    if(useTime>1)
                                                    {
                                                        useTime = 0;
                                                        var currDownloadByteLength = (ulong)(unityWebRequest.progress * req.downloadedBytes);
                                                        float speed = (currDownloadByteLength - lastDownByteLength);
                                                        lastDownByteLength = currDownloadByteLength;
                                                        aBundleAsset.CallStateEvent(ABundleStateEnum.updateProcess, msg + "   " + (speed / 1024).ToString("f1") + " kb/s", process);
                                                    }
                                                    useTime += Time.deltaTime;
                                                    yield return new WaitForEndOfFrame();
                                                }
                                                // If no sample was taken, e.g. the file finished
                                                // within a second, one rate message is sent from the
                                                // total bytes.
                                                if(lastDownByteLength==0)
                                                {
                                                    aBundleAsset.CallStateEvent(ABundleStateEnum.updateProcess, msg + "   " + ((float)req.downloadedBytes / 1024).ToString("f1") + " kb/s", process);
                                                }
                                                if (req.result == UnityWebRequest.Result.Success && string.IsNullOrEmpty(req.error))
                                                {
                                                    // After each successful download, the entry is
                                                    // appended and downHandler.txt is rewritten with
                                                    // every entry finished so far in this run.
                                                    sb.Append(updateList[i] + ";");
                                                    ABundleUtil.WriteFileAllBytes(downHandlerPath, ABundleUtil.GetBytes(sb.ToString()));
                                                }
                                                else
                                                {
                                                    aBundleAsset.CallStateEvent(ABundleStateEnum.error, ABundleVersion.textConfig["errorAssetUrl"] + req.error);
                                                    ABundleVersion.Log(req.uri);
                                                    yield break;
                                                }
                                            }
                                            // Every download succeeded, so the tracking file is
                                            // removed before decompression.
                                            if (System.IO.File.Exists(downHandlerPath))
                                            {
                                                System.IO.File.Delete(downHandlerPath);
                                            }
                                            // Every file now under the temp folder, at any depth,
                                            // is queued.
                                            lzmFilePaths = System.IO.Directory.GetFiles(ABundleVersion.persistentDataTempPath, "*", System.IO.SearchOption.AllDirectories);
                                            lzmFileCount = lzmFilePaths.Length;
                                            DecompressAllAssets();
                                            // Progress is the fraction finished over total, as in
                                            // the start-up extraction.
                                            while (finishCount < lzmFileCount)
                                            {
                                                float process = (finishCount * 1f) / lzmFileCount;
                                                aBundleAsset.CallStateEvent(ABundleStateEnum.updateProcess, ABundleVersion.textConfig["decompress"] + ((int)(process * 100f)).ToString() + "%", process);
                                                yield return new WaitForEndOfFrame();
                                            }
                                            yield return new WaitForSeconds(0.1f);
                                            
                                            if (decompressError != null)
                                            {
                                                aBundleAsset.CallStateEvent(ABundleStateEnum.error, decompressError);
                                                yield break;
                                            }
                                            // 解压完成
                                            System.IO.Directory.Delete(ABundleVersion.persistentDataTempPath, true);
                                            // The temp folder is recreated empty after being
                                            // cleared.
                                            System.IO.Directory.CreateDirectory(ABundleVersion.persistentDataTempPath);
                                            // 存储新版本配置
                                            ABundleUtil.WriteFileAllBytes(ABundleVersion.persistentAssetPath + "/version.txt", ABundleUtil.GetBytes(serverStr));
                                            // version.txt is replaced only after all files are in
                                            // place. The new bundle version and hash are then
                                            // stored, so the next check sees a match.
                                            ABundleVersion.bundleVersion = bundleVersion;
                                            ABundleVersion.versionFileMD5 = versionMD5;
                                            ABundleVersion.SaveVersion();
                                        }
                                        aBundleAsset.CallStateEvent(ABundleStateEnum.finish);
                                    }
                                    break;
                                }
                                else
                                {
                                    // When version.txt cannot be fetched, an error is reported and
                                    // the whole check is retried after 2 s.
                                    aBundleAsset.CallStateEvent(ABundleStateEnum.error, ABundleVersion.textConfig["errorAssetUrl"] + req.error);
                                    ABundleVersion.Log(req.uri);
                                    yield return new WaitForSeconds(2);
                                }
                            }
                        }
                        else
                        {
                            // With a different client version, downNewClient is reported with the
                            // address if one was given. Without an address, the update is treated
                            // as finished.
                            if (!string.IsNullOrEmpty(channelURL))
                            {
                                ABundleVersion.Log("downNewClient");
                                aBundleAsset.CallStateEvent(ABundleStateEnum.downNewClient, channelURL);
                                break;
                            }
                            else
                            {
                                aBundleAsset.CallStateEvent(ABundleStateEnum.finish);
                                break;
                            }
                        }
                    }
                    else
                    {
                        aBundleAsset.CallStateEvent(ABundleStateEnum.error, ABundleVersion.textConfig["errorAssetUrl"] + req.error);
                        ABundleVersion.Log(req.uri + "," + req.result.ToString() + "," + req.error + "," + req.downloadHandler.text);
                        // The request is retried after 2 s.
                        yield return new WaitForSeconds(2);
                    }
                }
                else
                {
                    // Without a network connection, the error is reported and the loop polls again
                    // after 0.2 s.
                    aBundleAsset.CallStateEvent(ABundleStateEnum.error, ABundleVersion.textConfig["notNetwork"]);
                }
            }
        }

        private void DecompressAllAssets()
        {
            // Twice as many workers as logical processors.
            int threadCount = SystemInfo.processorCount * 2;
            for (int i = 0; i < threadCount; i++)
            {
                StartDecompressThread();
            }
        }

        /// <summary>
        /// Returns each queued path once across all threads, then null.
        /// </summary>
        private string GetLzmFilePath()
        {
            lock (lockObject)
            {
                if (globalIndex >= lzmFileCount)
                {
                    return null;
                }
                return lzmFilePaths[globalIndex++];
            }
        }

        private void StartDecompressThread()
        {
            System.Threading.Thread t = new System.Threading.Thread(DecompressFile);
            t.Start();
        }

        /// <summary>
        /// Each worker reads its temp file, decompresses it and writes it under the raw folder by
        /// file name only, so temp subfolders are flattened. An exception records decompressError
        /// and the worker continues.
        /// </summary>
        private void DecompressFile()
        {
            string destPath = GetLzmFilePath();
            while (!string.IsNullOrEmpty(destPath))
            {
                string newPath = System.IO.Path.GetFileName(destPath);
                try
                {
                    byte[] bytesInput = ABundleUtil.GetFileAllBytes(destPath);
                    bytesInput = ABundleUtil.DecompressBytes(bytesInput);
                    ABundleUtil.WriteFileAllBytes(ABundleVersion.persistentAssetPath + "/" + newPath, bytesInput);
                }
                catch (Exception e)
                {
                    decompressError = ABundleVersion.textConfig["fileDeCodeError"] + newPath + " , " + e.Message;
                }
                destPath = GetLzmFilePath();
                System.Threading.Interlocked.Increment(ref finishCount);
            }
        }
    }
}
