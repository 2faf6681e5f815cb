// LZMA SDK 的替代品（stubs/SevenZip）：不是 LZMA SDK 的代码，只有 ABundleUtil 调用的成员，压缩和解压都交给 NuGet 的 SharpCompress。
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    /// <summary>
    /// LZMA 解码：SharpCompress 的解码器已经有 SetDecoderProperties 和 Code
    /// </summary>
    public class Decoder : SharpCompress.Compressors.LZMA.Decoder
    {
    }

    /// <summary>
    /// LZMA 编码：先写出 5 字节属性，再写出压缩流（不含长度，长度由调用方写）
    /// </summary>
    public class Encoder
    {
        private MemoryStream m_coded = new MemoryStream();
        private LzmaStream m_lzmaStream;

        public Encoder()
        {
            m_lzmaStream = new LzmaStream(new LzmaEncoderProperties(), false, m_coded);
        }

        public void WriteCoderProperties(Stream outStream)
        {
            outStream.Write(m_lzmaStream.Properties, 0, m_lzmaStream.Properties.Length);
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            inStream.CopyTo(m_lzmaStream);
            m_lzmaStream.Dispose();
            var coded = m_coded.ToArray();
            outStream.Write(coded, 0, coded.Length);
        }
    }
}
