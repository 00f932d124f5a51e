// Replacement for DiscUtils.Registry's key, which no package serves: see RegistryHive.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiscUtils.Registry
{
    public sealed class RegistryKey
    {
        private const int TYPE_STRING = 1;
        private const int TYPE_EXPANDABLE_STRING = 2;
        private const int TYPE_DWORD = 4;

        private readonly RegistryHive _hive;
        private readonly int _nk;

        internal RegistryKey(RegistryHive hive, uint cellOffset, string parentPath)
        {
            _hive = hive;
            _nk = hive.Position(cellOffset);
            if (hive.ReadString(_nk, 2, true) != "nk") throw new IOException("Not a key node at cell " + cellOffset);

            // The root's path is empty, so its subkeys' paths start with their own names.
            string name = hive.ReadString(_nk + 0x4C, hive.ReadUInt16(_nk, 0x48), (hive.ReadUInt16(_nk, 0x02) & 0x20) != 0);
            if (parentPath == null) Name = string.Empty;
            else Name = parentPath.Length == 0 ? name : parentPath + "\\" + name;
        }

        /// <summary>
        /// The key's path below the root, e.g. ControlSet001\Services\atapi.
        /// </summary>
        public string Name { get; private set; }

        public int SubKeyCount
        {
            get { return (int)_hive.ReadUInt32(_nk, 0x14); }
        }

        public int ValueCount
        {
            get { return (int)_hive.ReadUInt32(_nk, 0x24); }
        }

        public IEnumerable<RegistryKey> SubKeys
        {
            get
            {
                List<RegistryKey> result = new List<RegistryKey>();
                if (SubKeyCount > 0) addSubKeys(_hive.ReadUInt32(_nk, 0x1C), result);
                return result;
            }
        }

        /// <summary>
        /// Reads an lf, lh or li list, or an ri list of such lists.
        /// </summary>
        private void addSubKeys(uint listOffset, List<RegistryKey> result)
        {
            int list = _hive.Position(listOffset);
            string kind = _hive.ReadString(list, 2, true);
            int count = _hive.ReadUInt16(list, 2);
            int step;
            if (kind == "lf" || kind == "lh") step = 8;
            else if (kind == "li" || kind == "ri") step = 4;
            else throw new IOException("Unknown subkey list: " + kind);

            for (int i = 0; i < count; i++)
            {
                uint offset = _hive.ReadUInt32(list, 4 + i * step);
                if (kind == "ri") addSubKeys(offset, result);
                else result.Add(new RegistryKey(_hive, offset, Name));
            }
        }

        /// <summary>
        /// File position of the key value named name (without regard to case), or -1.
        /// </summary>
        private int findValue(string name)
        {
            int count = ValueCount;
            if (count < 1) return -1;
            int list = _hive.Position(_hive.ReadUInt32(_nk, 0x28));
            for (int i = 0; i < count; i++)
            {
                int vk = _hive.Position(_hive.ReadUInt32(list, i * 4));
                string valueName = _hive.ReadString(vk + 0x14, _hive.ReadUInt16(vk, 0x02), (_hive.ReadUInt16(vk, 0x10) & 1) != 0);
                if (string.Equals(valueName, name ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return vk;
            }
            return -1;
        }

        /// <summary>
        /// File position of a value's data: its data offset field itself when the data is stored
        /// inline.
        /// </summary>
        private int dataPosition(int vk, out int size)
        {
            uint rawSize = _hive.ReadUInt32(vk, 0x04);
            size = (int)(rawSize & 0x7FFFFFFF);
            return (rawSize & 0x80000000) != 0 ? vk + 0x08 : _hive.Position(_hive.ReadUInt32(vk, 0x08));
        }

        /// <summary>
        /// A DWORD as int, a string as string, any other type as its bytes; null when absent.
        /// </summary>
        public object GetValue(string name)
        {
            int vk = findValue(name);
            if (vk < 0) return null;

            byte[] data = _hive.ReadBytes(dataPosition(vk, out int size), size);
            switch ((int)_hive.ReadUInt32(vk, 0x0C))
            {
                case TYPE_DWORD:
                    return BitConverter.ToInt32(data, 0);
                case TYPE_STRING:
                case TYPE_EXPANDABLE_STRING:
                    return Encoding.Unicode.GetString(data).TrimEnd('\0');
                default:
                    return data;
            }
        }

        /// <summary>
        /// Writes an int into an existing DWORD value, in place.
        /// </summary>
        public void SetValue(string name, object value)
        {
            int vk = findValue(name);
            if (vk < 0 || !(value is int) || _hive.ReadUInt32(vk, 0x0C) != TYPE_DWORD)
                throw new NotSupportedException("Only an int can be written, into an existing DWORD value: " + name);

            _hive.Write(dataPosition(vk, out int _), BitConverter.GetBytes((int)value));
        }
    }
}
