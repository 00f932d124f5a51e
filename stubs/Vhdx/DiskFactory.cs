// Replacement for the VHDX disk factory of DiscUtils, which no package serves: once its assembly
// is registered, VirtualDisk.OpenDisk opens a fixed .vhdx as a raw disk over its payload run.
using System;
using System.IO;
using DiscUtils.Internal;
using DiscUtils.Streams;

namespace DiscUtils.Vhdx
{
    [VirtualDiskFactory("VHDX", ".vhdx")]
    internal sealed class DiskFactory : VirtualDiskFactory
    {
        /// <summary>
        /// This stub lists only the fixed variant, whereas DiscUtils' VHDX factory also lists
        /// dynamic.
        /// </summary>
        public override string[] Variants
        {
            get { return new[] { "fixed" }; }
        }

        private static VirtualDisk open(Stream file)
        {
            try
            {
                long size = Utils.GetRawSize(file, out long offset);
                return new DiscUtils.Raw.Disk(new SubStream(file, Ownership.Dispose, offset, size), Ownership.Dispose);
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        public override VirtualDisk OpenDisk(string path, FileAccess access, bool useAsync)
        {
            return open(File.Open(path, FileMode.Open, access, FileShare.Read));
        }

        public override VirtualDisk OpenDisk(FileLocator locator, string path, FileAccess access)
        {
            return open(locator.Open(path, FileMode.Open, access, FileShare.Read));
        }

        public override VirtualDiskTypeInfo GetDiskTypeInformation(string variant)
        {
            throw new NotSupportedException();
        }

        public override DiskImageBuilder GetImageBuilder(string variant)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creating a disk throws in this stub, unlike DiscUtils, which builds fixed and dynamic
        /// VHDX disks.
        /// </summary>
        public override VirtualDisk CreateDisk(FileLocator locator, string variant, string path, VirtualDiskParameters diskParameters)
        {
            throw new NotSupportedException();
        }

        public override VirtualDiskLayer OpenDiskLayer(FileLocator locator, string path, FileAccess access)
        {
            throw new NotSupportedException();
        }
    }
}
