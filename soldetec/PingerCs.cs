/*
 * Wraps a native pinger object for managed callers. The constructor creates it from the
 * connector's native handle. Each method then calls into it when the pointer is set, and otherwise
 * returns a fallback: -1 for numbers, false for flags, nothing for void calls. Dispose destroys
 * the native object and clears the pointer, after which every method takes the fallback path.
 * GC.KeepAlive(this) after each native call keeps the wrapper reachable until that call has
 * returned.
 */
namespace soldetec
{
    using System;
    using System.Runtime.InteropServices;

    public partial class PingerCs : IDisposable
    {
        /// <summary>
        /// Native object owned by this wrapper and freed only in Dtor; it is null after that, or if
        /// Pinger.create returned null.
        /// </summary>
        private unsafe Pinger* pinger;

        public unsafe PingerCs(PSECRConnectorCs connector)
        {
            pinger = Pinger.create(connector.getPsEcrConnector());
            // Keeps the connector wrapper reachable until create has returned, while its native
            // connector is still in use.
            GC.KeepAlive(connector);
        }

        private unsafe void Dtor()
        {
            if (pinger != null)
            {
                // The pointer is cleared right after destroy, so a second Dispose does nothing and
                // later calls never reach the freed object.
                pinger->destroy(1u);
                pinger = null;
            }
            GC.KeepAlive(this);
        }

        public unsafe int setDisconnectCallBack(DisconnectCallbackCs callback)
        {
            if (pinger != null)
            {
                // Passes on the callback's own native callback; a null callback throws
                // NullReferenceException before the native call is made.
                int result = (pinger->setDisconnectCallBack(callback.getDisconnectCallback()));
                GC.KeepAlive(this);
                return result;
            }
            else
            {
                GC.KeepAlive(this);
                return -1;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool checkPingTime()
        {
            if (pinger != null)
            {
                // True while the last ping is within the ping timeout; the last ping time is left
                // as it is. With no native pinger the answer is false.
                bool result = (pinger->checkPingTime());
                GC.KeepAlive(this);
                return result;
            }
            else
            {
                GC.KeepAlive(this);
                return false;
            }
        }

        public unsafe void updateLastPingTime(int time)
        {
            if (pinger != null)
            {
                pinger->updateLastPingTime();
            }
            GC.KeepAlive(this);
        }

        public unsafe int getLastPingTime()
        {
            if (pinger != null)
            {
                int result = (pinger->getLastPingTime());
                GC.KeepAlive(this);
                return result;
            }
            else
            {
                GC.KeepAlive(this);
                return -1;
            }
        }

        public unsafe void enablePing([MarshalAs(UnmanagedType.U1)] bool flag)
        {
            if (pinger != null)
            {
                pinger->enablePing(flag);
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool getPingStatus()
        {
            if (pinger != null)
            {
                bool result = (pinger->getPingStatus());
                GC.KeepAlive(this);
                return result;
            }
            else
            {
                GC.KeepAlive(this);
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool getIsConnectedAny()
        {
            if (pinger != null)
            {
                bool result = (pinger->getIsConnectedAny());
                GC.KeepAlive(this);
                return result;
            }
            else
            {
                GC.KeepAlive(this);
                return false;
            }
        }

        public unsafe void execute()
        {
            if (pinger != null)
            {
                // Sends one ping through the native pinger; after Dispose this does nothing.
                pinger->ping();
            }
            GC.KeepAlive(this);
        }

        public unsafe int getPingTimeout()
        {
            if (pinger != null)
            {
                int result = (pinger->getPingTimeout());
                GC.KeepAlive(this);
                return result;
            }
            else
            {
                GC.KeepAlive(this);
                return -1;
            }
        }

        public unsafe void setPingTimeout(int timeout)
        {
            if (pinger != null)
            {
                pinger->setPingTimeout(timeout);
            }
            GC.KeepAlive(this);
        }
        virtual protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Only the explicit Dispose path frees the native pinger; Dispose(false) leaves it in
            // place.
            if (disposing)
            {
                Dtor();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Stops any finalizer from running once the native object has already been freed.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        }
}
