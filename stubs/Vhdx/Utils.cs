// Replacement for the parts of DiscUtils.Vhdx that the code calls, which no package serves: the
// metadata of a fixed VHDX whose payload is one run of blocks stored one after the other, written
// before the disk's bytes and read back from such a file (ours or another tool's).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Text;

namespace DiscUtils.Vhdx
{
    public static class Utils
    {
        internal const int MiB = 1024 * 1024;
        internal const int HEADER_SIZE = 4 * 1024;
        internal const int TABLE_SIZE = 64 * 1024;
        internal const int HEADER1_OFFSET = 64 * 1024;
        internal const int REGION_TABLE1_OFFSET = 192 * 1024;
        internal const uint STATE_FULLY_PRESENT = 6;
        internal static readonly Guid BAT_REGION = new Guid("2DC27766-F623-4200-9D64-115E9BFD4A08");
        internal static readonly Guid METADATA_REGION = new Guid("8B7CA206-4790-4B9A-B8FE-575F050F886E");
        internal static readonly Guid FILE_PARAMETERS = new Guid("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
        internal static readonly Guid VIRTUAL_DISK_SIZE = new Guid("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
        internal static readonly Guid VIRTUAL_DISK_ID = new Guid("BECA12AB-B2E6-4523-93EF-C309E000C746");
        internal static readonly Guid LOGICAL_SECTOR_SIZE = new Guid("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
        internal static readonly Guid PHYSICAL_SECTOR_SIZE = new Guid("CDA348C7-445D-4471-9CC9-E9885251C556");

        private const int BLOCK_SIZE = MiB;
        private const int SECTOR_SIZE = 512;
        private const int LOG_OFFSET = MiB;
        private const int METADATA_OFFSET = 2 * MiB;
        private const int BAT_OFFSET = 3 * MiB;

        /// <summary>
        /// CRC-32C of a structure with its checksum field (at offset 4) taken as zero.
        /// </summary>
        internal static uint Checksum(byte[] data, int offset, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i += 4)
                crc = BitOperations.Crc32C(crc, i == 4 ? 0u : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + i)));
            return ~crc;
        }

        internal static long ChunkRatio(long blockSize, long logicalSectorSize)
        {
            return (1L << 23) * logicalSectorSize / blockSize;
        }

        private static void putAscii(byte[] data, int offset, string text)
        {
            Encoding.ASCII.GetBytes(text).CopyTo(data, offset);
        }

        private static void putChecksum(byte[] data, int offset, int length)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset + 4), Checksum(data, offset, length));
        }

        /// <summary>
        /// Everything of a fixed VHDX before the disk's bytes: header section, log, metadata and
        /// BAT regions. The payload starts right after the BAT, the last region in the table, and
        /// appendToContent pads the content to whole 1 MiB blocks.
        /// </summary>
        public static byte[] CreateHeaderForRawContent(long contentSize, out long appendToContent)
        {
            long diskSize = (contentSize + SECTOR_SIZE - 1) / SECTOR_SIZE * SECTOR_SIZE;
            long blocks = (diskSize + BLOCK_SIZE - 1) / BLOCK_SIZE;
            appendToContent = blocks * BLOCK_SIZE - contentSize;

            long chunkRatio = ChunkRatio(BLOCK_SIZE, SECTOR_SIZE);
            long entries = blocks == 0 ? 0 : blocks + (blocks - 1) / chunkRatio;
            int batLength = (int)Math.Max(MiB, (entries * 8 + MiB - 1) / MiB * MiB);
            int payloadOffset = BAT_OFFSET + batLength;
            byte[] result = new byte[payloadOffset];

            putAscii(result, 0, "vhdxfile");

            byte[] fileWrite = Guid.NewGuid().ToByteArray(), dataWrite = Guid.NewGuid().ToByteArray();
            for (int i = 0; i < 2; i++)
            {
                int at = HEADER1_OFFSET + i * TABLE_SIZE;
                putAscii(result, at, "head");
                BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(at + 8), (ulong)(i + 1));
                fileWrite.CopyTo(result, at + 16);
                dataWrite.CopyTo(result, at + 32);
                BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(at + 66), 1);
                BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(at + 68), MiB);
                BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(at + 72), LOG_OFFSET);
                putChecksum(result, at, HEADER_SIZE);
            }

            for (int i = 0; i < 2; i++)
            {
                int at = REGION_TABLE1_OFFSET + i * TABLE_SIZE;
                putAscii(result, at, "regi");
                BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(at + 8), 2);
                putRegion(result, at + 16, METADATA_REGION, METADATA_OFFSET, MiB);
                putRegion(result, at + 48, BAT_REGION, BAT_OFFSET, batLength);
                putChecksum(result, at, TABLE_SIZE);
            }

            int meta = METADATA_OFFSET;
            putAscii(result, meta, "metadata");
            BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(meta + 10), 5);
            putMetadataEntry(result, meta, 0, FILE_PARAMETERS, 0, 8, 4);
            putMetadataEntry(result, meta, 1, VIRTUAL_DISK_SIZE, 8, 8, 6);
            putMetadataEntry(result, meta, 2, VIRTUAL_DISK_ID, 16, 16, 6);
            putMetadataEntry(result, meta, 3, LOGICAL_SECTOR_SIZE, 32, 4, 6);
            putMetadataEntry(result, meta, 4, PHYSICAL_SECTOR_SIZE, 36, 4, 6);
            int items = meta + TABLE_SIZE;
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(items), BLOCK_SIZE);
            // Leave blocks allocated: the disk is fixed.
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(items + 4), 1);
            BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(items + 8), (ulong)diskSize);
            Guid.NewGuid().ToByteArray().CopyTo(result, items + 16);
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(items + 32), SECTOR_SIZE);
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(items + 36), SECTOR_SIZE);

            for (long block = 0; block < blocks; block++)
            {
                ulong fileOffsetMiB = (ulong)(payloadOffset / MiB + block * (BLOCK_SIZE / MiB));
                int at = (int)(BAT_OFFSET + (block + block / chunkRatio) * 8);
                BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(at), STATE_FULLY_PRESENT | (fileOffsetMiB << 20));
            }

            return result;
        }

        private static void putRegion(byte[] data, int at, Guid id, long fileOffset, int length)
        {
            id.ToByteArray().CopyTo(data, at);
            BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(at + 16), (ulong)fileOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + 24), (uint)length);
            // Required.
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + 28), 1);
        }

        private static void putMetadataEntry(byte[] data, int region, int index, Guid id, int itemOffset, int length, uint flags)
        {
            int at = region + 32 + index * 32;
            id.ToByteArray().CopyTo(data, at);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + 16), (uint)(TABLE_SIZE + itemOffset));
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + 20), (uint)length);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + 24), flags);
        }

        /// <summary>
        /// The virtual disk size of a fixed VHDX, and in rawOffset where its bytes start.
        /// </summary>
        public static long GetRawSize(Stream content, out long rawOffset)
        {
            DiskImageFileInfo info = new DiskImageFileInfo(content);
            rawOffset = info.RawOffset;
            return info.DiskSize;
        }

        /// <summary>
        /// The size of everything before the payload.
        /// </summary>
        public static long GetHeaderSize(Stream content)
        {
            GetRawSize(content, out long rawOffset);
            return rawOffset;
        }

        public static long GetRawSizeFromHeader(byte[] header, out long rawOffset)
        {
            if (header == null) throw new ArgumentNullException(nameof(header), "Header is null");
            return GetRawSize(new MemoryStream(header, false), out rawOffset);
        }

        public static bool IsHeaderValid(byte[] header, out Exception exception)
        {
            exception = null;
            try
            {
                GetRawSizeFromHeader(header, out long _);
            }
            catch (Exception e)
            {
                exception = e;
            }
            return exception == null;
        }
    }
}
