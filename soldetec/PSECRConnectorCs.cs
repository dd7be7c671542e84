/*
 * Owns a native connector built from a PSECRConfigCs and forwards open, close, connection status,
 * request execution and callback registration to it. Containers and callbacks are passed as raw
 * native pointers, so a callback wrapper must stay undisposed while the connector may still call
 * it. Without a native connector, open, the synchronous execute and both registrations return -1,
 * close returns 0 and isConnected returns false.
 */
using System;

namespace soldetec
{
    public unsafe partial class PSECRConnectorCs:IDisposable
    {
        unsafe private PSECRConnector* psEcrConnector;

        /// <summary>
        /// The connector keeps a pointer to the native config, so config must outlive it.
        /// </summary>
        public PSECRConnectorCs(PSECRConfigCs config) {
            // If the config was already disposed, getConfig yields null, and that null is what the
            // native create call receives.
            psEcrConnector = PSECRConnector.create(config.getConfig());
            // Keeps the config wrapper reachable until the native create call has returned.
            GC.KeepAlive(config);
        }

        private void deleteConnector() {
            if (!(null == psEcrConnector)) {
                // Destroy, then clear the pointer, so calling Dispose again does nothing.
                psEcrConnector->destroy(1u);
                psEcrConnector = null;
            }
            GC.KeepAlive(this);
        }

        public int open() {
            int result;
            if (!(null == psEcrConnector)) {
                unsafe{
                int num = psEcrConnector->open();
                GC.KeepAlive(this);
                result = num;
                }
            }
            else {
                GC.KeepAlive(this);
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Asynchronous form with no return value. Without a native connector it does nothing and
        /// never reaches the callback. A null request or callback wrapper throws
        /// NullReferenceException.
        /// </summary>
        public void execute(TLVContainerCs request, TLVCallbackClientCs callback, int channelId, int timeout) {
            if (!(null == psEcrConnector)) {
                unsafe{
                psEcrConnector->execute(request.getTlvContainer(), callback.getTlvCallbackClient(), channelId, timeout);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Synchronous form: the caller supplies and owns both containers. A null wrapper throws
        /// NullReferenceException before native code runs.
        /// </summary>
        public int execute(TLVContainerCs request, TLVContainerCs response, int channelId, int timeout) {
            int result;
            if (!(null == psEcrConnector)) {
                unsafe{
                int num = psEcrConnector->execute(request.getTlvContainer(), response.getTlvContainer(), channelId, timeout);
                GC.KeepAlive(this);
                result = num;
                }
            }
            else {
                GC.KeepAlive(this);
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Registers a client callback for one channel. setTLVCallback below takes a server
        /// callback instead, and the two names differ only in the case of one letter.
        /// </summary>
        public int setTLVCallBack(TLVCallbackClientCs callback, int channelId) {
            int result;
            if (!(null == psEcrConnector)) {
                unsafe{
                int num = psEcrConnector->setTLVCallBack(callback.getTlvCallbackClient(), channelId);
                GC.KeepAlive(this);
                result = num;
                }
            }
            else {
                GC.KeepAlive(this);
                result = -1;
            }
            return result;
        }

        public int setTLVCallback(TLVCallbackServerCs callback, int channelId) {
            int result;
            if (!(null == psEcrConnector)) {
                unsafe{
                int num = psEcrConnector->setTLVCallback(callback.getTlvCallbackServer(), channelId);
                GC.KeepAlive(this);
                result = num;
                }
            }
            else {
                GC.KeepAlive(this);
                result = -1;
            }
            return result;
        }

        public bool isConnected() {
            bool result;
            if (!(null == psEcrConnector)) {
                unsafe{
                bool num = psEcrConnector->isConnected();
                GC.KeepAlive(this);
                result = num;
                }
            }
            else {
                GC.KeepAlive(this);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Without a native connector, close reports 0 rather than the -1 the other calls use.
        /// </summary>
        public int close() {
            int result;
            if (!(null == psEcrConnector)) {
                unsafe{
                int num = psEcrConnector->close();
                GC.KeepAlive(this);
                result = num;
                }
            }
            else {
                GC.KeepAlive(this);
                result = 0;
            }
            return result;
        }

        internal unsafe PSECRConnector* getPsEcrConnector()
        {
            return psEcrConnector;
        }

    protected virtual void Dispose(bool disposing){
    if (disposing) {
        deleteConnector();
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
