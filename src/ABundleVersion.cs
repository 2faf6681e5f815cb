/*
 * Holds the hot-update configuration as static state shared by the loader classes: paths, debug
 * and development switches, the bundles that go through a decode step, and the version fields.
 * DeCodeVersionFormatStr fills the version fields from one pipe-separated string and derives the
 * server URLs from them. GetVersionFormatStr builds that string again in the same field order, and
 * SaveVersion writes it under persistentAssetPath. Log and LogError send messages to the Unity
 * console, and Log is gated by isDebug.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace ABundle
{

    public class ABundleVersion
    {
        /// <summary>
        /// Display texts keyed by message id; the requipDownLoad entry carries a {0} format
        /// placeholder.
        /// </summary>
        public static Dictionary<string, string> textConfig = new Dictionary<string, string>
        {
            {"checkUpdate", "检查本地版本"},
            {"fileDeCodeError", "文件解析发生错误: "},
            {"decompress", "解压资源："},
            {"unkonwVersionFile", "客户端不存在版本文件"},
            {"checkServerVer", "检查服务器版本"},
            {"verfyLocalAsset", "校验本地资源文件"},
            {"downAssetFile", "下载资源文件："},
            {"errorAssetUrl", "服务器CDN资源地址请求错误："},
            {"notNetwork", "没有网络"},
            {"requipDownLoad", "需要更新{0}M文件，是否继续？"}
        };

        /// <summary>
        /// Used in place of AssetBundle.LoadAsset when development is true. AssetObject passes it
        /// the bundle name, asset path and type, so it must be set before any asset is loaded in
        /// that mode.
        /// </summary>
        public delegate UnityEngine.Object LoadObjectByEditor(string path, string assetName, System.Type type);
        public static LoadObjectByEditor loadObjectByEditor = null;


        /// <summary>
        ///     需要加密的资源包，比如一些lua文件。
        /// </summary>
        public static List<string> encodeBundleSet = new List<string>
        {
            "DirPack/LuaScript",

        };


        public static System.Action<string, System.Action<bool>> confimCancelEvent = null;

        /// <summary>
        ///     有的情况该模式下依旧是使用本地资源.网络请求资源
        /// </summary>
        public static bool development = false;

        /// <summary>
        ///     可写目录
        /// </summary>
        public static string persistentDataPath = "";
        /// <summary>
        /// BundleHandler puts this directory in front of every bundle name to find the local file,
        /// and SaveVersion writes versionCode.txt here.
        /// </summary>
        internal static string persistentAssetPath = "";
        internal static string persistentDataTempPath = "";

        /// <summary>
        /// Filled from the version string. When true, BundleHandler reads every bundle into memory
        /// and decodes it with ABundleUtil.BytesToDnCode, not only the names listed in
        /// encodeBundleSet.
        /// </summary>
        public static bool isUseMemoryEnCodeModel = false;

        //调试模式
        public static bool isDebug = false;

        /// <summary>
        /// Name of the bundle that BundleManager.InitManifest loads to read the
        /// AssetBundleManifest.
        /// </summary>
        public static string rawInfo = "rawInfo";
        public static string version = "";

        public static string bundleVersion = "";

        public static string buildPlaform = "";
        public static string buildTarget = "";

        public static string versionFileMD5 = "";

        public static string cdnServerUrl = "";


        public static string serverPlaformUrl = "";
        public static string serverAssetUrl = "";

        /// <summary>
		/// 解析出版本信息
		/// </summary>
		/// <param name="info"></param>
		public static void DeCodeVersionFormatStr(string info)
        {
            // Null or empty input leaves every version field and URL unchanged.
            if (string.IsNullOrEmpty(info))
            {
                return;
            }
            info = ABundleUtil.StringToDeCode(info);
            // Expects at least seven '|'-separated fields in the order GetVersionFormatStr writes
            // them. Fewer fields throw IndexOutOfRangeException, and a '|' inside any field shifts
            // every later index.
            string[] ar = info.Split('|');

            version = ar[0];
            bundleVersion = ar[1];
            buildPlaform = ar[2];
            buildTarget = ar[3];
            versionFileMD5 = ar[4];
            cdnServerUrl = ar[5];
            // bool.Parse accepts the True or False text written by bool.ToString and throws
            // FormatException on anything else.
            isUseMemoryEnCodeModel = bool.Parse(ar[6]);
            // Only one trailing slash is removed. Example: cdnServerUrl root/, platform P, target
            // T and bundle version 3 give serverPlaformUrl root/P/T/3 and serverAssetUrl
            // root/P/T/3/assets.
            if (cdnServerUrl.EndsWith("/"))
            {
                cdnServerUrl = cdnServerUrl.Remove(cdnServerUrl.Length - 1);
            }
            serverPlaformUrl = cdnServerUrl + "/" + buildPlaform + "/" + buildTarget + "/" + bundleVersion;
            serverAssetUrl = serverPlaformUrl + "/assets";
        }

        /// <summary>
        /// 格式化版本字符串
        /// </summary>
        /// <returns></returns>
        public static string GetVersionFormatStr(string version, string bundleVersion, string buildPlaform, string buildTarget, string versionFileMD5, string cdnServerUrl, bool isUseMemoryEnCodeModel)
        {
            // The field order here must match the indices that DeCodeVersionFormatStr reads back.
            string s = version + "|" + bundleVersion + "|" + buildPlaform + "|" + buildTarget + "|" + versionFileMD5 + "|" + cdnServerUrl + "|" + isUseMemoryEnCodeModel.ToString();
            return ABundleUtil.StringToEnCode(s);
        }

        /// <summary>
        /// 更新成功后保存版本信息
        /// </summary>
        public static void SaveVersion()
        {
            // Saves whatever the static fields hold at call time, including a cdnServerUrl whose
            // trailing slash was already stripped.
            var bys = ABundleUtil.GetBytes(GetVersionFormatStr(ABundleVersion.version, bundleVersion, buildPlaform, buildTarget, versionFileMD5, cdnServerUrl, isUseMemoryEnCodeModel));
            ABundleUtil.WriteFileAllBytes(persistentAssetPath + "/versionCode.txt", bys);
        }

        public static void Log(System.Object o)
        {
            // Messages are dropped unless isDebug is set, while LogError below always writes.
            if (!isDebug)
            {
                return;
            }
            UnityEngine.Debug.Log(o.ToString());
        }
        public static void LogError(System.Object o)
        {
            UnityEngine.Debug.LogError(o.ToString());
        }




    }


    public enum ABundleStateEnum
    {
        /// <summary>
        /// 更新出错
        /// </summary>
        error,
        /// <summary>
		/// 更新进度回调
		/// </summary>
		updateProcess,
        /// <summary>
        /// 整包更新
        /// </summary>
        downNewClient,
        /// <summary>
        /// 完成了
        /// </summary>
        finish,
    }

}
