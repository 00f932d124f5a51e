/*
 * Drives the convert command end to end through Helpers.Run inside temporary folders. It covers
 * raw to VHD and back, in-place renaming, undoing a failed in-place run, and the error text for
 * bad formats and taken output paths. It also calls FileManager, RawTool and Converter directly to
 * check default output paths, VHD footer validation, how much of a stream counts as raw, and that
 * progress ends at the full size.
 */
using System.IO;
using System.Text;
using FenvoTra.IO.Listener;
using FenvoTra.IO.Tools;
using FenvoTra.Raw.Tools;
using Xunit;

namespace Tests
{
    public class ConvertTests
    {
        /// <summary>
        /// Keeps only the most recent percent it was given, so a test can check that progress
        /// finished at 100.
        /// </summary>
        private class LastPercent : AProgressListener
        {
            public byte Last;

            public LastPercent() : base(0)
            {
            }

            protected override void Updated(long transferred, long size, byte percent)
            {
                Last = percent;
            }
        }

        [Fact]
        public void RawToVhdAndBack()
        {
            using (TempDir dir = new TempDir())
            {
                // 1000 is not a multiple of 512, so the VHD output needs padding before its
                // footer.
                byte[] raw = Helpers.Random(1000);
                File.WriteAllBytes(dir["disk.raw"], raw);

                string output = Helpers.Run("convert", "--in-path=" + dir["disk.raw"], "--out-format=vhd");

                Assert.DoesNotContain("ERROR", output);
                Assert.Contains("100%", output);
                // Worked size: 1000 bytes round up to two 512-byte sectors, 1024, and the 512-byte
                // footer brings the file to 1536.
                byte[] vhd = File.ReadAllBytes(dir["disk.vhd"]);
                // Content, padding to a whole sector, then the footer.
                Assert.Equal(1024 + 512, vhd.Length);
                Assert.Equal(raw, vhd[..1000]);
                Assert.All(vhd[1000..1024], b => Assert.Equal(0, b));
                // The footer begins with the VHD cookie, right after the padded content.
                Assert.Equal("conectix", Encoding.ASCII.GetString(vhd, 1024, 8));

                Helpers.Run("convert", "--in-path=" + dir["disk.vhd"], "--out-path=" + dir["back.raw"]);

                // Converting back removes only the footer, so the zero padding stays and the raw
                // file is 1024 bytes rather than the original 1000.
                Assert.Equal(vhd[..1024], File.ReadAllBytes(dir["back.raw"]));
            }
        }

        [Fact]
        public void InPlaceRenamesAndRewritesTheSameFile()
        {
            using (TempDir dir = new TempDir())
            {
                byte[] raw = Helpers.Random(2048);
                File.WriteAllBytes(dir["disk.raw"], raw);

                // 2048 is exactly four sectors, so no padding is added and the file grows by just
                // the 512-byte footer.
                Helpers.Run("convert", "--in-path=" + dir["disk.raw"], "--out-format=vhd", "--in-place");

                Assert.False(File.Exists(dir["disk.raw"]));
                Assert.Equal(2048 + 512, new FileInfo(dir["disk.vhd"]).Length);

                // Because the in-place VHD carried no padding, the round trip gives back exactly
                // the original bytes.
                Helpers.Run("convert", "--in-path=" + dir["disk.vhd"], "--out-format=raw", "--in-place");

                Assert.False(File.Exists(dir["disk.vhd"]));
                Assert.Equal(raw, File.ReadAllBytes(dir["disk.raw"]));
            }
        }

        [Fact]
        public void FailedInPlaceConversionRenamesBackAndReportsTheError()
        {
            using (TempDir dir = new TempDir())
            {
                // Random bytes have no valid footer at their end, so an in-place conversion to raw
                // must fail.
                File.WriteAllBytes(dir["bad.vhd"], Helpers.Random(4096));

                string output = Helpers.Run("convert", "--in-path=" + dir["bad.vhd"], "--out-format=raw", "--in-place");

                Assert.Contains("ERROR:", output);
                Assert.True(File.Exists(dir["bad.vhd"]));
                // After the failure the renamed file has to be back under its old name, and no raw
                // output may be left behind.
                Assert.False(File.Exists(dir["bad.raw"]));
            }
        }

        [Fact]
        public void FormatsAndOutputPathAreChecked()
        {
            using (TempDir dir = new TempDir())
            {
                File.WriteAllBytes(dir["disk.img"], Helpers.Random(512));
                File.WriteAllBytes(dir["taken.vhd"], new byte[1]);

                // "RAW" and ".raw" resolve to the same format, so letter case and a leading dot
                // are both ignored.
                Assert.Contains("ERROR: Output and input formats are the same: Raw", Helpers.Run("convert", "--in-path=" + dir["disk.img"], "--in-format=RAW", "--out-format=.raw"));
                // The .img extension names no known format, so --in-format is needed for this
                // file.
                Assert.Contains("ERROR: Unknown input image format", Helpers.Run("convert", "--in-path=" + dir["disk.img"], "--out-format=vhd"));
                Assert.Contains("ERROR: Unknown output image format for extension: iso", Helpers.Run("convert", "--in-path=" + dir["disk.img"], "--in-format=raw", "--out-format=iso"));
                // Without an output format or an output path there is nothing to derive the target
                // from.
                Assert.Contains("ERROR: You must specify output format", Helpers.Run("convert", "--in-path=" + dir["disk.img"], "--in-format=raw"));
                Assert.Contains("ERROR: VHD path already exists", Helpers.Run("convert", "--in-path=" + dir["disk.img"], "--in-format=raw", "--out-path=" + dir["taken.vhd"]));
                // The existing file still holds its single byte, which shows it was not
                // overwritten.
                Assert.Equal(1, new FileInfo(dir["taken.vhd"]).Length);
            }
        }

        [Fact]
        public void DefaultPathKeepsTheFolder()
        {
            // Only the extension changes and the folder is kept. The extension may be given with
            // or without its dot.
            Assert.Equal(Path.Combine("images", "disk.vhd"), FileManager.GetPathWithExtension(Path.Combine("images", "disk.raw"), "vhd"));
            Assert.Equal("disk.vhd", FileManager.GetPathWithExtension("disk.raw", ".vhd"));
        }

        [Fact]
        public void OnlyAValidFixedFooterMakesAVhd()
        {
            // 4096 is a whole number of sectors, so no padding is reported.
            byte[] footer = RawTool.CreateVhdFooter(4096, out long append);
            Assert.Equal(0, append);
            Assert.True(RawTool.IsVhdFooterValid(footer, out _));

            byte[] badChecksum = (byte[])footer.Clone();
            // Changing any byte of the footer must make the stored checksum disagree.
            badChecksum[68] ^= 1;
            Assert.False(RawTool.IsVhdFooterValid(badChecksum, out _));

            // A raw stream whose end is not a footer is taken whole.
            using (MemoryStream raw = new MemoryStream(Helpers.Random(4096)))
                Assert.Equal(4096, FileManager.GetRawStream(raw).Length);
            // With a valid footer at the end, the 512 footer bytes are cut off and only the 4096
            // content bytes remain.
            using (MemoryStream vhd = new MemoryStream())
            {
                vhd.Write(new byte[4096]);
                vhd.Write(footer);
                Assert.Equal(4096, FileManager.GetRawStream(vhd).Length);
            }
        }

        [Fact]
        public void ProgressReachesTheWholeSize()
        {
            using (TempDir dir = new TempDir())
            {
                File.WriteAllBytes(dir["disk.raw"], Helpers.Random(200000));
                LastPercent listener = new LastPercent();

                // Called directly instead of through Main so that the listener can be handed in.
                Converter.ConvertRawToVhd(dir["disk.raw"], null, false, listener);

                Assert.Equal(100, listener.Last);
                // The final update must report every byte as transferred, not only 100 percent.
                Assert.Equal(listener.Size, listener.Transferred);
            }
        }
    }
}
