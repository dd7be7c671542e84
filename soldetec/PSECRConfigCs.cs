/*
 * Owns a native connection configuration built from serial-port settings and exposes its fields
 * through getters. The constructor creates the native object and Dispose destroys it.
 * PSECRConnectorCs receives the raw pointer through getConfig. After Dispose, every numeric getter
 * returns 0 and every string getter returns null.
 */
using System;

namespace soldetec
{
    public unsafe partial class PSECRConfigCs : IDisposable
    {
        unsafe private PSECRConfig* config;

        /// <summary>
        /// The short form fills in 115200 baud, 8 data bits, parity "N" and 1 stop bit. For
        /// example, PSECRConfigCs(1, "COM3") is the same as PSECRConfigCs(1, "COM3", 115200, 8,
        /// "N", 1).
        /// </summary>
        public PSECRConfigCs(int uuid,String comName): this(uuid, comName, 115200, 8, "N", 1) {
        }

        public PSECRConfigCs(int uuid, String comName, int speed, int dataBits, String parity, int stopBits) {
            // No argument is checked here. Whatever the native create call returns, null included,
            // becomes the config pointer, and a null pointer sends every getter to its default.
            config = PSECRConfig.create(uuid, comName, speed, dataBits, parity, stopBits);
        }

        private void deleteConfig() {
            if (!(null == config)) {
                // Clearing the pointer after destroy makes a repeated Dispose skip it and makes
                // the getters fall back to defaults.
                config->destroy(1u);
                config = null;
            }
            GC.KeepAlive(this);
        }

        public int getUuid() {
            int result;
            if (!(null == config)) {
                unsafe {
                    int nUuid = config->getUuid();
                    GC.KeepAlive(this);
                    result = nUuid;
                }
            }
            else {
                GC.KeepAlive(this);
                result = 0;
            }
            return result;
        }

        public String getComName() {
            String result;
            if (!(null == config)) {
                unsafe{
                    // The text is copied right away, so the returned string stays valid after the
                    // config is disposed.
                    String pszCom = new String(config->getComName());
                    GC.KeepAlive(this);
                    result = pszCom;
                }
            }
            else {
                GC.KeepAlive(this);
                result = null;
            }
            return result;
        }

        public int getDataBits() {
            int result;
            if (!(null == config)) {
                unsafe{
                    int getDataBits = config->getDataBits();
                    GC.KeepAlive(this);
                    result = getDataBits;
                }
            }
            else {
                GC.KeepAlive(this);
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// These constructors never pass a host, port or mode, so those values are whatever the
        /// native create call stored.
        /// </summary>
        public String getHost() {
            String result;
            if (!(null == config)) {
                unsafe{
                    String pszHost = new String(config->getHost());
                    GC.KeepAlive(this);
                    result = pszHost;
                }
            }
            else {
                GC.KeepAlive(this);
                result = null;
            }
            return result;
        }

        public int getMode() {
            int result;
            if (!(null == config)) {
                unsafe{
                    int getMode = config->getMode();
                    GC.KeepAlive(this);
                    result = getMode;
                }
            }
            else {
                GC.KeepAlive(this);
                result = 0;
            }
            return result;
        }

        public String getParity() {
            String result;
            if (!(null == config)) {
                unsafe{
                    String pszParity = new String(config->getParity());
                    GC.KeepAlive(this);
                    result = pszParity;
                }
            }
            else {
                GC.KeepAlive(this);
                result = null;
            }
            return result;
        }

        public int getPort() {
            int result;
            if (!(null == config)) {
                unsafe{
                    int getPort = config->getPort();
                    GC.KeepAlive(this);
                    result = getPort;
                }
            }
            else {
                GC.KeepAlive(this);
                result = 0;
            }
            return result;
        }

        public int getSpeed() {
            int result;
            if (!(null == config)) {
                unsafe{
                    int getspeed = config->getSpeed();
                    GC.KeepAlive(this);
                    result = getspeed;
                }
            }
            else {
                GC.KeepAlive(this);
                result = 0;
            }
            return result;
        }

        public int getStopBits() {
            int result;
            if (!(null == config)) {
                unsafe{
                    int getStopBits = config->getStopBits();
                    GC.KeepAlive(this);
                    result = getStopBits;
                }
            }
            else {
                GC.KeepAlive(this);
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Ownership of the pointer stays with this wrapper. After Dispose this returns null.
        /// </summary>
        internal unsafe PSECRConfig* getConfig()
        {
            return config;
        }
        
    protected virtual void Dispose(bool disposing){
    // Only the disposing path frees the native config. With false, nothing happens.
    if (disposing) {
        deleteConfig();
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
