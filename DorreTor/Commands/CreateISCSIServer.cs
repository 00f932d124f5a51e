/*
 * Implements the "create-iscsi-server" command, which opens a disk image, can layer a snapshot
 * file over it, can apply registry edits from metadata, and then serves the disk over iSCSI until
 * ENTER is pressed. ExecuteCommand reads the parsed options and fills in defaults. It then opens
 * the streams in a fixed order: raw image, then optional snapshot, then optional metadata.
 * Registry edits are written through the top stream before that stream is added to the server.
 * Nested using blocks dispose the snapshot stream, then the raw stream, then the server, after the
 * server stops.
 */
using System;
using System.IO;
using System.Text;
using DorreTor.ParserTool;
using FenvoTra.Common;
using FenvoTra.ISCSI;
using FenvoTra.IO;
using FenvoTra.IO.Tools;
using FenvoTra.Registry;

namespace DorreTor.Commands
{
    public class CreateISCSIServer : ACommand<Object>
    {
        /// <summary>
        /// Sector size passed to AddDiskStream when --sector-size is absent or empty.
        /// </summary>
        private const Int32 DEFAULT_SECTOR_SIZE = 512;
        /// <summary>
        /// 128 * 1024 = 131072 bytes; used only when a snapshot path is given, because
        /// ExecuteCommand ignores --snapshot-block-size otherwise.
        /// </summary>
        private const Int32 DEFAULT_SNAP_BLOCK_SIZE = 128 * 1024;
        private const Int32 DEFAULT_PORT = ISCSISimpleServer.DEFAULT_PORT;

        #region IMPLEMENTATION

        /// <summary>
        /// Picks the opener by extension: a name ending in ".raw" in any letter case, such as
        /// "disk.RAW", is opened directly as a file. Every other name goes through DiscUtils, which
        /// reads the image format.
        /// </summary>
        private Stream getRawDiskStream(String imagePath)
        {
            if (imagePath.EndsWith(".raw", StringComparison.InvariantCultureIgnoreCase))
            {
                // ReadWrite is needed because registry edits and iSCSI writes go through this
                // stream; FileShare.Read still lets other processes read the image.
                return File.Open(imagePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }

            // The VirtualDisk, Vhd and Vhdx assemblies are registered so that VirtualDisk.OpenDisk
            // can recognise those image types.
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(DiscUtils.VirtualDiskManager).Assembly);
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(DiscUtils.Vhd.Disk).Assembly);
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(DiscUtils.Vhdx.DiskImageFile).Assembly);

            // The opened VirtualDisk is handed to the lambda, which returns a stream over its
            // Content; the caller owns the returned ParentStream.
            return FenvoTra.Common.Execute.DisposeOnException(DiscUtils.VirtualDisk.OpenDisk(imagePath, FileAccess.ReadWrite), (virtualDisk) =>
                    /* ParentStream: if DISPOSE is called on parent stream then reference referenced(original) object and call its DISPOSE to release file handler */
                    new ParentStream(virtualDisk.Content, false, () => virtualDisk.Dispose())
                );
        }

        /// <summary>
        /// With no snapshot path, the raw stream itself is returned, so writes go straight to the
        /// image. Otherwise a SnapStream is stacked over the raw stream, using the snapshot file
        /// and the given block size.
        /// </summary>
        private Stream getSnapshotStream(Stream rawDiskStream, String snapshotPath, Int32 snapshotBlockSize)
        {
            if (String.IsNullOrEmpty(snapshotPath))
            {
                return rawDiskStream;
            }

            // OpenOrCreate lets a missing snapshot file be created on first use, while an existing
            // one is reopened and kept.
            return FenvoTra.Common.Execute.DisposeOnException(File.Open(snapshotPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read), (writer) =>
                    new SnapStream(rawDiskStream, writer, false, snapshotBlockSize, () => writer.Dispose())
                );
        }

        /// <summary>
        /// Returns null for a null or empty path and for a path whose file does not exist. The word
        /// "default", in any letter case, yields an in-memory copy of built-in metadata listing the
        /// Start value of several services keys. Any other path is opened read-only. The caller
        /// disposes the result.
        /// </summary>
        private Stream getMetadataStream(String metaPath)
        {
            if (String.IsNullOrEmpty(metaPath))
            {
                return null;
            }

            if ("default".Equals(metaPath, StringComparison.InvariantCultureIgnoreCase))
            {
                return new MemoryStream(Encoding.UTF8.GetBytes(@"
        {
            'HardDrive':{'LogicalDisks':[{}]},
            'P2VRegistryEntries':
            [
                {
                    'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\services\\atapi',
                    'Value':'Start'
                },
	            {
                    'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\services\\iaStor',
                    'Value':'Start'
                },
	            {
                    'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Services\\iaStorV',
                    'Value':'Start'
                },
	            {
                    'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\services\\intelide',
                    'Value':'Start'
                },
	            {
                    'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Services\\msahci',
                    'Value':'Start'
                },
	            {
                    'Key':'HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\services\\pciide',
                    'Value':'Start'
                }
            ]
        }"));
            }

            if (!File.Exists(metaPath))
            {
                return null;
            }

            return File.Open(metaPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Applies the metadata to the SYSTEM hive found at the given path inside the disk stream.
        /// </summary>
        private void editRegistryKeys(Stream metadataStream, Stream rawDiskStream)
        {
            FlowController.EditRegistryKeysFromMetadata(metadataStream, rawDiskStream, @"\Windows\System32\config\SYSTEM");
        }

        /// <summary>
        /// Does nothing when the metadata path is null or empty or names no existing file, so a
        /// missing ".met" file is not an error. Otherwise it opens the file read-only and disposes
        /// it after the edits.
        /// </summary>
        private void editRegistryKeys(String metadataPath, Stream rawDiskStream)
        {
            if (String.IsNullOrEmpty(metadataPath) || !File.Exists(metadataPath))
            {
                return;
            }

            using (var metadataStream = File.Open(metadataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                editRegistryKeys(metadataStream, rawDiskStream);
            }
        }

        /// <summary>
        /// Opens the image and an optional snapshot, applies registry edits from the image's ".met"
        /// companion file, then adds the top stream to the server. Each stream is wrapped so that
        /// it is disposed if a later step throws; on success the server is left holding the stream.
        /// </summary>
        private void addDiskPath(ISCSISimpleServer server, String path, Int32 sectorSize, String snapshotPath = null, Int32 snapshotBlockSize = DEFAULT_SNAP_BLOCK_SIZE)
        {
            FenvoTra.Common.Execute.DisposeOnException(this.getRawDiskStream(path), (rawDiskStream) =>
            {
                FenvoTra.Common.Execute.DisposeOnException(this.getSnapshotStream(rawDiskStream, snapshotPath, snapshotBlockSize), (snapshotStream) =>
                {
                    /* Check for metadata (path is same as image path + extension) */
                    editRegistryKeys(FileManager.GetPathWithExtension(path, ".met"), snapshotStream);

                    /* Add snapshot stream to iSCSI server */
                    server.AddDiskStream(snapshotStream, sectorSize);
                });
            });
        }

        #endregion

        #region ACommand<Object>

        public override string Name
        {
            get { return "create-iscsi-server"; }
        }

        public override string Description
        {
            get { return "Creates iSCSI server"; }
        }
        
        /// <summary>
        /// Only image-path is required; every other parameter sets Required = false, and
        /// ExecuteCommand supplies its default.
        /// </summary>
        protected override void InitializeParser(Parser parser)
        {
            parser
                .AddParameter(new Parameter("imagePath")
                {
                    LongName = "image-path",
                    Description = "Path to image.",
                    ValueDescription = "PATH"
                })
                .AddParameter(new Parameter("sectorSize")
                {
                    LongName = "sector-size",
                    Description = String.Format("Size of disk sector. If no size is specified then '{0}' is used.", DEFAULT_SECTOR_SIZE),
                    ValueDescription = "NUMBER",
                    Required = false
                })
                .AddParameter(new Parameter("snapshotPath")
                {
                    LongName = "snapshot-path",
                    Description = "Path to snapshot.",
                    ValueDescription = "PATH",
                    Required = false
                })
                .AddParameter(new Parameter("snapshotBlockSize")
                {
                    LongName = "snapshot-block-size",
                    Description = String.Format("Size of snapshot block. If no size is specified then '{0}' is used.", DEFAULT_SNAP_BLOCK_SIZE),
                    ValueDescription = "NUMBER",
                    Required = false
                })
                .AddParameter(new Parameter("ip")
                {
                    LongName = "ip",
                    Description = String.Format("Ip server address. If no ip address is specified then then '{0}' is used", ISCSISimpleServer.DEFAULT_IP),
                    ValueDescription = "ADDRESS",
                    Required = false
                })
                .AddParameter(new Parameter("port")
                {
                    LongName = "port",
                    Description = String.Format("Port number for server. If no port number is specified then '{0}' is used.", DEFAULT_PORT),
                    ValueDescription = "NUMBER",
                    Required = false
                })
                .AddParameter(new Parameter("iqn")
                {
                    LongName = "iqn",
                    Description = String.Format("IQN. If no IQN is specified then then '{0}' is used", ISCSISimpleServer.DEFAULT_IQN),
                    ValueDescription = "ADDRESS",
                    Required = false
                })
                .AddParameter(new Parameter("startNumber")
                {
                    LongName = "start-number",
                    Description = "Start target number. If no start target number is specified then '1' is used.",
                    ValueDescription = "NUMBER",
                    Required = false
                })
                .AddParameter(new Parameter("useMetadata")
                {
                    LongName = "use-metadata",
                    Description = "Path to metadata. ('default' - hardcoded entry).",
                    ValueDescription = "PATH",
                    Required = false
                });
        }

        /// <summary>
        /// Returns null without doing anything when parsing produced no result. Int32.Parse throws
        /// FormatException on a non-numeric sector size, block size, port or start number, and this
        /// happens before or while the streams are opened.
        /// </summary>
        protected override Object ExecuteCommand(Result result)
        {
            if (result == null)
            {
                return null;
            }

            String path = (String)result.GetValue("imagePath");
            String sectorSizeStr = (String)result.GetValueNoThrow("sectorSize");
            if (String.IsNullOrEmpty(sectorSizeStr))
            {
                sectorSizeStr = DEFAULT_SECTOR_SIZE.ToString();
            }
            String snapshotPath = (String)result.GetValueNoThrow("snapshotPath");
            // The block size is read only when a snapshot path is given; otherwise it falls back
            // to the default and is ignored by getSnapshotStream.
            String snapshotBlockSizeStr = String.IsNullOrEmpty(snapshotPath) ? null : (String)result.GetValueNoThrow("snapshotBlockSize");
            if (String.IsNullOrEmpty(snapshotBlockSizeStr))
            {
                snapshotBlockSizeStr = DEFAULT_SNAP_BLOCK_SIZE.ToString();
            }
            String ip = (String)result.GetValueNoThrow("ip");
            if (String.IsNullOrEmpty(ip))
            {
                ip = ISCSISimpleServer.DEFAULT_IP;
            }
            String port = (String)result.GetValueNoThrow("port");
            if (String.IsNullOrEmpty(port))
            {
                port = DEFAULT_PORT.ToString();
            }
            String iqn = (String)result.GetValueNoThrow("iqn");
            if (String.IsNullOrEmpty(iqn))
            {
                iqn = ISCSISimpleServer.DEFAULT_IQN;
            }
            String startTargetNumber = (String)result.GetValueNoThrow("startNumber");
            if (String.IsNullOrEmpty(startTargetNumber))
            {
                startTargetNumber = "1";
            }
            String metapath = (String)result.GetValueNoThrow("useMetadata");
            // An omitted --use-metadata (null) means no registry edits. Passing it with an empty
            // value selects the image's companion ".met" path instead. "default" or an explicit
            // path is passed on to getMetadataStream as given.
            if (metapath != null && metapath.Length < 1)
            {
                metapath = FileManager.GetPathWithExtension(path, ".met");
            }

            // The server is created before any stream is opened, so a parse error in port or start
            // number leaves no file open.
            using (var server = new ISCSISimpleServer(ip, Int32.Parse(port), iqn, Int32.Parse(startTargetNumber)))
            {
                using (var rawDiskStream = this.getRawDiskStream(path))
                {
                    using (var snapshotStream = this.getSnapshotStream(rawDiskStream, snapshotPath, Int32.Parse(snapshotBlockSizeStr)))
                    {
                        // The metadata stream is closed right after the edits, in finally, so it
                        // stays open only while the edits are applied.
                        Stream metaStream = null;
                        try
                        {
                            metaStream = this.getMetadataStream(metapath);
                            if (metaStream != null)
                            {
                                // The edits go through the snapshot stream when there is one, so
                                // with a snapshot they land on top of the image.
                                this.editRegistryKeys(metaStream, snapshotStream);
                            }
                        }
                        finally
                        {
                            if (metaStream != null)
                            {
                                metaStream.Dispose();
                            }
                        }

                        /* Add snapshot stream to iSCSI server */
                        server.AddDiskStream(snapshotStream, Int32.Parse(sectorSizeStr));
                        // The disk must be added before Start; ENTER then blocks this thread while
                        // the server runs.
                        server.Start();

                        Console.Write("Press ENTER to close server...");
                        Console.ReadLine();

                        // Stop is called on the normal path; if Start or the console read throws,
                        // leaving the using blocks still disposes the server and streams.
                        server.Stop();
                    }
                }
            }

            return null;
        }

        #endregion
    }
}
