/*
 * Base wrapper around a native request pointer that subclasses cast to their own types. getCrn
 * returns 0 without a request, encode builds a TLV container, and Dispose destroys the native
 * request.
 */
using System;

namespace soldetec
{
    public abstract unsafe class BaseRequestCs : IDisposable
    {
        protected unsafe BaseRequest* request;

        public long getCrn()
        {
            long result;
            if (request != null)
            {
                long num = request->getCrn();
                GC.KeepAlive(this);
                result = num;
            }
            else
            {
                GC.KeepAlive(this);
                result = 0L;
            }
            return result;
        }

        /// <summary>
        /// Returns a new container with the request's tags (A000 operation, A001 CRN, A002 amount,
        /// A003 currency); an empty one when no native request is attached.
        /// </summary>
        public TLVContainerCs encode()
        {
            // Either branch returns a wrapper whose Dispose destroys its native container, so the
            // caller has to dispose the result.
            TLVContainerCs result = (request != null) ? new TLVContainerCs(request->encode()) : new TLVContainerCs();
            GC.KeepAlive(this);
            return result;
        }

        private void deleteRequest()
        {
            if (request != null)
            {
                request->destroy(1u);
                // Clearing the pointer makes a second Dispose, and any later getter, see no
                // request at all.
                request = null;
            }
            GC.KeepAlive(this);
        }

        internal unsafe BaseRequestCs() {
            request = null;
        }

        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released, so only Dispose() frees the request.
            if (disposing)
            {
                deleteRequest();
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
