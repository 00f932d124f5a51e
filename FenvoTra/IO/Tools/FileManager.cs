/*
 * File and stream helpers for disk images: checking image extensions, opening an image file as a
 * stream through RawTool, opening an NTFS file system over a byte range with DiscUtils, and
 * renaming or moving files with existence checks. OpenRawStream passes through CheckImageExtension
 * and GetRawStream, which tries the RawTool VHD and VHDX calls before falling back to the plain
 * bytes. OpenNtfsFileSystem returns the NtfsFileSystem that OpenFileFromNtfs takes.
 */
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Streams;
using System;
using System.IO;
using FenvoTra.Raw.Tools;
using FenvoTra.Utils;

namespace FenvoTra.IO.Tools
{
    public class FileManager
    {
        #region Public

        /// <summary>
        /// A null or empty extension counts as supported, so a path without one passes. Example:
        /// "VHD" becomes ".vhd" and matches.
        /// </summary>
        public static bool CheckImageExtension(string ext)
        {
            if (String.IsNullOrEmpty(ext))
                return true;

            if (!ext.StartsWith("."))
                ext = "." + ext;

            ext = ext.ToLower();

            return ".raw".Equals(ext) || ".vhd".Equals(ext) || ".vhdx".Equals(ext);
        }
        public static Stream GetRawStream(Stream content)
        {
            if (content == null)
                throw new ArgumentNullException("content", "Content stream is null");

            // Whatever the attempts below do to content's position, finally puts it back before
            // returning.
            long contentPosition = content.Position;
            try
            {
                Stream rawStream = null;

                try
                {
                    // Any exception from either RawTool call is swallowed and the next option is
                    // tried, and a null result is handled the same way.
                    rawStream = RawTool.GetFromVhdStream(content);
                }
                catch { }

                if (rawStream == null)
                {
                    try
                    {
                        rawStream = RawTool.GetFromVhdxStream(content);
                    }
                    catch { }
                }

                // Ownership.None leaves content open when this SubStream is disposed.
                if (rawStream == null)
                    rawStream = new SubStream(content, Ownership.None, Value.Zero, content.Length);

                return rawStream;
            }
            finally { content.Position = contentPosition; }
        }

        public static Stream OpenRawStream(string path, FileMode mode, FileAccess access)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentException("Path is null or empty", "path");

            // The file must already exist whatever FileMode is passed, so a create mode cannot
            // make a new file here.
            if (!File.Exists(path))
                throw new FileNotFoundException("Path does not exist:" + path);

            string ext        = Path.GetExtension(path);
            bool   supported  = CheckImageExtension(ext);

            if (!supported)
                throw new Exception("Unsupported image extension: " + ext);

            // FileShare.Read lets other readers open the image while it is held, and refuses
            // writers.
            Stream stream  = File.Open(path, mode, access, FileShare.Read);

            // The zero-length SubStream adds no bytes; with Ownership.Dispose on it and on the
            // ConcatStream, disposing the result also disposes the file stream, which
            // GetRawStream's fallback does not own.
            SparseStream[] parts =
            {
                new SubStream(stream, Ownership.Dispose, Value.Zero, Value.Zero),
                SparseStream.FromStream(GetRawStream(stream), Ownership.Dispose),
            };
            return new ConcatStream(Ownership.Dispose, parts);
        }

        /// <summary>
        /// A negative length means "to the end of content"; zero is rejected. A SubStream is used
        /// unless the range is the whole content.
        /// </summary>
        public static NtfsFileSystem OpenNtfsFileSystem(Stream content, long offset, long length)
        {
            if (content == null)
                throw new ArgumentNullException("content", "Content stream is null");

            if (offset < Value.Zero)
                throw new ArgumentException("Offset can not be < " + Value.Zero, "offset");

            if (length == Value.Zero)
                throw new ArgumentException("Length can not be = " + Value.Zero, "length");

            long contentLength = content.Length;
            if (offset > contentLength)
                throw new ArgumentException("Offset can not be > content size: " + offset + " > " + contentLength);

            // Example: content of 1000 bytes, offset 200 and length -1 give length 800 and
            // contentSize 1000, so a SubStream starting at 200 is used.
            if (length < Value.Zero)
                length = contentLength - offset;

            long contentSize = offset + length;
            if (contentSize > contentLength)
                throw new ArgumentException("Offset + length > content size: " + contentSize + " > " + contentLength);

            Stream streamToUse;

            if (offset > Value.Zero || contentSize < contentLength)
                streamToUse = new SubStream(content, offset, length);
            else
                streamToUse = content;

            return new NtfsFileSystem(streamToUse);
        }

        public static Stream OpenFileFromNtfs(NtfsFileSystem ntfs, string path, FileMode mode, FileAccess access)
        {
            if (ntfs == null)
                throw new ArgumentNullException("ntfs", "NTFS filesystem is null");

            if (String.IsNullOrEmpty(path))
                throw new ArgumentException("Path is null or empty", "path");

            // These settings stay on the passed file system after the call returns.
            ntfs.NtfsOptions.HideHiddenFiles = false;
            ntfs.NtfsOptions.HideSystemFiles = false;

            // The path must already exist, so a create mode cannot add a new file.
            if (!ntfs.FileExists(path))
                throw new FileNotFoundException("Path not found", path);

            return ntfs.OpenFile(path, mode, access);
        }

        /// <summary>
        /// Replaces the extension and keeps the directory of any path that has one; a bare file
        /// name stays a bare file name.
        /// </summary>
        public static String GetPathWithExtension(string path, string ext)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentException("Path is null or empty", "path");

            if (String.IsNullOrEmpty(ext))
                ext = String.Empty;
            else if (!ext.StartsWith("."))
                ext = "." + ext;

            string res;
            string dir          = Path.GetDirectoryName(path);

            string fileName     = Path.GetFileNameWithoutExtension(path);

            if (!String.IsNullOrEmpty(dir))
            {
                // Example: img/disk.vhd with ext "raw" gives img, the separator and disk.raw; an
                // empty ext drops the extension.
                res = dir + Path.DirectorySeparatorChar + fileName + ext;
            }
            else
                res = fileName + ext;

            return res;
        }

        public static string ChangePathExtension(string path, string ext)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentException("Path is null or empty", "path");

            FileInfo fi = new FileInfo(path);
            if (!fi.Exists)
                throw new FileNotFoundException("Path does not exist: " + path);

            string newPath = GetPathWithExtension(path, ext);

            // If the new path is the file itself, as when the extension is unchanged, this check
            // throws.
            if (File.Exists(newPath))
                throw new IOException("Path already exist: " + newPath);

            fi.MoveTo(newPath);

            return newPath;
        }

        public static void MovePath(string path, string newPath)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentException("Path is null or empty", "path");

            if (String.IsNullOrEmpty(newPath))
                throw new ArgumentException("New path is null or empty", "newPath");

            FileInfo fi = new FileInfo(path);
            // FileInfo.Exists is false for a directory, so only files can be moved.
            if (!fi.Exists)
                throw new FileNotFoundException("Path does not exist: " + path);

            if (File.Exists(newPath))
                throw new IOException("New path already exist: " + newPath);

            fi.MoveTo(newPath);
        }

        #endregion Public
    }
}
