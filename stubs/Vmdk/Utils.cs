// Replacement for the parts of DiscUtils.Vmdk that the code calls, which no package serves:
// the text of a monolithic-flat VMDK descriptor for a file that already holds the disk's bytes.
using System;
using System.Text;

namespace DiscUtils.Vmdk
{
    public enum DiskAdapterType
    {
        Ide,
        LsiLogicScsi
    }

    public static class Utils
    {
        private const int SECTOR_SIZE = 512;

        /// <summary>
        /// One FLAT extent covers contentSize bytes (rounded up to whole sectors) of contentName,
        /// starting contentOffset bytes into it.
        /// </summary>
        public static byte[] CreateDescriptionForRawContent(string contentName, long contentSize, long contentOffset, DiskAdapterType adapterType)
        {
            if (string.IsNullOrEmpty(contentName)) throw new ArgumentException("Content name is null or empty", nameof(contentName));
            if (contentOffset % SECTOR_SIZE != 0) throw new ArgumentException("Content offset is not a whole number of sectors: " + contentOffset, nameof(contentOffset));

            long sectors = (contentSize + SECTOR_SIZE - 1) / SECTOR_SIZE;
            bool ide = adapterType == DiskAdapterType.Ide;
            int heads = ide ? 16 : 255;
            long cylinders = sectors / (heads * 63);
            if (ide && cylinders > 16383) cylinders = 16383;

            StringBuilder sb = new StringBuilder();
            sb.Append("# Disk DescriptorFile\n");
            sb.Append("version=1\n");
            sb.Append("CID=").Append(Random.Shared.Next().ToString("x8")).Append('\n');
            sb.Append("parentCID=ffffffff\n");
            sb.Append("createType=\"monolithicFlat\"\n\n");
            sb.Append("# Extent description\n");
            sb.Append("RW ").Append(sectors).Append(" FLAT \"").Append(contentName).Append("\" ").Append(contentOffset / SECTOR_SIZE).Append("\n\n");
            sb.Append("# The Disk Data Base\n#DDB\n\n");
            sb.Append("ddb.virtualHWVersion = \"4\"\n");
            sb.Append("ddb.geometry.cylinders = \"").Append(cylinders).Append("\"\n");
            sb.Append("ddb.geometry.heads = \"").Append(heads).Append("\"\n");
            sb.Append("ddb.geometry.sectors = \"63\"\n");
            sb.Append("ddb.adapterType = \"").Append(ide ? "ide" : "lsilogic").Append("\"\n");

            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
