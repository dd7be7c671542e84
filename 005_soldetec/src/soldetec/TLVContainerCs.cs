using System;

namespace soldetec
{
    /// <summary>
    /// Owns one native TLV container; every member is a no-op or returns a default once the pointer
    /// is null.
    /// </summary>
    public unsafe class TLVContainerCs : IDisposable
    {
        unsafe private TLVContainer* tlvContainer;
        private void deleteTlvContainer()
        {
            if (tlvContainer != null) {
                TLVContainer* container = tlvContainer;
                if (container != null) {
                    container->destroy(1u);
                }
            }
            // Keeps this wrapper reachable until the native call above has returned, so the
            // finalizer cannot run in the middle of it.
            GC.KeepAlive(this);
        }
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
        /// <summary>
        /// The byte is reinterpreted as a signed byte for the native overload, so values from 128
        /// to 255 reach it as negative numbers; 200 arrives as -56.
        /// </summary>
        public void add(UInt16 tag, Byte value)
        {
            if (tlvContainer != null) {
                unsafe {
                    tlvContainer->add(tag, (sbyte)value);
                }
            }
            GC.KeepAlive(this);
        }
        public void clear()
        {
            if (tlvContainer != null) {
                unsafe {
                    tlvContainer->clear();
                }
            }
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Returns the raw pointer without keeping the wrapper alive, so the caller must hold a
        /// reference to this object while it uses the pointer.
        /// </summary>
        internal unsafe TLVContainer* getTlvContainer() {
            TLVContainer* result = tlvContainer;
            return result;
        }
        /// <summary>
        /// The native object is destroyed only on an explicit Dispose; a finalizer pass with
        /// disposing false leaves it alone.
        /// </summary>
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
