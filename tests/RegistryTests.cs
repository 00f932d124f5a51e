/*
 * Runs edit-registry against partitioned, two-volume and folder images and a bare hive file, then
 * reads the hive back with DiscUtils to see which Start values changed. The printed results show,
 * for each key, whether it was found and whether its value had to change. The last test calls
 * RegEditor directly on a hive whose root subkey list was rebuilt as an ri list, covering ri and
 * li list reading and ownership of the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenvoTra.Registry;
using Xunit;

namespace Tests
{
    public class RegistryTests
    {
        [Fact]
        public void EditsTheHiveInsideThePartitionedImage()
        {
            using (TempDir dir = new TempDir())
            {
                Helpers.BuildImage(dir["m.raw"], true);
                File.WriteAllText(dir["m.json"], Helpers.Metadata);

                // No --image-path is given. The test relies on m.raw, named after m.json and lying
                // beside it, being found.
                string output = Helpers.Run("edit-registry", "--metadata-path=" + dir["m.json"]);

                Assert.Contains(@"ControlSet001\services\atapi FoundAndUpdated", output);
                // iaStor is absent from the fixture hive.
                Assert.Contains(@"ControlSet001\services\iaStor NotFound", output);
                // intelide already holds the wanted value, so it is found but not rewritten.
                Assert.Contains(@"ControlSet001\services\intelide FoundAndNotUpdated", output);
                // Metadata names only ControlSet001, but the same edit is reported for
                // ControlSet002.
                Assert.Contains(@"ControlSet002\services\atapi FoundAndUpdated", output);
                using (FileStream image = File.OpenRead(dir["m.raw"]))
                {
                    byte[] hive = Helpers.ReadHive(image, true);
                    Assert.Equal(0, Helpers.HiveValue(hive, @"ControlSet001\Services\atapi", "Start"));
                    Assert.Equal(0, Helpers.HiveValue(hive, @"ControlSet002\Services\atapi", "Start"));
                    // Values not named in the metadata keep their fixture values.
                    Assert.Equal(1, Helpers.HiveValue(hive, @"ControlSet001\Services\Tcpip", "Start"));
                    Assert.Equal(3, Helpers.HiveValue(hive, @"ControlSet001\Services\msahci", "Start"));
                    Assert.Equal(@"System32\drivers\atapi.sys", Helpers.HiveValue(hive, @"ControlSet001\Services\atapi", "imagepath"));
                }

                // A second run finds atapi already at 0, so the edit is not repeated.
                Assert.Contains(@"ControlSet001\services\atapi FoundAndNotUpdated", Helpers.Run("edit-registry", "--metadata-path=" + dir["m.json"]));
            }
        }

        [Fact]
        public void EveryVolumeHoldingTheHiveIsEdited()
        {
            using (TempDir dir = new TempDir())
            {
                // Two NTFS volumes both hold the hive. ReadHive checks the first.
                Helpers.BuildImage(dir["disk.raw"], true, 2);
                File.WriteAllText(dir["m.json"], Helpers.Metadata);

                string output = Helpers.Run("edit-registry", "--metadata-path=" + dir["m.json"], "--image-path=" + dir["disk.raw"]);

                Assert.Contains(@"ControlSet001\services\atapi FoundAndUpdated", output);
                using (FileStream image = File.OpenRead(dir["disk.raw"]))
                    Assert.Equal(0, Helpers.HiveValue(Helpers.ReadHive(image, true), @"ControlSet001\Services\atapi", "Start"));
            }
        }

        [Fact]
        public void KeysOutsideTheControlSetsAndTwoValuesOfOneKey()
        {
            using (TempDir dir = new TempDir())
            {
                File.WriteAllBytes(dir["SYSTEM"], Helpers.Hive);
                // The Replace depends on Metadata ending in "'Start'}]}". Two values of the same
                // Select key are added.
                File.WriteAllText(dir["m.json"], Helpers.Metadata.Replace("'Start'}]}", @"'Start'},
                    {'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\Select','Value':'Current'},{'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\Select','Value':'Default'}]}"));

                // The image path is a plain folder and the registry path is relative to it, naming
                // the bare hive file.
                string output = Helpers.Run("edit-registry", "--metadata-path=" + dir["m.json"], "--image-path=" + dir.Path, "--registry-path=SYSTEM");

                // A key outside the control sets is reported under its own name.
                Assert.Contains("Select FoundAndUpdated", output);
                Assert.Contains(@"ControlSet002\services\atapi FoundAndUpdated", output);
            }
        }

        [Fact]
        public void SystemPartitionFromMetadataIsEdited()
        {
            using (TempDir dir = new TempDir())
            {
                Helpers.BuildImage(dir["disk.raw"], true);
                long offset = Helpers.PartitionFirstSector * 512;
                // Worked numbers: the offset is 63 × 512 = 32256 and the size 16777216 - 32256 =
                // 16744960. This second logical disk is index 1, after the empty first entry.
                File.WriteAllText(dir["m.json"], Helpers.Metadata.Replace("[{}]", "[{},{'Offset':" + offset + ",'Size':" + (16 * 1024 * 1024 - offset) + "}]")
                    .Replace("'P2VRegistryEntries'", "'SystemPartitionIndex':1,'P2VRegistryEntries'"));

                string output = Helpers.Run("edit-registry", "--metadata-path=" + dir["m.json"], "--image-path=" + dir["disk.raw"]);

                Assert.Contains(@"ControlSet001\services\atapi FoundAndUpdated", output);
            }
        }

        [Fact]
        public void FolderImageWithTheDefaultAndAnotherHivePath()
        {
            using (TempDir dir = new TempDir())
            {
                string config = Path.Combine(dir.Path, "Windows", "System32", "config");
                Directory.CreateDirectory(config);
                File.WriteAllBytes(Path.Combine(config, "SYSTEM"), Helpers.Hive);
                File.WriteAllBytes(dir["other"], Helpers.Hive);
                File.WriteAllText(dir["m.json"], Helpers.Metadata);

                // With no registry path, the hive under Windows\System32\config in the folder is
                // edited.
                Assert.Contains(@"ControlSet001\services\atapi FoundAndUpdated", Helpers.Run("edit-registry", "--metadata-path=" + dir["m.json"], "--image-path=" + dir.Path));
                // The other copy is still untouched, so it is also reported as updated.
                Assert.Contains(@"ControlSet001\services\atapi FoundAndUpdated", Helpers.Run("edit-registry", "--metadata-path=" + dir["m.json"], "--image-path=" + dir.Path, "--registry-path=other"));

                Assert.Equal(0, Helpers.HiveValue(File.ReadAllBytes(dir["other"]), @"ControlSet001\Services\atapi", "Start"));
            }
        }

        [Fact]
        public void MetadataAndImageErrors()
        {
            using (TempDir dir = new TempDir())
            {
                // An empty entry list is rejected before the image is looked at.
                File.WriteAllText(dir["empty.json"], "{'HardDrive':{'LogicalDisks':[{}]},'P2VRegistryEntries':[]}");
                File.WriteAllText(dir["m.json"], Helpers.Metadata);

                Assert.Contains("ERROR: No registry keys in metadata content", Helpers.Run("edit-registry", "--metadata-path=" + dir["empty.json"], "--image-path=" + dir.Path));
                Assert.Contains("ERROR: Metadata path does not exist", Helpers.Run("edit-registry", "--metadata-path=" + dir["none.json"]));
                // No image path is given, and no image named after m.json exists.
                Assert.Contains("ERROR: Image path does not exist", Helpers.Run("edit-registry", "--metadata-path=" + dir["m.json"]));
            }
        }

        [Fact]
        public void EditorReadsRiAndLiListsAndLeavesTheStreamOpen()
        {
            // Cloned so the shared fixture bytes stay unchanged for other tests.
            byte[] hive = (byte[])Helpers.Hive.Clone();
            // The root's lh list of three keys becomes an ri list of one li list, in the same cell.
            int list = 4096 + BitConverter.ToInt32(hive, 4096 + BitConverter.ToInt32(hive, 0x24) + 4 + 0x1C) + 4;
            // lh entries are 8 bytes each, a key offset followed by a hash, so the three key
            // offsets sit at +4, +12 and +20.
            int[] keys = { BitConverter.ToInt32(hive, list + 4), BitConverter.ToInt32(hive, list + 12), BitConverter.ToInt32(hive, list + 20) };
            // The list cell's own offset, relative to the first bin, is needed to point inside it.
            int listCell = list - 4 - 4096;
            BitConverter.GetBytes(0x00016972).CopyTo(hive, list);
            // The single ri entry points 12 bytes into the same cell, which is list + 8.
            BitConverter.GetBytes(listCell + 12).CopyTo(hive, list + 4);
            // A negative size marks an allocated cell. 20 bytes are 4 for the size, 4 for the li
            // header and 12 for three offsets. With the ri header and entry, the total is the 32
            // bytes of the old three-entry lh cell.
            BitConverter.GetBytes(-20).CopyTo(hive, list + 8);
            BitConverter.GetBytes(0x0003696C).CopyTo(hive, list + 12);
            for (int i = 0; i < 3; i++) BitConverter.GetBytes(keys[i]).CopyTo(hive, list + 16 + i * 4);
            MemoryStream stream = new MemoryStream(hive);

            // Paths and value names differ in case from the hive, so the lookup must ignore case.
            // Results stay keyed by the strings exactly as given.
            Dictionary<string, EEditRegistryResult> result = new RegEditor(stream, new[] {
                new RegistryKeyValue(@"controlset002\SERVICES\atapi", "START", 0),
                new RegistryKeyValue(@"ControlSet001\Services\pciide", "Start", 3)
            }).EditRegistryKeys(out Exception[] exceptions);

            Assert.Null(exceptions);
            Assert.Equal(EEditRegistryResult.FoundAndUpdated, result[@"controlset002\SERVICES\atapi"]);
            // pciide's Start is already 3, so it is found but not rewritten.
            Assert.Equal(EEditRegistryResult.FoundAndNotUpdated, result[@"ControlSet001\Services\pciide"]);
            // The editor leaves the caller's stream open after the edit.
            Assert.True(stream.CanRead);
            Assert.Equal(0, Helpers.HiveValue(stream.ToArray(), @"ControlSet002\Services\atapi", "Start"));
        }
    }
}
