/*
 * Exercises VHDX support in two ways: through the command-line convert tool run by Helpers.Run,
 * and through RawTool's header builders and readers called directly. The command-line tests write
 * random bytes into a TempDir, convert them and compare the bytes that come back. The header tests
 * check the layout arithmetic, that the payload is located by region offsets rather than by table
 * order, and that only a contiguous fixed image is accepted. These tests expect convert to name
 * its output after the input file with the new extension.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using FenvoTra.IO.Tools;
using FenvoTra.Raw.Tools;
using Xunit;

namespace Tests
{
    public class VhdxTests
    {
        private const int MiB = 1024 * 1024;

        [Fact]
        public void RawToVhdxAndBack()
        {
            using (TempDir dir = new TempDir())
            {
                // MiB + 512 is not a whole number of MiB, so the round trip must drop any padding
                // the VHDX adds and return exactly these bytes.
                byte[] raw = Helpers.Random(MiB + 512);
                File.WriteAllBytes(dir["disk.raw"], raw);

                Assert.DoesNotContain("ERROR", Helpers.Run("convert", "--in-path=" + dir["disk.raw"], "--out-format=vhdx"));
                Assert.DoesNotContain("ERROR", Helpers.Run("convert", "--in-path=" + dir["disk.vhdx"], "--out-path=" + dir["back.raw"]));

                Assert.Equal(raw, File.ReadAllBytes(dir["back.raw"]));
            }
        }

        [Fact]
        public void VhdToVhdxToVhdKeepsTheDisk()
        {
            using (TempDir dir = new TempDir())
            {
                byte[] raw = Helpers.Random(8192);
                File.WriteAllBytes(dir["disk.raw"], raw);
                Helpers.Run("convert", "--in-path=" + dir["disk.raw"], "--out-format=vhd");

                Helpers.Run("convert", "--in-path=" + dir["disk.vhd"], "--out-format=vhdx");
                // Deleting the first VHD makes the final assertion read the file written by the
                // VHDX-to-VHD step, not the earlier one.
                File.Delete(dir["disk.vhd"]);
                Helpers.Run("convert", "--in-path=" + dir["disk.vhdx"], "--out-format=vhd");

                // Only the first 8192 bytes are compared because the VHD file carries its footer
                // after the disk data.
                Assert.Equal(raw, File.ReadAllBytes(dir["disk.vhd"])[..8192]);
            }
        }

        [Fact]
        public void InPlaceRawToVhdxOnlyOneWay()
        {
            using (TempDir dir = new TempDir())
            {
                byte[] raw = Helpers.Random(3 * MiB);
                File.WriteAllBytes(dir["disk.raw"], raw);

                Helpers.Run("convert", "--in-path=" + dir["disk.raw"], "--out-format=vhdx", "--in-place");

                Assert.False(File.Exists(dir["disk.raw"]));
                using (FileStream vhdx = File.OpenRead(dir["disk.vhdx"]))
                using (Stream content = RawTool.GetFromVhdxStream(vhdx))
                {
                    byte[] read = new byte[raw.Length];
                    content.ReadExactly(read);
                    Assert.Equal(raw, read);
                }

                // In-place conversion is accepted only from raw to VHDX; both conversions out of
                // VHDX must be refused.
                Assert.Contains("ERROR: In place mode not supported", Helpers.Run("convert", "--in-path=" + dir["disk.vhdx"], "--out-format=raw", "--in-place"));
                Assert.Contains("ERROR: In place mode not supported", Helpers.Run("convert", "--in-path=" + dir["disk.vhdx"], "--out-format=vhd", "--in-place"));
            }
        }

        [Fact]
        public void PayloadFollowsTheLastRegionInWholeBlocks()
        {
            byte[] header = RawTool.CreateVhdxHeader(MiB + 1, out long append);

            // MiB + 1 bytes plus MiB - 1 appended fill exactly 2 MiB, so the payload ends on a
            // whole block, while the disk size is rounded up to the next 512-byte sector, MiB +
            // 512.
            Assert.Equal(MiB - 1, append);
            Assert.Equal(0, header.Length % MiB);
            DiscUtils.Vhdx.DiskImageFileInfo info = new DiscUtils.Vhdx.DiskImageFile(new MemoryStream(header)).Information;
            DiscUtils.Vhdx.RegionInfo last = info.RegionTable.Last();
            Assert.Equal(header.Length, last.FileOffset + last.Length);
            Assert.Equal(MiB + 512, info.DiskSize);
            Assert.Equal(MiB + 512, RawTool.GetRawSizeFromVhdxHeader(header, out long offset));
            Assert.Equal(header.Length, offset);
        }

        [Fact]
        public void RawCopyStartsAtThePayloadWhateverTheRegionOrder()
        {
            byte[] raw = Helpers.Random(4096);
            MemoryStream vhdx = new MemoryStream();
            using (Stream virtualVhdx = RawTool.GetVhdxStream(new MemoryStream(raw))) virtualVhdx.CopyTo(vhdx);
            byte[] file = vhdx.GetBuffer();
            // Both region tables list the BAT first and the metadata, which ends before the BAT, last.
            for (int table = 192 * 1024; table <= 256 * 1024; table += 64 * 1024)
            {
                // Swapping the 32-byte entries at offsets 16 and 48 puts the metadata first, so
                // the copy must locate the payload from where the regions end and not from the
                // last entry. Edits made through GetBuffer change the stream's own bytes.
                byte[] metadata = file[(table + 16)..(table + 48)];
                Array.Copy(file, table + 48, file, table + 16, 32);
                metadata.CopyTo(file, table + 48);
                // The checksum is CRC-32C over the whole 64 KiB table with its own field at offset
                // 4 counted as zero, stored complemented, so each edited table keeps a matching
                // checksum.
                uint crc = 0xFFFFFFFF;
                for (int i = 0; i < 64 * 1024; i += 4) crc = BitOperations.Crc32C(crc, i == 4 ? 0u : BitConverter.ToUInt32(file, table + i));
                BitConverter.GetBytes(~crc).CopyTo(file, table + 4);
            }
            MemoryStream back = new MemoryStream();

            RawTool.CreateFromVhdxStream(vhdx, back);

            Assert.Equal(raw, back.ToArray());
        }

        [Fact]
        public void OnlyAContiguousFixedVhdxIsRead()
        {
            // A plain raw stream must pass through GetRawStream at its full length rather than
            // being taken for VHDX.
            using (MemoryStream raw = new MemoryStream(Helpers.Random(4 * MiB)))
                Assert.Equal(4 * MiB, FileManager.GetRawStream(raw).Length);

            byte[] header = RawTool.CreateVhdxHeader(2 * MiB, out _);
            // The BAT's second payload entry: not present.
            header[3 * MiB + 8] = 0;

            // Validation reports the fault through the out exception instead of throwing, and the
            // message must mention contiguity.
            Assert.False(RawTool.IsVhdxHeaderValid(header, out Exception exception));
            Assert.Contains("contiguous", exception.Message);
        }
    }
}
