/*
 * Field-only classes that hold machine metadata: a MachineData carries one HardDrive, whose
 * LogicalDisks list its partitions, and a list of P2VRegistryEntries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FenvoTra.Registry
{
    public class LogicalDisk
    {
        public string DriveLetter;
        public string Label;
        public long Offset;
        public long Size;
        public long TotalSpace;
        public long UsedSpace;
        public string Filesystem;
        public string PartitionType;
        public string ParentDriveId;
        public bool IsFakeBackuped;
        public bool BootIndicator;
        public bool HasOperatingSystem;
    }

    public class HardDrive
    {
        public string Name;
        public string DeviceName;
        public int SectorSize;
        public long Size;
        public LogicalDisk[] LogicalDisks;
        public string PartitionStyle;
        public string Id;
    }

    public class MachineData
    {
        public int Type;
        public HardDrive HardDrive;
        public List<P2VRegistryEntries> P2VRegistryEntries;
        public bool IsUEFIFirmwareDetected;
        public string OSVersion;
        public int SystemPartitionIndex;
    }

    /// <summary>
    /// Key is a backslash-separated key path that may start with an HKEY root and hive name. Value
    /// is the name of the registry value, not its data: RegKeyNamesConverter stores it as the value
    /// name and sets that value to 0.
    /// </summary>
    public class P2VRegistryEntries
    {
        public string Key;
        public string Value;
    }
}
