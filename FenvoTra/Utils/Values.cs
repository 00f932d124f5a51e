/*
 * Size helpers: bit and byte conversion by shifting, and text forms of byte counts scaled by
 * powers of 1024. SizeUnit holds the unit constants and Value holds small integer constants.
 */
namespace FenvoTra.Utils
{
    public class SizeConverter
    {
        public static int BitsToBytes(int bitSize)
        {
            // Shifting right by 3 divides by 8 and drops the remainder, so 13 bits give 1 byte.
            return bitSize >> 3;
        }
        public static int BytesToBits(int byteSize)
        {
            return byteSize << 3;
        }

        /// <summary>
        /// A unit is chosen only when size is strictly greater than it, so 1024 prints as "1024 B"
        /// and 1536 as "1.5 KB". Fractions show at most two decimals in the current culture; whole
        /// results show none.
        /// </summary>
        public static string GetFileSize(long size, bool separate)
        {
            double divResult;
            string unit;
            if (size > SizeUnit.TB)
            {
                unit = "TB";
                divResult = (double)size / SizeUnit.TB;
            }
            else if (size > SizeUnit.GB)
            {
                unit = "GB";
                divResult = (double)size / SizeUnit.GB;
            }
            else if (size > SizeUnit.MB)
            {
                unit = "MB";
                divResult = (double)size / SizeUnit.MB;
            }
            else if (size > SizeUnit.KB)
            {
                unit = "KB";
                divResult = (double)size / SizeUnit.KB;
            }
            else
            {
                unit = "B";
                divResult = size;
            }
            return ((divResult > (int)divResult) ? string.Format("{0:#.##}", divResult) : string.Format("{0}", divResult)) + (separate ? " " + unit : unit);
        }

        public static string GetFileSize(long size)
        {
            return GetFileSize(size, true);
        }

        /// <summary>
        /// Same rules, but never goes beyond MB, so 2 GB prints as "2048 MB".
        /// </summary>
        public static string GetFileSizeMB(long size, bool separate)
        {
            double divResult;
            string unit;
            if (size > SizeUnit.MB)
            {
                unit = "MB";
                divResult = (double)size / SizeUnit.MB;
            }
            else if (size > SizeUnit.KB)
            {
                unit = "KB";
                divResult = (double)size / SizeUnit.KB;
            }
            else
            {
                unit = "B";
                divResult = size;
            }
            return ((divResult > (int)divResult) ? string.Format("{0:#.##}", divResult) : string.Format("{0}", divResult)) + (separate ? " " + unit : unit);
        }

        public static string GetFileSizeMB(long size)
        {
            return GetFileSizeMB(size, true);
        }
    }

    public class SizeUnit
    {
        public static readonly int KB = 1024;
        public static readonly int MB = 1048576;
        public static readonly int GB = 1073741824;
        public static readonly long TB = 1099511627776L;
    }

    public class Value
    {
        public static readonly int Invalid = -1;
        public static readonly int Zero = 0;
        public static readonly int One = 1;
    }
}
