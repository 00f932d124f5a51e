/*
 * Converts raw disk images to and from VHD, VHDX and VMDK descriptor forms, with DiscUtils helpers
 * producing and parsing the metadata. A VHD built here is the raw data, an optional zero fill, and
 * a footer at the end. A VHDX built here is a header in front, then the raw data, then the
 * optional fill. The tools come in three styles: read views built from concatenated or sub-streams
 * that copy nothing, in-place conversions that rewrite the given stream, and copies into a second
 * stream. Most of them restore the source stream's position in a finally block. EditRegistry
 * instead sends JSON metadata to Registry.FlowController to change registry keys inside an image.
 */
using DiscUtils;
using DiscUtils.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using FenvoTra.IO.Tools;
using FenvoTra.Utils;

namespace FenvoTra.Raw.Tools {
    public class RawTool {
        public static readonly int FOOTER_SIZE = DiscUtils.Vhd.Utils.FOOTER_SIZE;

        /// <summary>
        /// Null or empty gives Ide. Otherwise the match ignores case, so "SCSI" and "scsi" give
        /// Scsi, and any other text, such as "sata", falls back to Ide.
        /// </summary>
        private static GenericDiskAdapterType getDiskAdapterType(string diskAdapterType) {
            if (string.IsNullOrEmpty(diskAdapterType)) return GenericDiskAdapterType.Ide;
            else {
                diskAdapterType = diskAdapterType.ToLowerInvariant();
                if ("scsi".Equals(diskAdapterType)) return GenericDiskAdapterType.Scsi;
                else return GenericDiskAdapterType.Ide;
            }
        }

        /// <summary>
        /// Only Ide maps to the VMDK Ide type; every other generic value, Scsi included, becomes
        /// LsiLogicScsi.
        /// </summary>
        private static DiscUtils.Vmdk.DiskAdapterType getVmdkDiskAdapterType(GenericDiskAdapterType diskAdapterType) {
            switch (diskAdapterType) {
                case GenericDiskAdapterType.Ide: return DiscUtils.Vmdk.DiskAdapterType.Ide;
            }
            return DiscUtils.Vmdk.DiskAdapterType.LsiLogicScsi;
        }

        public static bool IsVhdFooterValid(byte[] footer, out Exception exception) {
            return DiscUtils.Vhd.Utils.IsFooterValid(footer, out exception);
        }

        public static bool IsVhdxHeaderValid(byte[] header, out Exception exception) {
            return DiscUtils.Vhdx.Utils.IsHeaderValid(header, out exception);
        }

        /// <summary>
        /// Reads the last FOOTER_SIZE bytes and rethrows the validator's own exception if they are
        /// not a valid footer. The caller's position is restored on success and on failure.
        /// </summary>
        public static byte[] GetVhdFooter(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            long contentLength = content.Length;
            if (contentLength < FOOTER_SIZE) throw new ArgumentException("Content stream < VHD footer: " + contentLength + " < " + FOOTER_SIZE);

            long contentPosition = content.Position;
            try {
                byte[] result = new byte[FOOTER_SIZE];
                content.Position = contentLength - FOOTER_SIZE;
                int read = StreamTool.ReadBlock(content, result, 0, FOOTER_SIZE);
                if (read < FOOTER_SIZE) throw new IOException("VHD footer less bytes read than expected: " + read + " of " + FOOTER_SIZE);

                if(!IsVhdFooterValid(result, out Exception exc)) throw exc;

                return result;
            } finally {
                content.Position = contentPosition;
            }
        }

        /// <summary>
        /// The header length comes from DiscUtils reading the stream itself, and the bytes are then
        /// read from offset zero. Validation and position restore work as in GetVhdFooter.
        /// </summary>
        public static byte[] GetVhdxHeader(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            long contentLength = content.Length;
            if (contentLength < Value.One) throw new ArgumentException("Content stream < " + Value.One + ": " + contentLength);

            long contentPosition = content.Position;
            try {
                int bytesToRead = (int)DiscUtils.Vhdx.Utils.GetHeaderSize(content);
                byte[] result = new byte[bytesToRead];
                content.Position = Value.Zero;
                int read = StreamTool.ReadBlock(content, result, 0, bytesToRead);
                if (read < bytesToRead) throw new IOException("VHDX header less bytes read than expected: " + read + " of " + bytesToRead);

                if (!IsVhdxHeaderValid(result, out Exception exc)) throw exc;

                return result;
            } finally {
                content.Position = contentPosition;
            }
        }

        public static long GetRawSizeFromVhdFooter(byte[] footer) {
            return DiscUtils.Vhd.Utils.GetRawSizeFromFooter(footer);
        }

        public static long GetRawSizeFromVhdxHeader(byte[] header, out long rawOffset) {
            return DiscUtils.Vhdx.Utils.GetRawSizeFromHeader(header, out rawOffset);
        }

        /// <summary>
        /// The adapter text is resolved in two steps. For example, "SCSI" becomes Scsi and then
        /// LsiLogicScsi, while null becomes Ide and then Ide. contentOffset tells the descriptor
        /// where the raw data begins inside the file.
        /// </summary>
        public static byte[] CreateVmdkDescription(string contentName, long contentSize, long contentOffset, string diskAdapterType) {
            GenericDiskAdapterType diskAdapterTypeGeneric = getDiskAdapterType(diskAdapterType);
            DiscUtils.Vmdk.DiskAdapterType diskAdapterTypeVmdk = getVmdkDiskAdapterType(diskAdapterTypeGeneric);
            return DiscUtils.Vmdk.Utils.CreateDescriptionForRawContent(contentName, contentSize, contentOffset, diskAdapterTypeVmdk);
        }

        /// <summary>
        /// A raw image uses its full length, and its data starts at offset Value.Zero.
        /// </summary>
        public static byte[] CreateVmdkDescriptionForRaw(Stream content, string contentName, string diskAdapterType) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            return CreateVmdkDescription(contentName, content.Length, Value.Zero, diskAdapterType);
        }

        /// <summary>
        /// The size comes from the footer, so the trailing fill and footer are left out of the
        /// described extent.
        /// </summary>
        public static byte[] CreateVmdkDescriptionForVhd(Stream content, string contentName, string diskAdapterType) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            byte[] footer = GetVhdFooter(content);
            long contentSize = GetRawSizeFromVhdFooter(footer);
            return CreateVmdkDescription(contentName, contentSize, Value.Zero, diskAdapterType);
        }

        /// <summary>
        /// Both the size and the offset come from DiscUtils, because the raw data sits after the
        /// VHDX header.
        /// </summary>
        public static byte[] CreateVmdkDescriptionForVhdx(Stream content, string contentName, string diskAdapterType) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            long contentSize = DiscUtils.Vhdx.Utils.GetRawSize(content, out long contentOffset);
            return CreateVmdkDescription(contentName, contentSize, contentOffset, diskAdapterType);
        }

        public static byte[] CreateVhdFooter(long contentSize, out long appendToContent) {
            return DiscUtils.Vhd.Utils.CreateFooterForRawContent(contentSize, out appendToContent);
        }

        public static byte[] CreateVhdxHeader(long contentSize, out long appendToContent) {
            return DiscUtils.Vhdx.Utils.CreateHeaderForRawContent(contentSize, out appendToContent);
        }

        /// <summary>
        /// Computes the VHD size without writing anything: raw length plus fill plus footer length,
        /// the same layout GetVhdStream produces. A fill value of zero or below adds nothing.
        /// </summary>
        public static long GetVhdSizeFromRaw(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");

            long contentLength = content.Length;

            long appendToContent;
            byte[] footer = CreateVhdFooter(contentLength, out appendToContent);

            if (appendToContent > Value.Zero) contentLength += appendToContent;
            contentLength += footer.Length;

            return contentLength;
        }

        /// <summary>
        /// Same sum as GetVhdSizeFromRaw, using the header length in place of the footer's, to
        /// match GetVhdxStream.
        /// </summary>
        public static long GetVhdxSizeFromRaw(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");

            long contentLength = content.Length;

            long appendToContent;
            byte[] header = CreateVhdxHeader(contentLength, out appendToContent);

            if (appendToContent > Value.Zero) contentLength += appendToContent;
            contentLength += header.Length;

            return contentLength;
        }

        /// <summary>
        /// Builds a read view of content, then zero fill, then footer, without touching content.
        /// Content is wrapped with Ownership.None, so disposing the returned stream closes only the
        /// in-memory parts. The whole fill is allocated in memory at once.
        /// </summary>
        public static Stream GetVhdStream(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");

            List<SparseStream> streams = new List<SparseStream>();

            long contentLength = content.Length;

            long appendToContent;
            byte[] footer = CreateVhdFooter(contentLength, out appendToContent);

            streams.Add(SparseStream.FromStream(content, Ownership.None));

            if (appendToContent > Value.Zero) {
                byte[] fill = new byte[appendToContent];
                streams.Add(SparseStream.FromStream(new MemoryStream(fill), Ownership.Dispose));
            }
            streams.Add(SparseStream.FromStream(new MemoryStream(footer), Ownership.Dispose));

            return new ConcatStream(Ownership.Dispose, streams.ToArray());
        }

        /// <summary>
        /// Same as GetVhdStream, except the header comes first and the fill follows the content, so
        /// raw bytes start at header.Length in the view.
        /// </summary>
        public static Stream GetVhdxStream(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");

            List<SparseStream> streams = new List<SparseStream>();

            long contentLength = content.Length;

            long appendToContent;
            byte[] header = CreateVhdxHeader(contentLength, out appendToContent);

            streams.Add(SparseStream.FromStream(new MemoryStream(header), Ownership.Dispose));

            streams.Add(SparseStream.FromStream(content, Ownership.None));

            if (appendToContent > Value.Zero) {
                byte[] fill = new byte[appendToContent];
                streams.Add(SparseStream.FromStream(new MemoryStream(fill), Ownership.Dispose));
            }

            return new ConcatStream(Ownership.Dispose, streams.ToArray());
        }

        /// <summary>
        /// A window from offset zero covering the raw size named in the footer. The footer and fill
        /// are hidden, and content is not owned.
        /// </summary>
        public static Stream GetFromVhdStream(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            byte[] footer = GetVhdFooter(content);
            long contentLength = GetRawSizeFromVhdFooter(footer);
            return new SubStream(content, Ownership.None, Value.Zero, contentLength);
        }

        /// <summary>
        /// The window starts at the offset DiscUtils reports, skipping the header.
        /// </summary>
        public static Stream GetFromVhdxStream(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            long contentSize = DiscUtils.Vhdx.Utils.GetRawSize(content, out long contentOffset);
            return new SubStream(content, Ownership.None, contentOffset, contentSize);
        }

        /// <summary>
        /// Chains a header-stripping window into a VHD view. The original stream is not owned at
        /// either step.
        /// </summary>
        public static Stream GetVhdStreamFromVhdxStream(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            return GetVhdStream(GetFromVhdxStream(content));
        }

        /// <summary>
        /// Chains a footer-stripping window into a VHDX view. The original stream is not owned at
        /// either step.
        /// </summary>
        public static Stream GetVhdxStreamFromVhdStream(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            return GetVhdxStream(GetFromVhdStream(content));
        }

        /// <summary>
        /// Appends the fill and footer in place, so the stream must be writable and able to grow. A
        /// second call on the same stream appends another fill and footer after the first.
        /// </summary>
        public static void ConvertToVhdStream(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");

            long contentPosition = content.Position;
            try {
                long contentLength = content.Length;

                long appendToContent;
                byte[] footer = CreateVhdFooter(contentLength, out appendToContent);

                content.Position = contentLength;
                if (appendToContent > Value.Zero) {
                    byte[] fill = new byte[appendToContent];
                    content.Write(fill, Value.Zero, fill.Length);
                }
                content.Write(footer, Value.Zero, footer.Length);
            } finally {
                content.Position = contentPosition;
            }
        }

        /// <summary>
        /// Order matters here. The fill is written at the old end first. Then ReadAndMove is called
        /// from offset zero with the header length, and only after that is the header written at
        /// offset zero over the first header.Length bytes. Position is restored afterwards.
        /// </summary>
        public static void ConvertToVhdxStream(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");

            long contentPosition = content.Position;
            try {
                long contentLength = content.Length;

                long appendToContent;
                byte[] header = CreateVhdxHeader(contentLength, out appendToContent);

                if (appendToContent > Value.Zero) {
                    byte[] fill = new byte[appendToContent];
                    content.Position = contentLength;
                    content.Write(fill, Value.Zero, fill.Length);
                }

                content.Position = Value.Zero;
                StreamTool.ReadAndMove(content, header.Length);

                content.Position = Value.Zero;
                content.Write(header, Value.Zero, header.Length);
            } finally {
                content.Position = contentPosition;
            }
        }

        /// <summary>
        /// Truncates the stream to the raw size in the footer, dropping the fill and footer. An
        /// invalid footer throws before anything is truncated.
        /// </summary>
        public static void ConvertFromVhdStream(Stream content) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");

            long contentPosition = content.Position;
            try {
                byte[] footer = GetVhdFooter(content);
                long contentLength = GetRawSizeFromVhdFooter(footer);

                content.SetLength(contentLength);
            } finally {
                content.Position = contentPosition;
            }
        }

        /// <summary>
        /// Copies the whole VHD view into vhdContent from its start. If vhdContent is longer than
        /// the raw content it is first cut to the raw length, and the copy then writes over it and
        /// extends it. Only content's position is restored.
        /// </summary>
        public static void CreateVhdStream(Stream content, Stream vhdContent) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            if (vhdContent == null) throw new ArgumentNullException(nameof(vhdContent), "VHD content stream is null");

            long contentPosition = content.Position;
            try {
                long contentLength = content.Length;

                if (vhdContent.Length > contentLength) vhdContent.SetLength(contentLength);

                content.Position = Value.Zero;
                vhdContent.Position = Value.Zero;

                using (Stream stream = GetVhdStream(content)) { StreamTool.ReadAndWrite(stream, Value.Invalid, null, vhdContent); }
            } finally {
                content.Position = contentPosition;
            }
        }

        /// <summary>
        /// Same as CreateVhdStream, but the VHDX view puts the header first.
        /// </summary>
        public static void CreateVhdxStream(Stream content, Stream vhdxContent) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            if (vhdxContent == null) throw new ArgumentNullException(nameof(vhdxContent), "VHDX content stream is null");

            long contentPosition = content.Position;
            try {
                long contentLength = content.Length;

                if (vhdxContent.Length > contentLength) vhdxContent.SetLength(contentLength);

                content.Position = Value.Zero;
                vhdxContent.Position = Value.Zero;

                using (Stream stream = GetVhdxStream(content)) { StreamTool.ReadAndWrite(stream, Value.Invalid, null, vhdxContent); }
            } finally {
                content.Position = contentPosition;
            }
        }

        /// <summary>
        /// Copies only the first raw-size bytes of the VHD, so the fill and footer are not copied.
        /// A longer destination is trimmed to that size first. Only vhdContent's position is
        /// restored; content is left where the copy ended.
        /// </summary>
        public static void CreateFromVhdStream(Stream vhdContent, Stream content) {
            if (vhdContent == null) throw new ArgumentNullException(nameof(vhdContent), "VHD content stream is null");
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");

            long contentPosition = vhdContent.Position;
            try {
                byte[] footer = GetVhdFooter(vhdContent);
                long contentLength = GetRawSizeFromVhdFooter(footer);

                if (content.Length > contentLength) content.SetLength(contentLength);

                vhdContent.Position = Value.Zero;
                content.Position = Value.Zero;

                StreamTool.ReadAndWrite(vhdContent, contentLength, null, content);
            } finally {
                vhdContent.Position = contentPosition;
            }
        }

        public static void CreateFromVhdxStream(Stream vhdxContent, Stream content) {
            if (vhdxContent == null) throw new ArgumentNullException(nameof(vhdxContent), "VHDX content stream is null");
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");

            long contentPosition = vhdxContent.Position;
            try {
                // The raw data starts at the first payload block, as GetFromVhdxStream reads it.
                long contentLength = DiscUtils.Vhdx.Utils.GetRawSize(vhdxContent, out long contentOffset);

                // Trimming a longer destination first means it ends up exactly the raw size once
                // the copy overwrites it.
                if (content.Length > contentLength) content.SetLength(contentLength);

                vhdxContent.Position = contentOffset;
                content.Position = Value.Zero;

                StreamTool.ReadAndWrite(vhdxContent, contentLength, null, content);
            } finally {
                vhdxContent.Position = contentPosition;
            }
        }

        /// <summary>
        /// Builds machine metadata holding one empty logical disk and one P2V entry for each
        /// key/value pair, serializes it to UTF-8 JSON, and passes that with the image to
        /// Registry.FlowController. Any null or empty key or value throws before anything is
        /// serialized. An empty regPath falls back to the SYSTEM hive path.
        /// </summary>
        public static Dictionary<string, Registry.EEditRegistryResult> EditRegistry(Stream content, string regPath, Dictionary<string, string> keys) {
            if (content == null) throw new ArgumentNullException(nameof(content), "Content stream is null");
            if (keys == null || keys.Count < 1) throw new ArgumentException("Keys is null or empty", nameof(keys));
            if (string.IsNullOrEmpty(regPath)) regPath = "\\Windows\\System32\\config\\SYSTEM";

            Registry.MachineData md = new Registry.MachineData() {
                HardDrive = new Registry.HardDrive() {
                    LogicalDisks = new Registry.LogicalDisk[] { new Registry.LogicalDisk() }
                },
                P2VRegistryEntries = new List<Registry.P2VRegistryEntries>()
            };

            foreach (KeyValuePair<string, string> one in keys) {
                if (string.IsNullOrEmpty(one.Key)) throw new ArgumentException("One of keys name is null or empty", nameof(keys));
                if (string.IsNullOrEmpty(one.Value)) throw new ArgumentException("One of keys value is null or empty", nameof(keys));

                md.P2VRegistryEntries.Add(new Registry.P2VRegistryEntries() { Key = one.Key, Value = one.Value });
            }

            string serialized = Newtonsoft.Json.JsonConvert.SerializeObject(md);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(serialized);

            // The metadata stream is disposed as soon as the call returns, and the per-key results
            // are returned unchanged.
            using (MemoryStream ms = new MemoryStream(data)) {
                return Registry.FlowController.EditRegistryKeysFromMetadata(ms, content, regPath);
            }
        }
    }
}
