// Replacement for DiscUtils.Registry, which no package serves: a small reader of a registry hive
// (regf) that walks keys and values and writes a new DWORD into an existing value in place.
using System;
using System.IO;
using System.Text;

namespace DiscUtils.Registry
{
    public sealed class RegistryHive : IDisposable
    {
        private const int BINS_OFFSET = 4096;

        private readonly Stream _stream;
        private readonly byte[] _data;

        /// <summary>
        /// Reads the hive from offset 0 of the stream, whatever its position; the stream stays
        /// open on dispose.
        /// </summary>
        public RegistryHive(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream), "Hive stream is null");
            _stream = stream;
            _data = new byte[stream.Length];
            stream.Position = 0;
            stream.ReadExactly(_data, 0, _data.Length);
            if (_data.Length < BINS_OFFSET || Encoding.ASCII.GetString(_data, 0, 4) != "regf") throw new IOException("Not a registry hive");

            Root = new RegistryKey(this, ReadUInt32(0x24, 0), null);
        }

        public RegistryKey Root { get; private set; }

        /// <summary>
        /// File position of the data of the cell at cellOffset.
        /// </summary>
        internal int Position(uint cellOffset)
        {
            return BINS_OFFSET + (int)cellOffset + 4;
        }

        internal uint ReadUInt32(int position, int at)
        {
            return BitConverter.ToUInt32(_data, position + at);
        }

        internal int ReadUInt16(int position, int at)
        {
            return BitConverter.ToUInt16(_data, position + at);
        }

        internal string ReadString(int position, int length, bool ascii)
        {
            return ascii ? Encoding.Latin1.GetString(_data, position, length) : Encoding.Unicode.GetString(_data, position, length);
        }

        internal byte[] ReadBytes(int position, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(_data, position, result, 0, length);
            return result;
        }

        internal void Write(int position, byte[] bytes)
        {
            bytes.CopyTo(_data, position);
            _stream.Position = position;
            _stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _stream.Flush();
        }
    }
}
