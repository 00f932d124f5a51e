// Stand-in for DiskAccessLibrary.Disk of the iSCSI target library, which no package serves: the
// members that FenvoTra's StreamDisk overrides.
namespace DiskAccessLibrary
{
    public abstract class Disk
    {
        public abstract int BytesPerSector { get; }

        public abstract long Size { get; }

        public abstract bool IsReadOnly { get; }

        public abstract byte[] ReadSectors(long sectorIndex, int sectorCount);

        public abstract void WriteSectors(long sectorIndex, byte[] data);
    }
}
