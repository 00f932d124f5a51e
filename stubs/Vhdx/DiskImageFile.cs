// Replacement for DiscUtils.Vhdx.DiskImageFile and its information, which no package serves: the
// one reader of a fixed VHDX that Utils and DiskFactory share.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiscUtils.Vhdx
{
    public class RegionInfo
    {
        public Guid Guid { get; internal set; }
        public long FileOffset { get; internal set; }
        public long Length { get; internal set; }
    }

    public class DiskImageFile
    {
        public DiskImageFile(Stream stream)
        {
            Information = new DiskImageFileInfo(stream);
        }

        public DiskImageFileInfo Information { get; private set; }
    }

    public class DiskImageFileInfo
    {
        private readonly List<RegionInfo> _regions = new List<RegionInfo>();

        public long DiskSize { get; private set; }

        /// <summary>
        /// The regions in the order the region table lists them.
        /// </summary>
        public IEnumerable<RegionInfo> RegionTable { get { return _regions; } }

        /// <summary>
        /// File offset of the first payload block, where the disk's bytes start.
        /// </summary>
        internal long RawOffset { get; private set; }

        private static byte[] readAt(Stream stream, long offset, int count)
        {
            byte[] result = new byte[count];
            stream.Position = offset;
            stream.ReadExactly(result, 0, count);
            return result;
        }

        private static bool isValid(byte[] data, string signature)
        {
            return Encoding.ASCII.GetString(data, 0, 4) == signature && BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)) == Utils.Checksum(data, 0, data.Length);
        }

        /// <summary>
        /// The first valid one of the two copies of a structure.
        /// </summary>
        private static byte[] readValid(Stream stream, long offset, int size, string signature)
        {
            byte[] first = readAt(stream, offset, size);
            if (isValid(first, signature)) return first;
            byte[] second = readAt(stream, offset + Utils.TABLE_SIZE, size);
            if (isValid(second, signature)) return second;
            throw new IOException("VHDX has no valid '" + signature + "' structure");
        }

        internal DiskImageFileInfo(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream), "Content stream is null");
            if (stream.Length < Utils.REGION_TABLE1_OFFSET + 2 * Utils.TABLE_SIZE || Encoding.ASCII.GetString(readAt(stream, 0, 8)) != "vhdxfile")
                throw new IOException("Not a VHDX file");

            // Nothing is read from the headers: one of them must be valid.
            readValid(stream, Utils.HEADER1_OFFSET, Utils.HEADER_SIZE, "head");
            byte[] table = readValid(stream, Utils.REGION_TABLE1_OFFSET, Utils.TABLE_SIZE, "regi");

            RegionInfo bat = null, metadata = null;
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(8));
            for (int i = 0; i < count && 16 + (i + 1) * 32 <= table.Length; i++)
            {
                int at = 16 + i * 32;
                RegionInfo region = new RegionInfo()
                {
                    Guid = new Guid(table.AsSpan(at, 16)),
                    FileOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(at + 16)),
                    Length = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(at + 24))
                };
                _regions.Add(region);
                if (region.Guid == Utils.BAT_REGION) bat = region;
                else if (region.Guid == Utils.METADATA_REGION) metadata = region;
            }
            if (bat == null || metadata == null) throw new IOException("VHDX region table has no BAT or metadata region");

            byte[] meta = readAt(stream, metadata.FileOffset, (int)metadata.Length);
            if (Encoding.ASCII.GetString(meta, 0, 8) != "metadata") throw new IOException("VHDX has no metadata table");
            long blockSize = 0, sectorSize = 0;
            uint flags = 0;
            int entries = BinaryPrimitives.ReadUInt16LittleEndian(meta.AsSpan(10));
            for (int i = 0; i < entries; i++)
            {
                int at = 32 + i * 32;
                Guid item = new Guid(meta.AsSpan(at, 16));
                Span<byte> data = meta.AsSpan((int)BinaryPrimitives.ReadUInt32LittleEndian(meta.AsSpan(at + 16)));
                if (item == Utils.FILE_PARAMETERS)
                {
                    blockSize = BinaryPrimitives.ReadUInt32LittleEndian(data);
                    flags = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4));
                }
                else if (item == Utils.VIRTUAL_DISK_SIZE) DiskSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(data);
                else if (item == Utils.LOGICAL_SECTOR_SIZE) sectorSize = BinaryPrimitives.ReadUInt32LittleEndian(data);
            }
            if (blockSize == 0 || sectorSize == 0) throw new IOException("VHDX metadata has no block size or logical sector size");
            // A parent flag makes this stub throw, whereas DiscUtils opens a differencing VHDX
            // together with its parent.
            if ((flags & 2) != 0) throw new IOException("Differencing VHDX is not supported: the disk has a parent");

            long blocks = (DiskSize + blockSize - 1) / blockSize;
            long chunkRatio = Utils.ChunkRatio(blockSize, sectorSize);
            byte[] entriesBat = readAt(stream, bat.FileOffset, (int)bat.Length);
            // Every block has to be fully present and directly follow the previous one in the
            // file. DiscUtils also reads dynamic VHDX files with absent or scattered blocks, and
            // those throw here.
            for (long block = 0; block < blocks; block++)
            {
                ulong entry = BinaryPrimitives.ReadUInt64LittleEndian(entriesBat.AsSpan((int)((block + block / chunkRatio) * 8)));
                long offset = (long)(entry >> 20) * Utils.MiB;
                if (block == 0) RawOffset = offset;
                if ((entry & 7) != Utils.STATE_FULLY_PRESENT || offset != RawOffset + block * blockSize)
                    throw new IOException("VHDX payload is not one contiguous run of fully present blocks: dynamic or differencing VHDX is not supported");
            }
        }
    }
}
