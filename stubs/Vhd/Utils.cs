// Replacement for DiscUtils.Vhd.Utils, which no package serves. The fixed-disk VHD footer is
// written and read by the served LTRData.DiscUtils.Vhd package; this class only hands on to it.
using System;
using System.IO;
using DiscUtils.Streams;

namespace DiscUtils.Vhd
{
    public static class Utils
    {
        public const int FOOTER_SIZE = 512;

        private static DiskImageFileInfo readFooter(byte[] footer)
        {
            if (footer == null || footer.Length != FOOTER_SIZE) throw new ArgumentException("VHD footer must be " + FOOTER_SIZE + " bytes", nameof(footer));

            using (DiskImageFile file = new DiskImageFile(new MemoryStream(footer, false), Ownership.Dispose))
            {
                return file.Information;
            }
        }

        /// <summary>
        /// The disk size is the content rounded up to whole sectors; appendToContent is that
        /// padding.
        /// </summary>
        public static byte[] CreateFooterForRawContent(long contentSize, out long appendToContent)
        {
            long diskSize = (contentSize + FOOTER_SIZE - 1) / FOOTER_SIZE * FOOTER_SIZE;
            appendToContent = diskSize - contentSize;

            using (SparseMemoryStream stream = new SparseMemoryStream())
            {
                DiskImageFile.InitializeFixed(stream, Ownership.None, diskSize).Dispose();

                byte[] footer = new byte[FOOTER_SIZE];
                stream.Position = diskSize;
                stream.ReadExactly(footer, 0, FOOTER_SIZE);
                return footer;
            }
        }

        public static long GetRawSizeFromFooter(byte[] footer)
        {
            return readFooter(footer).CurrentSize;
        }

        /// <summary>
        /// False, with the reason, for a wrong cookie, a bad checksum or a disk that is not fixed.
        /// </summary>
        public static bool IsFooterValid(byte[] footer, out Exception exception)
        {
            exception = null;
            try
            {
                FileType type = readFooter(footer).DiskType;
                if (type != FileType.Fixed) exception = new IOException("VHD is not a fixed disk: " + type);
            }
            catch (EndOfStreamException)
            {
                // The footer is sound but points at a dynamic header, which only a dynamic or
                // differencing disk has.
                exception = new IOException("VHD is not a fixed disk: its footer points at a dynamic header");
            }
            catch (Exception e)
            {
                exception = e;
            }
            return exception == null;
        }
    }
}
