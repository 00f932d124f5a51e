/*
 * Checks the VMDK descriptors that create-vmdk and RawTool write for raw, VHD and VHDX images: the
 * flat extent line, the create type, the adapter mapping, and that errors leave files untouched.
 * The extent helper pulls the single RW line out of a descriptor so tests can compare it whole.
 */
using System.IO;
using System.Text;
using FenvoTra.Raw.Tools;
using Xunit;

namespace Tests
{
    public class VmdkTests
    {
        /// <summary>
        /// Returns the first line beginning with RW, or null when the descriptor has none.
        /// </summary>
        private static string extent(byte[] descriptor)
        {
            foreach (string line in Encoding.UTF8.GetString(descriptor).Split('\n'))
                if (line.StartsWith("RW ")) return line;
            return null;
        }

        [Fact]
        public void DescriptorBesideTheRawImage()
        {
            using (TempDir dir = new TempDir())
            {
                File.WriteAllBytes(dir["disk.raw"], new byte[4096]);

                Assert.DoesNotContain("ERROR", Helpers.Run("create-vmdk", "--image-path=" + dir["disk.raw"]));

                string descriptor = File.ReadAllText(dir["disk.vmdk"]);
                // 4096 bytes are 8 sectors of 512, and the extent names the image by file name
                // alone, starting at offset 0.
                Assert.Contains("RW 8 FLAT \"disk.raw\" 0\n", descriptor);
                Assert.Contains("createType=\"monolithicFlat\"", descriptor);
                Assert.Contains("ddb.adapterType = \"ide\"", descriptor);
            }
        }

        [Fact]
        public void ExtentCoversTheDiskBytesOfEachFormat()
        {
            using (MemoryStream vhd = new MemoryStream())
            {
                vhd.Write(new byte[4096]);
                vhd.Write(RawTool.CreateVhdFooter(4096, out _));
                // The VHD data precedes its footer, so the extent starts at sector 0 and spans
                // only the 4096 disk bytes, not the footer.
                Assert.Equal("RW 8 FLAT \"d.vhd\" 0", extent(RawTool.CreateVmdkDescriptionForVhd(vhd, "d.vhd", null)));
            }

            byte[] header = RawTool.CreateVhdxHeader(4096, out long append);
            using (MemoryStream vhdx = new MemoryStream())
            {
                vhdx.Write(header);
                vhdx.Write(new byte[4096 + append]);
                // For VHDX the extent starts after the header, header.Length / 512 sectors in, and
                // still spans 8 sectors even though the stream also holds the appended padding.
                Assert.Equal("RW 8 FLAT \"d.vhdx\" " + header.Length / 512, extent(RawTool.CreateVmdkDescriptionForVhdx(vhdx, "d.vhdx", null)));
            }
        }

        [Fact]
        public void OnlyScsiMapsToLsiLogic()
        {
            // Uppercase SCSI still yields lsilogic, while sata gets ide.
            Assert.Contains("ddb.adapterType = \"lsilogic\"", Encoding.UTF8.GetString(RawTool.CreateVmdkDescription("d.raw", 512, 0, "SCSI")));
            Assert.Contains("ddb.adapterType = \"ide\"", Encoding.UTF8.GetString(RawTool.CreateVmdkDescription("d.raw", 512, 0, "sata")));
        }

        [Fact]
        public void ErrorsWriteNothing()
        {
            using (TempDir dir = new TempDir())
            {
                File.WriteAllBytes(dir["disk.raw"], new byte[512]);
                File.WriteAllBytes(dir["disk.iso"], new byte[512]);
                File.WriteAllText(dir["taken.vmdk"], "x");

                Assert.Contains("ERROR: VMDK path already exists", Helpers.Run("create-vmdk", "--image-path=" + dir["disk.raw"], "--vmdk-path=" + dir["taken.vmdk"]));
                Assert.Contains("ERROR: Image path does not exist", Helpers.Run("create-vmdk", "--image-path=" + dir["none.raw"]));
                Assert.Contains("ERROR: Image format not supported for extension: .iso", Helpers.Run("create-vmdk", "--image-path=" + dir["disk.iso"]));

                // The existing file keeps its content, and none of the failed runs leaves a
                // descriptor behind.
                Assert.Equal("x", File.ReadAllText(dir["taken.vmdk"]));
                Assert.False(File.Exists(dir["none.vmdk"]) || File.Exists(dir["disk.vmdk"]));
            }
        }
    }
}
