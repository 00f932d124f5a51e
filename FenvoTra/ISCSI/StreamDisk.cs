/*
 * Presents a stream as a sector-addressed disk. The size and whether the disk is read-only are
 * taken from the stream once, at construction. ReadSectors and WriteSectors turn a sector index
 * into a byte offset, bounds-check it against that size, move the stream only when its position
 * differs, and then transfer the bytes.
 */
using DiskAccessLibrary;
using System;
using System.IO;
using FenvoTra.Common;
using FenvoTra.IO.Tools;

namespace FenvoTra.ISCSI {
    public class StreamDisk : Disk, IDisposable {
        private static readonly byte[] EMPTY_BYTES = new byte[0];

        private readonly Stream _stream;
        private readonly int _sectorSize;
        private readonly long _size;
        private readonly bool _isReadOnly;
        private readonly bool _leaveInnerStreamOpen;

        private bool _disposed;

        /// <summary>
        /// Length is read once here. If the stream later grows or shrinks, Size and the bounds
        /// checks in ReadSectors and WriteSectors do not follow it.
        /// </summary>
        public StreamDisk(Stream stream, int sectorSize, bool leaveInnerStreamOpen) {
            Guard.IsTrue<ArgumentNullException>(stream != null);
            Guard.IsTrue<ArgumentException>(stream.CanRead);
            Guard.IsTrue<ArgumentException>(sectorSize > 0);

            _stream = stream;
            _size = stream.Length;
            _sectorSize = sectorSize;
            _isReadOnly = !_stream.CanWrite;
            _leaveInnerStreamOpen = leaveInnerStreamOpen;
        }

        public void Dispose() {
            if (_disposed) return;
            try {
                if (_stream != null && !_leaveInnerStreamOpen) _stream.Close();
            } finally {
                _disposed = true;
            }
        }

        public override int BytesPerSector {
            get { return _sectorSize; }
        }

        public override long Size {
            get { return _size; }
        }

        public override bool IsReadOnly {
            get { return _isReadOnly; }
        }

        /// <summary>
        /// Reads are clipped at the end of the disk. With 512-byte sectors and size 1000, index 1
        /// and count 2 give position 512 and 1024 bytes requested, clipped to 488. An index whose
        /// start equals the size returns the shared empty array; an index starting beyond it
        /// throws.
        /// </summary>
        public override byte[] ReadSectors(long sectorIndex, int sectorCount) {
            long newPosition = sectorIndex * _sectorSize;

            if (newPosition > _size) throw new IOException(string.Format("New stream position '{0}' is bigger than stream size '{1}'", newPosition, _size));

            int count = sectorCount * _sectorSize;
            long remaining = _size - newPosition;
            if (count > remaining) count = (int)remaining;

            if (count == 0) return EMPTY_BYTES;

            long currentPosition = _stream.Position;
            if (newPosition != currentPosition) _stream.Position = newPosition;

            byte[] buffer = new byte[count];

            int read = StreamTool.ReadBlock(_stream, buffer, 0, count);

            if (read < count) throw new IOException(string.Format("Less bytes read '{0}' than expected '{1}'", read, count));

            return buffer;
        }

        /// <summary>
        /// Writes are not clipped: the whole array must end at or before Size, or the call throws.
        /// With size 1000 and 512-byte sectors, a 488-byte array at index 1 fits but a 489-byte
        /// array throws. The array length need not be a multiple of the sector size.
        /// </summary>
        public override void WriteSectors(long sectorIndex, byte[] data) {
            if (_isReadOnly) throw new IOException("Stream is read only.");

            long newPosition = sectorIndex * _sectorSize;

            if (newPosition > _size) throw new IOException(string.Format("New stream position '{0}' is bigger than stream size '{1}'", newPosition, _size));

            int count = data.Length;
            long remaining = _size - newPosition;
            if (count > remaining) throw new IOException(string.Format("Can not write beyond stream size '{0}'", _size));

            long currentPosition = _stream.Position;
            if (newPosition != currentPosition) _stream.Position = newPosition;

            _stream.Write(data, 0, count);
        }
    }
}
