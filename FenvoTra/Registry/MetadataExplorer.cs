/*
 * Reads the metadata JSON into MachineData, then checks it step by step: there must be registry
 * entries, a non-negative system partition index, a hard drive, at least one partition, and an
 * index inside that partition array. Each failed check throws, so a constructed instance has a
 * non-empty RegistryKeys list and the offset and size of the chosen partition.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenvoTra.Registry
{
    /// <summary>
    /// Parses and checks the metadata JSON, keeping the registry entries and the system partition
    /// range. The constructor reads the stream to its end and disposes it together with the
    /// StreamReader.
    /// </summary>
    public class MetadataExplorer
    {
        /// <summary>
        /// Holds the whole deserialized document; the other properties are read from it once, in
        /// the constructor.
        /// </summary>
        public MachineData ComputerData { get; private set; }
        public List<P2VRegistryEntries> RegistryKeys { get; private set; }
        public long SystemPartitionOffset { get; private set; }
        public long SystemPartitionLength { get; private set; }

        public MetadataExplorer(Stream content)
        {
            if (content == null) throw new ArgumentNullException("content", "Metadata content stream is null");
            using (StreamReader streamReader = new StreamReader(content))
            {
                ComputerData = JsonConvert.DeserializeObject<MachineData>(streamReader.ReadToEnd());
            }
            // Catches a document that deserializes to null, before any of its members are read.
            if (ComputerData == null) throw new NullReferenceException("Deserialized data is null");
            RegistryKeys = ComputerData.P2VRegistryEntries;
            if (RegistryKeys == null || RegistryKeys.Count < 1)
            {
                throw new Exception("No registry keys in metadata content");
            }
            // Only the lower bound is checked here; the upper bound needs the partition count,
            // which is checked further down.
            if (ComputerData.SystemPartitionIndex < 0) throw new Exception("No system partition in metadata content");
            HardDrive hardDrive = ComputerData.HardDrive;
            if (hardDrive == null) throw new Exception("No hard drive in metadata content");
            LogicalDisk[] logicalDisks = hardDrive.LogicalDisks;
            if (logicalDisks == null || logicalDisks.Length < 1)
            {
                throw new Exception("No partitions in metadata content");
            }
            // Checks that SystemPartitionIndex is inside the partition array before it is indexed.
            if(ComputerData.SystemPartitionIndex >= logicalDisks.Length) throw new Exception($"System partition index > partitions count: {ComputerData.SystemPartitionIndex} > {logicalDisks.Length}");
            LogicalDisk systemLogicalDisk = logicalDisks[ComputerData.SystemPartitionIndex];
            if (systemLogicalDisk == null) throw new NullReferenceException("Logical disk with system data is null");
            // Offset and Size are copied unchecked; a negative offset or a size below 1 later
            // makes the hive search fall back to every NTFS volume.
            SystemPartitionOffset = systemLogicalDisk.Offset;
            SystemPartitionLength = systemLogicalDisk.Size;
        }
    }
}
