// Unity 引擎的替身（stubs/UnityEngine）：UnityWebRequest 在后台真实下载，http(s) 走 HttpClient，file:// 地址和普通路径读磁盘。
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
        }

        private static readonly HttpClient s_httpClient = new HttpClient();

        internal long m_totalBytes;

        public string url { get; private set; }
        public Uri uri
        {
            get { return new Uri(url, UriKind.RelativeOrAbsolute); }
        }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }
        public ulong downloadedBytes { get; private set; }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest { url = url, downloadHandler = new DownloadHandler() };
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { webRequest = this, m_task = Task.Run(Download) };
        }

        private async Task Download()
        {
            try
            {
                Stream stream;
                if (uri.IsAbsoluteUri && uri.Scheme.StartsWith("http"))
                {
                    var response = await s_httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    if (!response.IsSuccessStatusCode)
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                        return;
                    }
                    m_totalBytes = response.Content.Headers.ContentLength ?? 0;
                    stream = await response.Content.ReadAsStreamAsync();
                }
                else
                {
                    stream = File.OpenRead(uri.IsAbsoluteUri ? uri.LocalPath : url);
                    m_totalBytes = stream.Length;
                }
                var received = new MemoryStream();
                using (stream)
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        received.Write(buffer, 0, read);
                        downloadedBytes += (ulong)read;
                    }
                }
                downloadHandler.ReceiveData(received.ToArray());
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }

        public float progress
        {
            get
            {
                if (isDone)
                {
                    return 1f;
                }
                return webRequest.m_totalBytes > 0 ? (float)webRequest.downloadedBytes / webRequest.m_totalBytes : 0f;
            }
        }
    }

    /// <summary>
    /// 默认的下载处理：数据留在内存
    /// </summary>
    public class DownloadHandler
    {
        public byte[] data { get; private set; } = new byte[0];

        public string text
        {
            get { return Encoding.UTF8.GetString(data); }
        }

        internal virtual void ReceiveData(byte[] bytes)
        {
            data = bytes;
        }
    }

    /// <summary>
    /// 下载到文件
    /// </summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        private string m_path;

        public DownloadHandlerFile(string path)
        {
            m_path = path;
        }

        /// <summary>
        /// The file is written in one piece only after the whole body has been read into memory.
        /// Unity's DownloadHandlerFile writes chunks to disk as they arrive.
        /// </summary>
        internal override void ReceiveData(byte[] bytes)
        {
            File.WriteAllBytes(m_path, bytes);
        }
    }
}
