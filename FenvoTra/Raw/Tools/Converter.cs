/*
 * Converts disk image files between raw, VHD and VHDX formats and writes VMDK descriptor files,
 * all through static methods that share no state. Each conversion checks that the source exists
 * and, when no target path is given, derives one from the source with
 * FileManager.GetPathWithExtension. It then either renames the source to the target path and
 * rewrites that file in place through RawTool, or opens a converted read view of the source from
 * RawTool and copies it into a new file with StreamTool.ReadAndWrite. When a progress listener is
 * passed, its Size is set before any writing and the target is wrapped in a ProgressStream in
 * Write mode, so bytes written are reported to it.
 */
using FenvoTra.IO;
using FenvoTra.IO.Listener;
using FenvoTra.IO.Tools;
using FenvoTra.Utils;
using System;
using System.IO;

namespace FenvoTra.Raw.Tools
{
    /// <summary>
    /// Holds no fields, so each call depends only on its arguments and the files on disk.
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Returns the path of the VHD it produced. In-place mode renames the raw file and converts
        /// it there; otherwise the raw file is only read and a separate VHD is written.
        /// </summary>
        public static string ConvertRawToVhd(String rawPath, String vhdPath, bool inPlace, IProgressListener listener)
        {
            if (String.IsNullOrEmpty(rawPath)) throw new ArgumentException("RAW path is null or empty", nameof(rawPath));
            if (!File.Exists(rawPath)) throw new FileNotFoundException("RAW path does not exits: " + rawPath);
            if (String.IsNullOrEmpty(vhdPath)) vhdPath = FileManager.GetPathWithExtension(rawPath, ".vhd");

            // Paths are compared by exact string equality. Equal paths force in-place mode,
            // because a new file cannot be written over the open source. rename stays false so the
            // catch block has nothing to undo.
            bool rename = true;
            if (rawPath.Equals(vhdPath)) {
                inPlace = true;
                rename = false;
            }

            if (inPlace)
            {
                // The file is renamed before it is opened, so the conversion rewrites the renamed
                // file itself. When both paths are equal there is nothing to rename, so rename
                // stays false.
                if (rename) FileManager.MovePath(rawPath, vhdPath);
                try
                {
                    using (FileStream vhdfs = File.Open(vhdPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    {
                        if (listener == null) RawTool.ConvertToVhdStream(vhdfs);
                        else
                        {
                            // The in-place conversion only writes what the VHD adds beyond the
                            // existing data, so the progress total is the size difference. For
                            // example, a 1,048,576-byte file whose VHD size comes back as
                            // 1,049,088 gives Size 512.
                            long vhdSize = RawTool.GetVhdSizeFromRaw(vhdfs);
                            listener.Size = vhdSize - vhdfs.Length;
                            // Only ConvertToVhdStream's writes pass through the wrapper.
                            // GetVhdSizeFromRaw ran on the bare stream, so its reads are not
                            // reported.
                            ProgressStream pstream = new ProgressStream(vhdfs, listener, Mode.Write);
                            RawTool.ConvertToVhdStream(pstream);
                        }
                    }
                }
                catch
                {
                    // This renames the file back to its raw path, but only when it was renamed at
                    // the start of this call, and then rethrows.
                    if (rename) FileManager.MovePath(vhdPath, rawPath);
                    throw;
                }
            }
            else
            {
                // Refuses to overwrite an existing target. Passing this check means the
                // OpenOrCreate below normally creates a fresh file rather than reusing old
                // contents.
                if (File.Exists(vhdPath)) throw new IOException("VHD path already exists: " + vhdPath);
                // The converted view is opened last over rawfs. The using blocks dispose in
                // reverse order, so the view is closed before either file stream.
                using (FileStream rawfs = File.Open(rawPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream vhdfs = File.Open(vhdPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                using (Stream vhdstream = RawTool.GetVhdStream(rawfs))
                {
                    // Copies the whole converted view into the target file; the VHD data comes
                    // from reading vhdstream, not rawfs directly.
                    if (listener == null) StreamTool.ReadAndWrite(vhdstream, Value.Invalid, null, vhdfs);
                    else
                    {
                        // Unlike the in-place branch, the total here is the full length of the
                        // converted view, since every byte of the target is written.
                        listener.Size = vhdstream.Length;
                        ProgressStream pstream = new ProgressStream(vhdfs, listener, Mode.Write);
                        StreamTool.ReadAndWrite(vhdstream, Value.Invalid, null, pstream);
                    }
                }
            }
            return vhdPath;
        }

        /// <summary>
        /// Returns the path of the raw image. It has the same structure as ConvertRawToVhd, but
        /// in-place mode never reports progress: the listener is used only when a separate file is
        /// written.
        /// </summary>
        public static string ConvertVhdToRaw(String vhdPath, String rawPath, bool inPlace, IProgressListener listener)
        {
            if (String.IsNullOrEmpty(vhdPath)) throw new ArgumentException("VHD path is null or empty", nameof(vhdPath));
            if (!File.Exists(vhdPath)) throw new FileNotFoundException("VHD path does not exits: " + vhdPath);
            if (String.IsNullOrEmpty(rawPath)) rawPath = FileManager.GetPathWithExtension(vhdPath, ".raw");

            bool rename = true;
            // Equal paths force in-place mode and suppress the rename, exactly as in the
            // raw-to-VHD direction.
            if (vhdPath.Equals(rawPath))
            {
                inPlace = true;
                rename = false;
            }

            if (inPlace)
            {
                // The file must carry the raw path before it is opened, since rawfs is opened by
                // rawPath.
                if (rename) FileManager.MovePath(vhdPath, rawPath);
                try
                {
                    using (FileStream rawfs = File.Open(rawPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    {
                        // Strips the VHD structure from the open file directly. No ProgressStream
                        // is involved, so a listener sees nothing in this branch.
                        RawTool.ConvertFromVhdStream(rawfs);
                    }
                }
                catch
                {
                    // This renames the file back to its VHD path, but only when it was renamed at
                    // the start of this call, and then rethrows.
                    if (rename) FileManager.MovePath(rawPath, vhdPath);
                    throw;
                }
            }
            else
            {
                // New-file mode refuses an existing raw target, matching the other conversions.
                if (File.Exists(rawPath)) throw new IOException("RAW path already exists: " + rawPath);
                using (FileStream vhdfs = File.Open(vhdPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream rawfs = File.Open(rawPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                using (Stream rawstream = RawTool.GetFromVhdStream(vhdfs))
                {
                    if (listener == null) StreamTool.ReadAndWrite(rawstream, Value.Invalid, null, rawfs);
                    else
                    {
                        // The total is the length of the raw view derived from the VHD, which is
                        // the number of bytes the copy writes.
                        listener.Size = rawstream.Length;
                        ProgressStream pstream = new ProgressStream(rawfs, listener, Mode.Write);
                        StreamTool.ReadAndWrite(rawstream, Value.Invalid, null, pstream);
                    }
                }
            }
            return rawPath;
        }

        /// <summary>
        /// Returns the path of the VHDX image. The flow matches ConvertRawToVhd, except in how the
        /// in-place progress total is computed.
        /// </summary>
        public static string ConvertRawToVhdx(String rawPath, String vhdxPath, bool inPlace, IProgressListener listener)
        {
            if (String.IsNullOrEmpty(rawPath)) throw new ArgumentException("RAW path is null or empty", nameof(rawPath));
            if (!File.Exists(rawPath)) throw new FileNotFoundException("RAW path does not exits: " + rawPath);
            if (String.IsNullOrEmpty(vhdxPath)) vhdxPath = FileManager.GetPathWithExtension(rawPath, ".vhdx");

            bool rename = true;
            if (rawPath.Equals(vhdxPath))
            {
                inPlace = true;
                rename = false;
            }

            if (inPlace)
            {
                if (rename) FileManager.MovePath(rawPath, vhdxPath);
                try
                {
                    using (FileStream vhdxfs = File.Open(vhdxPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    {
                        if (listener == null) RawTool.ConvertToVhdxStream(vhdxfs);
                        else
                        {
                            // Unlike the VHD case, Size here is the whole value returned by
                            // GetVhdxSizeFromRaw, with nothing subtracted for data already in the
                            // file.
                            listener.Size = RawTool.GetVhdxSizeFromRaw(vhdxfs);
                            ProgressStream pstream = new ProgressStream(vhdxfs, listener, Mode.Write);
                            RawTool.ConvertToVhdxStream(pstream);
                        }
                    }
                }
                catch
                {
                    // Undoes the rename made at the start of this call, so a failed in-place
                    // conversion leaves the file under its raw name, then rethrows.
                    if (rename) FileManager.MovePath(vhdxPath, rawPath);
                    throw;
                }
            }
            else
            {
                // Guards against overwriting an existing VHDX before any stream is opened.
                if (File.Exists(vhdxPath)) throw new IOException("VHDX path already exists: " + vhdxPath);
                using (FileStream rawfs = File.Open(rawPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream vhdxfs = File.Open(vhdxPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                using (Stream vhdxstream = RawTool.GetVhdxStream(rawfs))
                {
                    if (listener == null) StreamTool.ReadAndWrite(vhdxstream, Value.Invalid, null, vhdxfs);
                    else
                    {
                        listener.Size = vhdxstream.Length;
                        ProgressStream pstream = new ProgressStream(vhdxfs, listener, Mode.Write);
                        StreamTool.ReadAndWrite(vhdxstream, Value.Invalid, null, pstream);
                    }
                }
            }
            return vhdxPath;
        }

        /// <summary>
        /// Supports only writing a separate raw file. Equal paths or inPlace set to true end in an
        /// exception before any file is opened or renamed.
        /// </summary>
        public static string ConvertVhdxToRaw(String vhdxPath, String rawPath, bool inPlace, IProgressListener listener)
        {
            if (String.IsNullOrEmpty(vhdxPath)) throw new ArgumentException("VHDX path is null or empty", nameof(vhdxPath));
            if (!File.Exists(vhdxPath)) throw new FileNotFoundException("VHDX path does not exits: " + vhdxPath);
            if (String.IsNullOrEmpty(rawPath)) rawPath = FileManager.GetPathWithExtension(vhdxPath, ".raw");

            // Setting inPlace here turns an accidental same-path call into the unsupported-mode
            // exception, not an attempt to overwrite the open source.
            if (vhdxPath.Equals(rawPath)) inPlace = true;

            if (inPlace) throw new Exception("In place mode not supported");
            else
            {
                if (File.Exists(rawPath)) throw new IOException("RAW path already exists: " + rawPath);
                // The source is opened read-only, so this direction never changes the VHDX file.
                using (FileStream vhdxfs = File.Open(vhdxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream rawfs = File.Open(rawPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                using (Stream rawstream = RawTool.GetFromVhdxStream(vhdxfs))
                {
                    if (listener == null) StreamTool.ReadAndWrite(rawstream, Value.Invalid, null, rawfs);
                    else
                    {
                        listener.Size = rawstream.Length;
                        ProgressStream pstream = new ProgressStream(rawfs, listener, Mode.Write);
                        StreamTool.ReadAndWrite(rawstream, Value.Invalid, null, pstream);
                    }
                }
            }
            return rawPath;
        }

        /// <summary>
        /// Has no in-place option. If vhdxPath equals vhdPath, the existence check below throws an
        /// IOException because the source itself exists.
        /// </summary>
        public static string ConvertVhdToVhdx(String vhdPath, String vhdxPath, IProgressListener listener)
        {
            if (String.IsNullOrEmpty(vhdPath)) throw new ArgumentException("VHD path is null or empty", nameof(vhdPath));
            if (!File.Exists(vhdPath)) throw new FileNotFoundException("VHD path does not exits: " + vhdPath);
            if (String.IsNullOrEmpty(vhdxPath)) vhdxPath = FileManager.GetPathWithExtension(vhdPath, ".vhdx");

            if (File.Exists(vhdxPath)) throw new IOException("VHDX path already exists: " + vhdxPath);
            using (FileStream vhdpathfs = File.Open(vhdPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream vhdxpathfs = File.Open(vhdxPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            using (Stream vhdxstream = RawTool.GetVhdxStreamFromVhdStream(vhdpathfs))
            {
                if (listener == null) StreamTool.ReadAndWrite(vhdxstream, Value.Invalid, null, vhdxpathfs);
                else
                {
                    // The total is the VHDX view's length, so progress reaches the whole total
                    // when the copy finishes.
                    listener.Size = vhdxstream.Length;
                    ProgressStream pstream = new ProgressStream(vhdxpathfs, listener, Mode.Write);
                    StreamTool.ReadAndWrite(vhdxstream, Value.Invalid, null, pstream);
                }
            }

            return vhdxPath;
        }

        /// <summary>
        /// Mirrors ConvertVhdToVhdx in the opposite direction: it always writes a new file and
        /// throws if the target already exists, including when both paths are the same.
        /// </summary>
        public static string ConvertVhdxToVhd(String vhdxPath, String vhdPath, IProgressListener listener)
        {
            if (String.IsNullOrEmpty(vhdxPath)) throw new ArgumentException("VHDX path is null or empty", nameof(vhdxPath));
            if (!File.Exists(vhdxPath)) throw new FileNotFoundException("VHDX path does not exits: " + vhdxPath);
            if (String.IsNullOrEmpty(vhdPath)) vhdPath = FileManager.GetPathWithExtension(vhdxPath, ".vhd");

            if (File.Exists(vhdPath)) throw new IOException("VHD path already exists: " + vhdPath);
            using (FileStream vhdxpathfs = File.Open(vhdxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream vhdpathfs = File.Open(vhdPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            using (Stream vhdstream = RawTool.GetVhdStreamFromVhdxStream(vhdxpathfs))
            {
                if (listener == null) StreamTool.ReadAndWrite(vhdstream, Value.Invalid, null, vhdpathfs);
                else
                {
                    listener.Size = vhdstream.Length;
                    ProgressStream pstream = new ProgressStream(vhdpathfs, listener, Mode.Write);
                    StreamTool.ReadAndWrite(vhdstream, Value.Invalid, null, pstream);
                }
            }

            return vhdPath;
        }

        /// <summary>
        /// Returns the path of the descriptor written. Only the image's file name, not its full
        /// path, is passed to RawTool, so the descriptor is built from that name and the image's
        /// contents.
        /// </summary>
        public static string CreateVmdkDescription(String imagePath, String vmdkPath, String diskAdapterType)
        {
            if (String.IsNullOrEmpty(imagePath)) throw new ArgumentException("Image path is null or empty", nameof(imagePath));
            if (!File.Exists(imagePath)) throw new FileNotFoundException("Image path does not exist: " + imagePath);
            if (String.IsNullOrEmpty(vmdkPath)) vmdkPath = FileManager.GetPathWithExtension(imagePath, ".vmdk");

            if (File.Exists(vmdkPath)) throw new IOException("VMDK path already exists: " + vmdkPath);

            string imageFileName = Path.GetFileName(imagePath);
            // The extension is lowercased so that names such as DISK.VHD match the cases below.
            string extension = Path.GetExtension(imagePath).ToLower();

            byte[] desc;
            switch (extension)
            {
                // A file with no extension is treated as a raw image.
                case "":
                case ".raw":
                    using (FileStream rawfs = File.Open(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        desc = RawTool.CreateVmdkDescriptionForRaw(rawfs, imageFileName, diskAdapterType);
                    }
                    break;
                case ".vhd":
                    using (FileStream vhdfs = File.Open(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        desc = RawTool.CreateVmdkDescriptionForVhd(vhdfs, imageFileName, diskAdapterType);
                    }
                    break;
                case ".vhdx":
                    using (FileStream vhdxfs = File.Open(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        desc = RawTool.CreateVmdkDescriptionForVhdx(vhdxfs, imageFileName, diskAdapterType);
                    }
                    break;
                default:
                    // Unsupported extensions throw before the VMDK file is created, so nothing is
                    // left on disk.
                    throw new Exception("Image format not supported for extension: " + extension);
            }

            // The image stream is already closed here, and the descriptor bytes are written in one
            // call from offset 0 through their full length.
            using (FileStream vmdkfs = File.Open(vmdkPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                vmdkfs.Write(desc, 0, desc.Length);
            }

            return vmdkPath;
        }
    }
}
