/*
 * Unit tests for static helpers in ABundleUtil and ABundleVersion: an LZMA round trip plus reading
 * a fixed LZMA-alone vector, string encoding and the version string format, byte encoding limited
 * to a leading block, and bundle name and path helpers. They need no temp files or FrameLoop.
 */
using System;
using System.Linq;
using ABundle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ABundle.Tests
{
    // 第 11 项：ABundleUtil 和 ABundleVersion 的公开工具
    public class UtilTests
    {
        [Fact]
        public void LzmaRoundTripsAndReadsAStandardLzmaAloneStream()
        {
            // The repeated text compresses well, so the compressed form must come out shorter.
            var input = ABundleUtil.GetBytes(string.Concat(Enumerable.Repeat("prefabshero,0a1b2c,12;", 200)));
            // A copy is passed so input stays the reference for the equality check even if
            // CompressionBytes writes into its argument.
            var compressed = ABundleUtil.CompressionBytes((byte[])input.Clone());
            Assert.True(compressed.Length < input.Length);
            Assert.Equal(input, ABundleUtil.DecompressBytes(compressed));

            // python3: lzma.compress(data, format=lzma.FORMAT_ALONE)，长度字段改为真实长度
            var standard = Convert.FromBase64String("XQAAgAAuAAAAAAAAAAAgkIsccKcFS+qHp10SD0UYD7a67vt+is245ru6uTrYl7j7n///bAQAAA==");
            // The fixed vector checks that DecompressBytes reads a stream made by another encoder,
            // not only its own output.
            Assert.Equal("ABundle LZMA vector: hello hello hello hello!\n", ABundleUtil.GetString(ABundleUtil.DecompressBytes(standard)));
        }

        [Fact]
        public void StringCodeAndVersionFormatRoundTrip()
        {
            Assert.NotEqual("1.0|abc", ABundleUtil.StringToEnCode("1.0|abc"));
            Assert.Equal("1.0|abc", ABundleUtil.StringToDeCode(ABundleUtil.StringToEnCode("1.0|abc")));

            ABundleVersion.DeCodeVersionFormatStr(ABundleVersion.GetVersionFormatStr("1.0", "7", "Android", "Release", "md5x", "http://127.0.0.1:8000/", true));
            Assert.Equal("1.0", ABundleVersion.version);
            Assert.Equal("7", ABundleVersion.bundleVersion);
            Assert.Equal("md5x", ABundleVersion.versionFileMD5);
            Assert.True(ABundleVersion.isUseMemoryEnCodeModel);
            // The trailing slash on the base is dropped, and the other URLs are built as
            // base/platform/mode/bundleVersion, then /assets.
            Assert.Equal("http://127.0.0.1:8000", ABundleVersion.cdnServerUrl);
            Assert.Equal("http://127.0.0.1:8000/Android/Release/7", ABundleVersion.serverPlaformUrl);
            Assert.Equal("http://127.0.0.1:8000/Android/Release/7/assets", ABundleVersion.serverAssetUrl);
            // This static is not reset by ABundleTestBase, so it is cleared here.
            ABundleVersion.isUseMemoryEnCodeModel = false;
        }

        [Fact]
        public void BytesCodeChangesOnlyTheFirst500Bytes()
        {
            // i * 7 % 251 gives varied bytes over 1200 positions.
            var source = Enumerable.Range(0, 1200).Select(i => (byte)(i * 7 % 251)).ToArray();
            var encoded = ABundleUtil.BytesToEnCode((byte[])source.Clone());
            Assert.NotEqual(source.Take(500), encoded.Take(500));
            // Equality from index 499 on, together with a difference in the first 500 bytes, puts
            // every change in indices 0 to 498; BytesToDnCode must undo it.
            Assert.Equal(source.Skip(499), encoded.Skip(499));
            Assert.Equal(source, ABundleUtil.BytesToDnCode(encoded));
        }

        [Fact]
        public void BundleNameAndPathHelpers()
        {
            // Bundle names lowercase the path and drop '/' and '.', which gives the keys used in
            // Bundles(); a path with no slash returns the whole string from both helpers.
            Assert.Equal("prefabshero", ABundleUtil.ToStringEecode("Prefabs/Hero"));
            Assert.Equal("filepackcfgatxt", ABundleUtil.ToStringEecode("FilePack/Cfg/a.txt"));
            Assert.Equal("Prefabs/Hero", ABundleUtil.GetDirectoryName("Prefabs/Hero/Hero"));
            Assert.Equal("Hero", ABundleUtil.GetFileName("Prefabs/Hero/Hero"));
            Assert.Equal("Hero", ABundleUtil.GetDirectoryName("Hero"));
            Assert.Equal("Hero", ABundleUtil.GetFileName("Hero"));
        }
    }
}
