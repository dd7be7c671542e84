// Stands in for the POS vendor's native ECR library: the TLV container, kept in native memory.
// Numbers are stored as big-endian bytes of their width, text as UTF-8 bytes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace soldetec
{
    public unsafe struct TLVContainer
    {
        /// <summary>
        /// GCHandle of the managed tag -> bytes map.
        /// </summary>
        private IntPtr items;

        public static TLVContainer* create()
        {
            TLVContainer* container = (TLVContainer*)NativeMemory.AllocZeroed((nuint)sizeof(TLVContainer));
            container->items = GCHandle.ToIntPtr(GCHandle.Alloc(new Dictionary<ushort, byte[]>()));
            return container;
        }

        private Dictionary<ushort, byte[]> map
        {
            get { return (Dictionary<ushort, byte[]>)GCHandle.FromIntPtr(items).Target!; }
        }

        public void add(ushort tag, long value)
        {
            put(tag, value, 8);
        }

        public void add(ushort tag, uint value)
        {
            put(tag, value, 4);
        }

        public void add(ushort tag, int value)
        {
            put(tag, value, 4);
        }

        public void add(ushort tag, ushort value)
        {
            put(tag, value, 2);
        }

        public void add(ushort tag, short value)
        {
            put(tag, value, 2);
        }

        public void add(ushort tag, sbyte value)
        {
            put(tag, value, 1);
        }

        internal void add(ushort tag, string text)
        {
            map[tag] = Encoding.UTF8.GetBytes(text);
        }

        private void put(ushort tag, long value, int width)
        {
            byte[] data = new byte[width];
            for (int i = 0; i < width; i++)
            {
                data[i] = (byte)(value >> (8 * (width - 1 - i)));
            }
            map[tag] = data;
        }

        public void clear()
        {
            map.Clear();
        }

        /// <summary>
        /// A copy of the value bytes, or null when the tag is absent.
        /// </summary>
        public byte[]? get(ushort tag)
        {
            return map.TryGetValue(tag, out byte[]? data) ? (byte[])data.Clone() : null;
        }

        /// <summary>
        /// Reads a value of 1..8 bytes as an unsigned big-endian number; false when the tag is absent
        /// or has another length.
        /// </summary>
        public bool getInt64(ushort tag, long* value)
        {
            if (!map.TryGetValue(tag, out byte[]? data) || data.Length < 1 || data.Length > 8)
            {
                return false;
            }
            long result = 0;
            foreach (byte b in data)
            {
                result = (result << 8) | b;
            }
            *value = result;
            return true;
        }

        internal string? getString(ushort tag)
        {
            return map.TryGetValue(tag, out byte[]? data) ? Encoding.UTF8.GetString(data) : null;
        }

        /// <summary>
        /// Bit 0 of flags frees the container itself.
        /// </summary>
        public void destroy(uint flags)
        {
            GCHandle.FromIntPtr(items).Free();
            items = IntPtr.Zero;
            if ((flags & 1) != 0)
            {
                NativeMemory.Free(Unsafe.AsPointer(ref this));
            }
        }
    }
}
