/*
 * Managed handle over a native tag-length-value container. Typed overloads add values per tag,
 * which can be read back as bytes, text or integers. A wrapper either creates its own native
 * container or takes a pointer from native code, and Dispose destroys it in both cases. The
 * connector reaches the pointer through getTlvContainer. Once disposed, adds do nothing and reads
 * return null or 0.
 */
using System;

namespace soldetec
{
    public unsafe class TLVContainerCs : IDisposable
    {
        unsafe private TLVContainer* tlvContainer;

        public TLVContainerCs()
        {
            tlvContainer = TLVContainer.create();
        }

        /// <summary>
        /// Wraps a container owned by the caller; Dispose would destroy it.
        /// </summary>
        internal TLVContainerCs(TLVContainer* container)
        {
            tlvContainer = container;
        }

        private void deleteTlvContainer()
        {
            if (tlvContainer != null) {
                tlvContainer->destroy(1u);
                tlvContainer = null;
            }
            GC.KeepAlive(this);
        }
        /// <summary>
        /// The overloads differ only in the value type passed to native add, so the argument's C#
        /// type picks the encoding. A literal 5 selects the Int32 overload, and 5L selects this
        /// long one.
        /// </summary>
        public void add(UInt16 tag, long value)
        {
            if (tlvContainer != null) {
                unsafe {
                    tlvContainer->add(tag, value);
                }
            }
            GC.KeepAlive(this);
        }
        public void add(UInt16 tag, UInt32 value)
        {
            if (tlvContainer != null) {
                unsafe {
                    tlvContainer->add(tag, value);
                }
            }
            GC.KeepAlive(this);
        }

        public void add(UInt16 tag, Int32 value)
        {
            if (tlvContainer != null) {
                unsafe {
                    tlvContainer->add(tag, value);
                }
            }
            GC.KeepAlive(this);
        }
        public void add(UInt16 tag, UInt16 value)
        {
            if (tlvContainer != null) {
                unsafe {
                    tlvContainer->add(tag, value);
                }
            }
            GC.KeepAlive(this);
        }
        public void add(UInt16 tag, Int16 value)
        {
            if (tlvContainer != null) {
                unsafe {
                    tlvContainer->add(tag, value);
                }
            }
            GC.KeepAlive(this);
        }
        public void add(UInt16 tag, Byte value)
        {
            if (tlvContainer != null) {
                unsafe {
                    // The byte is reinterpreted as sbyte. In the default unchecked context, 200
                    // becomes -56, which has the same bit pattern, 0xC8.
                    tlvContainer->add(tag, (sbyte)value);
                }
            }
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Returns a copy of the value bytes, or null when the tag is absent.
        /// </summary>
        public byte[]? get(UInt16 tag)
        {
            byte[]? result = null;
            if (tlvContainer != null) {
                result = tlvContainer->get(tag);
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The value decoded as UTF-8, or null when the tag is absent.
        /// </summary>
        public String? getString(UInt16 tag)
        {
            String? result = null;
            if (tlvContainer != null) {
                result = tlvContainer->getString(tag);
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The value read as a big-endian number of 1 to 8 bytes, or null when the tag is absent or
        /// has another length.
        /// </summary>
        public Int32? getInt32(UInt16 tag)
        {
            long value;
            Int32? result = null;
            if (tlvContainer != null && tlvContainer->getInt64(tag, &value)) {
                // The cast keeps only the low 32 bits, so a stored 4294967301 comes back as 5.
                result = (Int32)value;
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// As getInt32, but 0 when the tag is absent.
        /// </summary>
        public long getInt64(UInt16 tag)
        {
            long value = 0L;
            if (tlvContainer != null) {
                // The native success flag is ignored. value starts at 0, so a lookup that leaves
                // it untouched yields 0, which cannot be told apart from a stored 0.
                tlvContainer->getInt64(tag, &value);
            }
            GC.KeepAlive(this);
            return value;
        }

        public void clear()
        {
            if (tlvContainer != null) {
                unsafe {
                    // Empties the native container but keeps the pointer, so the wrapper can be
                    // filled again.
                    tlvContainer->clear();
                }
            }
            GC.KeepAlive(this);
        }
        /// <summary>
        /// The pointer is lent out, and ownership stays with this wrapper. After Dispose it is
        /// null.
        /// </summary>
        internal unsafe TLVContainer* getTlvContainer() {
            return tlvContainer;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) {
                deleteTlvContainer();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
