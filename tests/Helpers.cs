/*
 * Support shared by all tests. TempDir gives each test its own folder under the temp path. Helpers
 * runs Program.Main with the console redirected, makes repeatable random data, finds a free
 * loopback port, and builds or reads 16 MiB NTFS disk images that hold a fixture SYSTEM hive.
 * BuildImage, ReadHive and HiveValue agree on HivePath and PartitionFirstSector, so a disk written
 * by the first can be checked with the other two.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using Xunit;

// Program.Main shares one static parser and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A temporary folder, deleted on dispose.
    /// </summary>
    public sealed class TempDir : IDisposable
    {
        /// <summary>
        /// "dt-" plus a GUID in N form, 32 hex digits without dashes, gives every instance a
        /// separate folder.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dt-" + Guid.NewGuid().ToString("N"));

        public TempDir()
        {
            Directory.CreateDirectory(Path);
        }

        /// <summary>
        /// Only builds the path. Nothing is created on disk.
        /// </summary>
        public string this[string name]
        {
            get { return System.IO.Path.Combine(Path, name); }
        }

        public void Dispose()
        {
            // The recursive delete removes everything a test wrote there, but it fails if a file
            // inside is still open.
            Directory.Delete(Path, true);
        }
    }

    public static class Helpers
    {
        public const string HivePath = @"Windows\System32\config\SYSTEM";
        /// <summary>
        /// BuildImage starts the first partition at this sector and ReadHive looks there, so both
        /// must use the same value.
        /// </summary>
        public const long PartitionFirstSector = 63;

        /// <summary>
        /// Read once from data/SYSTEM beside the test binaries. If the file is missing, every test
        /// that touches Helpers fails.
        /// </summary>
        public static readonly byte[] Hive = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "SYSTEM"));

        /// <summary>
        /// JSON written with single quotes: one empty logical disk and three Start entries. Other
        /// tests build variants by string Replace on "[{}]", "'P2VRegistryEntries'" and the closing
        /// "'Start'}]}", so those exact fragments must stay.
        /// </summary>
        public const string Metadata = @"{'HardDrive':{'LogicalDisks':[{}]},'P2VRegistryEntries':[
            {'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\services\\atapi','Value':'Start'},
            {'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\services\\iaStor','Value':'Start'},
            {'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\services\\intelide','Value':'Start'}]}";

        /// <summary>
        /// Runs the program with the given standard input and returns what it printed.
        /// </summary>
        public static string Run(TextReader input, params string[] args)
        {
            // The console streams are saved so the finally block can restore them even when Main
            // throws. In that case the exception propagates and no output is returned.
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(input);
            try
            {
                DorreTor.Program.Main(args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }

        public static string Run(params string[] args)
        {
            // An empty reader makes any ReadLine return null at once.
            return Run(new StringReader(string.Empty), args);
        }

        public static byte[] Random(int length)
        {
            byte[] data = new byte[length];
            // The generator is seeded with the length, so the same length always gives the same
            // bytes from run to run.
            new Random(length).NextBytes(data);
            return data;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. Stopping the listener releases it,
            // although something else could take it before the test binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A 16 MiB raw disk holding NTFS volumes with the fixture hive at HivePath; with
        /// partitioned, the volumes are MBR partitions of equal size from PartitionFirstSector,
        /// else the one volume is the whole disk.
        /// </summary>
        public static void BuildImage(string path, bool partitioned, int volumes = 1)
        {
            using (FileStream disk = File.Create(path))
            {
                // 16 MiB is 32768 sectors of 512 bytes.
                long size = 16L * 1024 * 1024;
                disk.SetLength(size);
                Geometry geometry = Geometry.FromCapacity(size);
                BiosPartitionTable table = partitioned ? BiosPartitionTable.Initialize(disk, geometry) : null;
                // Worked sizes: partitioned with one volume gives 32768 - 63 = 32705 sectors. With
                // two volumes each gets 16352, and integer division leaves one sector unused.
                // Unpartitioned, the whole 32768 sectors form one volume.
                long count = partitioned ? (size / 512 - PartitionFirstSector) / volumes : size / 512;
                for (int i = 0; i < volumes; i++)
                {
                    long first = 0;
                    Stream volume = disk;
                    if (partitioned)
                    {
                        // Volume i starts right after the ones before it. Only the first partition
                        // is marked active.
                        first = PartitionFirstSector + i * count;
                        table.CreatePrimaryBySector(first, first + count - 1, BiosPartitionTypes.Ntfs, i == 0);
                        // The volume stream is the partition's own byte range, while first still
                        // tells the formatter where the volume sits on the disk.
                        volume = new SubStream(disk, first * 512, count * 512);
                    }
                    using (NtfsFileSystem ntfs = NtfsFileSystem.Format(volume, "Test", geometry, first, count))
                    {
                        // The folder has to exist before the hive file can be created inside it.
                        ntfs.CreateDirectory(@"Windows\System32\config");
                        using (Stream hive = ntfs.OpenFile(HivePath, FileMode.Create)) hive.Write(Hive, 0, Hive.Length);
                    }
                }
            }
        }

        /// <summary>
        /// The hive's bytes out of the NTFS volume of a disk built by BuildImage.
        /// </summary>
        public static byte[] ReadHive(Stream disk, bool partitioned)
        {
            // Only the first volume is opened: from PartitionFirstSector for a partitioned disk,
            // or the whole disk otherwise.
            Stream volume = partitioned ? new SubStream(disk, PartitionFirstSector * 512, disk.Length - PartitionFirstSector * 512) : disk;
            using (NtfsFileSystem ntfs = new NtfsFileSystem(volume))
            using (Stream hive = ntfs.OpenFile(HivePath, FileMode.Open, FileAccess.Read))
            {
                MemoryStream result = new MemoryStream();
                hive.CopyTo(result);
                return result.ToArray();
            }
        }

        /// <summary>
        /// A DWORD of the hive, read with DiscUtils' registry reader.
        /// </summary>
        public static object HiveValue(byte[] hive, string key, string value)
        {
            // Only keys exactly three levels below the root are compared, by Name and
            // case-insensitively. Callers therefore pass paths such as
            // ControlSet001\Services\atapi.
            using (DiscUtils.Registry.RegistryHive reader = new DiscUtils.Registry.RegistryHive(new MemoryStream(hive)))
            {
                foreach (DiscUtils.Registry.RegistryKey level1 in reader.Root.SubKeys)
                    foreach (DiscUtils.Registry.RegistryKey level2 in level1.SubKeys)
                        foreach (DiscUtils.Registry.RegistryKey level3 in level2.SubKeys)
                            if (string.Equals(level3.Name, key, StringComparison.OrdinalIgnoreCase)) return level3.GetValue(value);
            }
            // Returned when no key at that depth matches.
            return null;
        }
    }
}
