/*
 * Extracts the assets shipped in StreamingAssets/raw into the persistent raw folder whenever the
 * shipped bundle version differs from the stored build code. A coroutine on the shared host reads
 * versionCode.txt and compares it with the stored build code. On a mismatch it wipes the folder,
 * reads the byte0.raw index, rebuilds each listed file from the chunked byte1.raw, byte2.raw...
 * stream and holds it in memory. Worker threads then take indexes from a locked counter and
 * LZMA-decompress and write each file, while the coroutine polls finishCount for progress. The
 * version and build code are saved last, and the callback runs only on success or when no
 * extraction is needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ABundle
{
    public class ABundleInitialize
    {
        private ABundleAsset aBundleAsset;
        /// <summary>
        /// Next file index to hand to a worker. It is read and advanced only under lockObject.
        /// </summary>
        private int globalIndex;
        /// <summary>
        /// Number of buffered files. Workers stop once globalIndex reaches it.
        /// </summary>
        private int lzmFileCount;
        /// <summary>
        /// Files processed by workers. It is raised with Interlocked and polled by the coroutine
        /// for progress.
        /// </summary>
        private int finishCount;
        private object lockObject = new object();
        /// <summary>
        /// Message from a failed decompression. When several files fail, the last message written
        /// remains.
        /// </summary>
        private string decompressError;
        /// <summary>
        /// The two lists run in parallel: entry i of the names matches entry i of the compressed
        /// bytes.
        /// </summary>
        private List<string> allFileNameList;
        private List<byte[]> allFileBytesList;

        public ABundleInitialize(ABundleAsset aBundle)
        {
            aBundleAsset = aBundle;
            allFileNameList = new List<string>();
            allFileBytesList = new List<byte[]>();
        }

        public void InitAsset(Action ev)
        {
            // ev runs only after extraction succeeds or is not needed. Every error path ends
            // without calling it.
            aBundleAsset.CallStateEvent(ABundleStateEnum.updateProcess, ABundleVersion.textConfig["checkUpdate"]);
            aBundleAsset.bundleUpdate.StartCoroutine(DeCodeStreamingAsset(ev));
        }

        private IEnumerator DeCodeStreamingAsset(Action ev)
        {
            string url = ABundleUtil.GetPlaformURL(Application.streamingAssetsPath + "/raw/versionCode.txt");
            var www = UnityEngine.Networking.UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            // If versionCode.txt cannot be read from StreamingAssets, start-up fails with an error
            // state.
            if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success && string.IsNullOrEmpty(www.error))
            {
                var localBuildCode = ABundleUtil.LoadFileToText(ABundleVersion.persistentAssetPath+ "/buildCode.txt");
                ABundleVersion.DeCodeVersionFormatStr(www.downloadHandler.text);
                // When the stored build code differs from the shipped bundle version, a fresh
                // extraction runs. Otherwise the stored versionCode.txt is decoded instead.
                if (!ABundleVersion.bundleVersion.Equals(localBuildCode))
                {
                    // The whole raw folder is removed first, so no file from an older version
                    // stays behind.
                    System.IO.Directory.Delete(ABundleVersion.persistentAssetPath, true);
                    System.IO.Directory.CreateDirectory(ABundleVersion.persistentAssetPath);

                    url = ABundleUtil.GetPlaformURL(Application.streamingAssetsPath + "/raw/byte0.raw");
                    www = UnityEngine.Networking.UnityWebRequest.Get(url);
                    yield return www.SendWebRequest();
                    if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success && string.IsNullOrEmpty(www.error))
                    {
                        var infoByte = www.downloadHandler.data;
                        // byte0.raw is an LZMA stream. Each of its decompressed bytes is
                        // incremented by one, wrapping at 255, to give UTF-8 index text with one
                        // "name|length" line per file.
                        infoByte = ABundleUtil.DecompressBytes(infoByte);
                        for (int k = 0, lenk = infoByte.Length; k < lenk; k++)
                        {
                            infoByte[k] += 1;
                        }
                        var info = ABundleUtil.GetString(infoByte);
                        var fileArray = info.Split('\n');
                        int lostByteIndex = 0;
                        int lostByteLength = 0;
                        int currDownIndex = 1;
                        byte[] rawBytes = new byte[0];
                        // Files are laid end to end across byte1.raw, byte2.raw and so on.
                        // rawBytes holds the current chunk, lostByteIndex is the read position in
                        // it and lostByteLength is its size, so bytes left over from one file feed
                        // the start of the next.
                        for (int i = 0; i < fileArray.Length; i++)
                        {
                            // Lines may end with '\r' or carry spaces. Blank lines, and lines that
                            // do not split into exactly two fields on '|', are skipped.
                            string fileName_LenStr = fileArray[i].TrimEnd('\r').Trim(' ');
                            if (!string.IsNullOrEmpty(fileName_LenStr))
                            {
                                string[] fileName_lenArray = fileName_LenStr.Split('|');
                                if (fileName_lenArray.Length == 2)
                                {
                                    string fileName = fileName_lenArray[0];
                                    int sourceLength = int.Parse(fileName_lenArray[1]);
                                    byte[] currFileBytes = new byte[sourceLength];
                                    int fileByteIndex = 0;
                                    // 当前文件的长度
                                    while (fileByteIndex < sourceLength)
                                    {
                                        // 还需要读多少
                                        int needLength = sourceLength - fileByteIndex;
                                        // Leftover bytes of the current chunk are used first.
                                        if (lostByteLength > 0)
                                        {
                                            int copyLength = System.Math.Min((lostByteLength - lostByteIndex), needLength);
                                            Buffer.BlockCopy(rawBytes, lostByteIndex, currFileBytes, fileByteIndex, copyLength);
                                            lostByteIndex += copyLength;
                                            fileByteIndex += copyLength;
                                            needLength -= copyLength;
                                        }
                                        // When the leftover cannot cover the rest of the file, the
                                        // next numbered chunk is fetched.
                                        if ((lostByteLength - lostByteIndex) < needLength)
                                        {
                                            url = ABundleUtil.GetPlaformURL(Application.streamingAssetsPath + string.Format("/raw/byte{0}.raw", currDownIndex++));
                                            www = UnityEngine.Networking.UnityWebRequest.Get(url);
                                            yield return www.SendWebRequest();
                                            if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success && string.IsNullOrEmpty(www.error))
                                            {
                                                var newBS = new byte[www.downloadHandler.data.Length];
                                                Buffer.BlockCopy(www.downloadHandler.data, 0, newBS, 0, newBS.Length);
                                                var newBSLength = newBS.Length;
                                                // If the chunk is smaller than the need, all of it
                                                // is taken and no leftover is kept, and the loop
                                                // fetches again. Otherwise needLength bytes are
                                                // taken and the chunk becomes the new leftover, e.g.
                                                // a 100-byte need from a 300-byte chunk leaves index
                                                // 100 of length 300.
                                                if (newBSLength < needLength)
                                                {
                                                    Buffer.BlockCopy(newBS, 0, currFileBytes, fileByteIndex, newBSLength);
                                                    fileByteIndex += newBSLength;
                                                    lostByteIndex = 0;
                                                    lostByteLength = 0;
                                                }
                                                else
                                                {
                                                    Buffer.BlockCopy(newBS, 0, currFileBytes, fileByteIndex, needLength);
                                                    fileByteIndex += needLength;
                                                    rawBytes = newBS;
                                                    lostByteLength = newBS.Length;
                                                    lostByteIndex = needLength;
                                                }
                                            }
                                            else
                                            {
                                                ABundleVersion.LogError(www.error + " : " + www.url);
                                                aBundleAsset.CallStateEvent(ABundleStateEnum.error, www.error + " : " + www.url);
                                                // break leaves only the inner while loop. The
                                                // short-file check below then reports the error and
                                                // stops.
                                                break;
                                            }
                                        }
                                    }
                                    // The build code has not been written at this point, so the
                                    // next start repeats the extraction.
                                    if (fileByteIndex < sourceLength)
                                    {
                                        aBundleAsset.CallStateEvent(ABundleStateEnum.error, ABundleVersion.textConfig["fileDeCodeError"] + fileName + " , byteLengh = " + fileByteIndex.ToString());
                                        yield break;
                                    }
                                    else
                                    {
                                        // Only the first half of each file's bytes is incremented,
                                        // e.g. a 7-byte file has bytes 0 to 2 changed, since 7/2
                                        // is 3.
                                        for (int j = 0, len = currFileBytes.Length / 2; j < len; j++)
                                        {
                                            currFileBytes[j] += 1;
                                        }
                                        allFileNameList.Add(fileName);
                                        allFileBytesList.Add(currFileBytes);
                                    }
                                }
                            }
                        }
                        // Workers read lzmFileCount, so it must be set before they start.
                        lzmFileCount = allFileNameList.Count;
                        DecompressAllAssets();
                        // Progress is the fraction finished over total, e.g. 3 of 12 gives 0.25
                        // and "25%".
                        while (finishCount < lzmFileCount)
                        {
                            float process = (finishCount * 1f) / lzmFileCount;
                            aBundleAsset.CallStateEvent(ABundleStateEnum.updateProcess, ABundleVersion.textConfig["decompress"] + ((int)(process * 100f)).ToString() + "%", process);
                            yield return new WaitForEndOfFrame();
                        }
                        yield return new WaitForSeconds(0.1f);
                        // Errors are checked only after every file has been counted. The build
                        // code is written last, so an interrupted extraction repeats on the next
                        // start.
                        if (decompressError != null)
                        {
                            aBundleAsset.CallStateEvent(ABundleStateEnum.error, decompressError);
                            yield break;
                        }
                        // 解压完成
                        // 存储新版本配置
                        ABundleVersion.SaveVersion();
                        // 存储新版本资源号
                        ABundleUtil.WriteFileAllBytes(ABundleVersion.persistentAssetPath + "/buildCode.txt", ABundleUtil.GetBytes(ABundleVersion.bundleVersion));
                    }
                    else
                    {
                        aBundleAsset.CallStateEvent(ABundleStateEnum.error, www.error + " : " + www.url);
                        yield break;
                    }
                }
                else
                {
                    // 读取本地配置
                    ABundleVersion.DeCodeVersionFormatStr(ABundleUtil.LoadFileToText(ABundleVersion.persistentAssetPath + "/versionCode.txt"));
                }
            }
            else
            {
                aBundleAsset.CallStateEvent(ABundleStateEnum.error, ABundleVersion.textConfig["unkonwVersionFile"]);
                yield break;
            }
            // The buffered file bytes are released before the callback runs.
            allFileBytesList = null;
            allFileNameList = null;
            if (ev != null)
            {
                ev();
            }
        }



        /// <summary>
        /// Starts twice as many threads as logical processors, e.g. 8 on a 4-core device. Each
        /// thread loops until the index source runs out.
        /// </summary>
        private void DecompressAllAssets()
        {
            int threadCount = SystemInfo.processorCount * 2;
            for (int i = 0; i < threadCount; i++)
            {
                StartDecompressThread();
            }
        }

        /// <summary>
        /// Hands out each index once across all threads, then returns -1.
        /// </summary>
        private int GetLzmFileIndex()
        {
            lock (lockObject)
            {
                if (globalIndex >= lzmFileCount)
                {
                    return -1;
                }
                return globalIndex++;
            }
        }

        private void StartDecompressThread()
        {
            System.Threading.Thread t = new System.Threading.Thread(DecompressFile);
            t.Start();
        }

        /// <summary>
        /// Each worker decompresses its file and writes it under the raw folder by its listed name.
        /// An exception is recorded in decompressError and the worker moves on, so one bad file
        /// does not stop the others.
        /// </summary>
        private void DecompressFile()
        {
            int index = GetLzmFileIndex();
            while (index > -1)
            {
                string localPath = allFileNameList[index];
                try
                {
                    byte[] destBytes = ABundleUtil.DecompressBytes(allFileBytesList[index]);
                    ABundleUtil.WriteFileAllBytes(ABundleVersion.persistentAssetPath + "/" + localPath, destBytes);
                }
                catch (Exception e)
                {
                    decompressError = ABundleVersion.textConfig["fileDeCodeError"] + localPath + " , " + e.Message;
                }
                index = GetLzmFileIndex();
                System.Threading.Interlocked.Increment(ref finishCount);
            }
        }
    }
}
