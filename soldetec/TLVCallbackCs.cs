/*
 * Two abstract bridges from native TLV callbacks to managed handlers. The client handler gets one
 * container, and the server handler gets a request and a response container. Each holds a native
 * callback pointer that the connector reads through an internal getter. callOnResponse and
 * callOnError run the handlers only while that pointer is set, wrapping raw containers in
 * TLVContainerCs. Dispose destroys the native callback and clears the pointer, so later calls are
 * ignored.
 */
using System;
using System.Runtime.ExceptionServices;

namespace soldetec
{
    public abstract unsafe partial class TLVCallbackClientCs : IDisposable
    {
        private unsafe TLVCallbackClient* tlvCallbackClient;

        public abstract void onResponse(TLVContainerCs response, int channelId);
        public abstract void onError(int errCode);

        private void destroyCallback()
        {
            finalizeCallback();
        }

        private void finalizeCallback()
        {
            if (tlvCallbackClient != null)
            {
                tlvCallbackClient->destroy(1u);
                // Clearing the pointer also switches off callOnError and callOnResponse for this
                // wrapper.
                tlvCallbackClient = null;
            }
        }

        internal unsafe TLVCallbackClient* getTlvCallbackClient()
        {
            return tlvCallbackClient;
        }

        internal unsafe void callOnError(int errCode)
        {
            if (tlvCallbackClient != null)
            {
                onError(errCode);
            }
        }

        internal unsafe void callOnResponse(TLVContainer* response, int channelId)
        {
            if (tlvCallbackClient != null)
            {
                // This wrapper holds the native container directly, so disposing it inside the
                // handler runs destroy on that container.
                onResponse(new TLVContainerCs(response), channelId);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                destroyCallback();
            }
            else
            {
                // Both branches release the native callback, so the non-disposing path frees it
                // too.
                finalizeCallback();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    public abstract unsafe partial class TLVCallbackServerCs : IDisposable
    {
        private unsafe TLVCallbackServer* tlvCallbackServer;

        /// <summary>
        /// Creates the native callback, which forwards the connector's calls to callOnResponse and
        /// callOnError until Dispose.
        /// </summary>
        protected TLVCallbackServerCs()
        {
            tlvCallbackServer = TLVCallbackServer.create(this);
        }

        public abstract void onResponse(TLVContainerCs request, TLVContainerCs response, int channelId);
        public abstract void onError(int errCode);

        private void destroyCallback()
        {
            finalizeCallback();
        }

        private void finalizeCallback()
        {
            if (tlvCallbackServer != null)
            {
                tlvCallbackServer->destroy(1u);
                tlvCallbackServer = null;
            }
        }

        internal unsafe TLVCallbackServer* getTlvCallbackServer()
        {
            return tlvCallbackServer;
        }

        internal unsafe void callOnError(int errCode)
        {
            if (tlvCallbackServer != null)
            {
                onError(errCode);
            }
        }

        internal unsafe void callOnResponse(TLVContainer* request, TLVContainer* response, int channelId)
        {
            if (tlvCallbackServer != null)
            {
                // Each call makes two separate wrappers, one per native container, and disposing
                // either one destroys its container.
                onResponse(new TLVContainerCs(request), new TLVContainerCs(response), channelId);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                destroyCallback();
            }
            else
            {
                // Here too, the non-disposing path destroys the native callback.
                finalizeCallback();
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
