/*
 * Managed side of a native disconnect callback. Subclasses implement onDisconnect, and
 * callOnDisconnect runs it only while the native callback pointer is set. Dispose destroys the
 * native callback and clears the pointer, so later disconnect calls routed through
 * callOnDisconnect are ignored.
 */
using System;
using System.Runtime.ExceptionServices;

namespace soldetec
{
    public abstract unsafe partial class DisconnectCallbackCs : IDisposable
    {
        private unsafe DisconnectCallback* disconnectCallback;

        public abstract void onDisconnect();

        private void destroyCallback()
        {
            finalizeCallback();
        }

        private void finalizeCallback()
        {
            if (disconnectCallback != null) {
                disconnectCallback->destroy(1u);
                disconnectCallback = null;
            }
        }

        internal unsafe DisconnectCallback* getDisconnectCallback()
        {
            return disconnectCallback;
        }

        internal unsafe void callOnDisconnect()
        {
            if (disconnectCallback != null) {
                onDisconnect();
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) {
                destroyCallback();
            }
            else {
                // The request and response wrappers free nothing when disposing is false. Here
                // that path also frees the native callback.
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
