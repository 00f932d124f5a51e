/*
 * Runs create-iscsi-server on real loopback ports. A fake standard input first confirms that the
 * server accepts a TCP connection and then "presses" ENTER to close it. Afterwards the tests check
 * that the port was released and that the image, or its snapshot, carries the registry edits.
 * SnapStream's block copying and StreamDisk's bounds are tested directly on memory streams.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FenvoTra.IO;
using FenvoTra.IO.Tools;
using FenvoTra.ISCSI;
using Xunit;

namespace Tests
{
    public class IscsiTests
    {
        /// <summary>
        /// Standard input that presses ENTER once it has connected to the server's port.
        /// </summary>
        private class EnterWhenListening : TextReader
        {
            private readonly int _port;
            public bool Listening;

            public EnterWhenListening(int port)
            {
                _port = port;
            }

            /// <summary>
            /// The program reads a line while waiting for ENTER. A successful connect proves the
            /// server is listening; otherwise Connect throws and the run fails. The empty string
            /// returned is the ENTER.
            /// </summary>
            public override string ReadLine()
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, _port);
                    Listening = true;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Start throws if the port is still bound, so returning normally shows the server let it
        /// go.
        /// </summary>
        private static void assertPortFree(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void ServesAVhdThroughASnapshotAfterTheDefaultEdits()
        {
            using (TempDir dir = new TempDir())
            {
                // The partitioned image is converted to VHD so the server opens that format.
                Helpers.BuildImage(dir["disk.raw"], true);
                Helpers.Run("convert", "--in-path=" + dir["disk.raw"], "--out-format=vhd");
                byte[] image = File.ReadAllBytes(dir["disk.vhd"]);
                int port = Helpers.FreePort();
                EnterWhenListening enter = new EnterWhenListening(port);

                // With a snapshot path, writes go to the snapshot file. The VHD must therefore
                // stay byte-identical, and the edits are visible only through a SnapStream over
                // the VHD's raw content and the snapshot.
                string output = Helpers.Run(enter, "create-iscsi-server", "--image-path=" + dir["disk.vhd"], "--port=" + port,
                    "--snapshot-path=" + dir["disk.snap"], "--use-metadata=default");

                // The prompt is the entire output with no line break, so neither the edits nor the
                // server report anything else.
                Assert.Equal("Press ENTER to close server...", output);
                Assert.True(enter.Listening);
                assertPortFree(port);
                Assert.Equal(image, File.ReadAllBytes(dir["disk.vhd"]));
                using (FileStream vhd = File.OpenRead(dir["disk.vhd"]))
                using (FileStream snap = File.Open(dir["disk.snap"], FileMode.Open))
                using (SnapStream disk = new SnapStream(FileManager.GetRawStream(vhd), snap, false))
                {
                    byte[] hive = Helpers.ReadHive(disk, true);
                    // The default metadata leaves atapi's Start at 0 in ControlSet001, as seen
                    // through the snapshot.
                    Assert.Equal(0, Helpers.HiveValue(hive, @"ControlSet001\Services\atapi", "Start"));
                }
            }
        }

        [Fact]
        public void ServesAVhdxAfterTheEditsOfAMetadataFile()
        {
            using (TempDir dir = new TempDir())
            {
                Helpers.BuildImage(dir["disk.raw"], false);
                // The unpartitioned image becomes a fixed VHDX, which the stub reader exposes as a
                // raw stream.
                Helpers.Run("convert", "--in-path=" + dir["disk.raw"], "--out-format=vhdx");
                File.WriteAllText(dir["m.json"], Helpers.Metadata);
                int port = Helpers.FreePort();

                // No snapshot is given, so the edits land in the VHDX itself. --iqn and
                // --start-number only have to be accepted.
                Helpers.Run(new EnterWhenListening(port), "create-iscsi-server", "--image-path=" + dir["disk.vhdx"], "--port=" + port,
                    "--use-metadata=" + dir["m.json"], "--iqn=iqn.test", "--start-number=7");

                using (FileStream vhdx = File.OpenRead(dir["disk.vhdx"]))
                {
                    byte[] hive = Helpers.ReadHive(FileManager.GetRawStream(vhdx), false);
                    // Metadata lists only ControlSet001, yet ControlSet002 is edited too.
                    Assert.Equal(0, Helpers.HiveValue(hive, @"ControlSet002\Services\atapi", "Start"));
                }
            }
        }

        [Fact]
        public void PortAndImageErrors()
        {
            using (TempDir dir = new TempDir())
            {
                File.WriteAllBytes(dir["disk.raw"], new byte[4096]);
                // Holding the port open makes the server's bind fail. The output must start with
                // the error, so no prompt is printed first.
                TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
                taken.Start();
                int port = ((IPEndPoint)taken.LocalEndpoint).Port;
                try
                {
                    Assert.StartsWith("ERROR:", Helpers.Run("create-iscsi-server", "--image-path=" + dir["disk.raw"], "--port=" + port));
                }
                finally
                {
                    taken.Stop();
                }
                // A port that is not a number, then an image that does not exist.
                Assert.StartsWith("ERROR:", Helpers.Run("create-iscsi-server", "--image-path=" + dir["disk.raw"], "--port=x"));
                Assert.StartsWith("ERROR:", Helpers.Run("create-iscsi-server", "--image-path=" + dir["none.raw"]));
            }
        }

        [Fact]
        public void SnapStreamCopiesWholeBlocksOnWriteAndKeepsItsBlockSize()
        {
            // With 512-byte blocks, 2000 bytes make four blocks, and the last one covers 1536 to
            // 1999.
            byte[] original = Helpers.Random(2000);
            MemoryStream baseStream = new MemoryStream((byte[])original.Clone()), store = new MemoryStream();
            byte[] expected = (byte[])original.Clone();
            expected[600] = 1;
            expected[601] = 2;
            expected[1990] = 3;

            using (SnapStream snap = new SnapStream(baseStream, store, true, 512))
            {
                byte[] before = new byte[2000];
                snap.ReadExactly(before);
                Assert.Equal(original, before);

                snap.Position = 600;
                // Offset 600 falls in block 1 (512 to 1023), so that whole block is copied to the
                // store.
                snap.Write(new byte[] { 1, 2 }, 0, 2);
                // The last block holds only 464 bytes of the base.
                snap.Position = 1990;
                // 1990 falls in block 3, the second and last block copied.
                snap.Write(new byte[] { 3 }, 0, 1);

                snap.Position = 1000;
                // Only the 1000 bytes left after position 1000 are returned. At the end, a read
                // returns 0.
                Assert.Equal(1000, snap.Read(new byte[4096], 0, 4096));
                Assert.Equal(0, snap.Read(new byte[10], 0, 10));
            }
            // Signature, block size, four table entries, then the two copied blocks.
            Assert.Equal(15 + 4 + 4 * 8 + 2 * 512, store.Length);
            // Worked size: 15 + 4 + 32 + 1024 = 1075. The base stream is unchanged, because writes
            // go only to the store.
            Assert.Equal(original, baseStream.ToArray());

            // Reopening with 1024 still returns the edits, so the block size recorded in the store
            // wins over the argument.
            using (SnapStream again = new SnapStream(baseStream, store, true, 1024))
            {
                byte[] after = new byte[2000];
                again.Position = 0;
                again.ReadExactly(after);
                Assert.Equal(expected, after);
            }
        }

        [Fact]
        public void StreamDiskCutsReadsAndRefusesWritesPastTheEnd()
        {
            // With 1000 bytes and 512-byte sectors, sector 1 holds only bytes 512 to 999. Reading
            // two sectors from it gives 488 bytes. Sector 2 would start at 1024, past the end, and
            // a full-sector write at sector 1 would run past it.
            StreamDisk disk = new StreamDisk(new MemoryStream(new byte[1000]), 512, true);

            Assert.Equal(488, disk.ReadSectors(1, 2).Length);
            Assert.Throws<IOException>(() => disk.ReadSectors(2, 1));
            Assert.Throws<IOException>(() => disk.WriteSectors(1, new byte[512]));

            // A memory stream that cannot be written makes the disk read-only, and writes then
            // throw.
            StreamDisk readOnly = new StreamDisk(new MemoryStream(new byte[512], false), 512, true);
            Assert.True(readOnly.IsReadOnly);
            Assert.Throws<IOException>(() => readOnly.WriteSectors(0, new byte[512]));
        }
    }
}
