/*
 * Base wrapper for native responses. It holds the pointer that subclasses cast to their own
 * response types and reads the fields all responses share: CRN, response code, message and result.
 * Dispose frees the native object. Numbers fall back to 0 and strings to null when the pointer or
 * the native text is missing.
 */
using System;

namespace soldetec
{
    public abstract unsafe class BaseResponseCs : IDisposable
    {
        /// <summary>
        /// The base constructor never assigns this. While it is null, every getter here and in the
        /// subclasses returns 0 or null.
        /// </summary>
        protected unsafe BaseResponse* response;

        public long getCrn()
        {
            long result;
            if (response != null) {
                long num = response->getCrn();
                GC.KeepAlive(this);
                result = num;
            }
            else {
                GC.KeepAlive(this);
                result = 0L;
            }
            return result;
        }

        public String getRespCode()
        {
            if (response != null) {
                unsafe {
                    sbyte* pszRespCode = response->getRespCode();
                    if (pszRespCode != null) {
                        GC.KeepAlive(this);
                        // The native text is copied, so the returned string stays valid after the
                        // response is disposed.
                        return new String(pszRespCode);
                    }
                }
            }
            return null;
        }
        public String getMessage()
        {
            if (response != null) {
                unsafe {
                    sbyte* pszMessage = response->getMessage();
                    if (pszMessage != null) {
                        GC.KeepAlive(this);
                        return new String(pszMessage);
                    }
                }
            }
            return null;
        }

        public UInt32 getResult() {
            UInt32 value;
            if (response != null) {
                UInt32 num = response->getResult();
                GC.KeepAlive(this);
                value = num;
            }
            else {
                GC.KeepAlive(this);
                value = 0U;
            }
            return value;
        }

        private void deleteResponse()
        {
            if (response != null) {
                response->destroy(1u);
                // Clearing the pointer after destroy means a second Dispose skips the destroy.
                response = null;
            }
            GC.KeepAlive(this);
        }

        internal BaseResponseCs()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing) {
                deleteResponse();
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
