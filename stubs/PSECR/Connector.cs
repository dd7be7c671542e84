// Stands in for the POS vendor's native ECR library (config, connector, pinger) and for the payment
// terminal the connector drives: a sale is answered here, then the terminal calls back on channel 2.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace soldetec
{
    public unsafe struct PSECRConfig
    {
        public const int SerialMode = 0;

        private int uuid;
        private sbyte* comName;
        private int speed;
        private int dataBits;
        private sbyte* parity;
        private int stopBits;
#pragma warning disable CS0649 // host and port belong to the network mode, which nothing creates
        private sbyte* host;
        private int port;
#pragma warning restore CS0649
        private int mode;

        public static PSECRConfig* create(int uuid, string comName, int speed, int dataBits, string parity, int stopBits)
        {
            PSECRConfig* config = (PSECRConfig*)NativeMemory.AllocZeroed((nuint)sizeof(PSECRConfig));
            config->uuid = uuid;
            config->comName = (sbyte*)Marshal.StringToHGlobalAnsi(comName);
            config->speed = speed;
            config->dataBits = dataBits;
            config->parity = (sbyte*)Marshal.StringToHGlobalAnsi(parity);
            config->stopBits = stopBits;
            config->mode = SerialMode;
            return config;
        }

        public int getUuid() => uuid;
        public sbyte* getComName() => comName;
        public int getSpeed() => speed;
        public int getDataBits() => dataBits;
        public sbyte* getParity() => parity;
        public int getStopBits() => stopBits;
        public sbyte* getHost() => host;
        public int getPort() => port;
        public int getMode() => mode;

        public void destroy(uint flags)
        {
            Marshal.FreeHGlobal((IntPtr)comName);
            Marshal.FreeHGlobal((IntPtr)parity);
            Marshal.FreeHGlobal((IntPtr)host);
            comName = parity = host = null;
            if ((flags & 1) != 0)
            {
                NativeMemory.Free(Unsafe.AsPointer(ref this));
            }
        }
    }

    public unsafe struct PSECRConnector
    {
        public const int Ok = 0;
        public const int InvalidConfig = 1;
        public const int Declined = 2;
        public const int NotConnected = 3;
        public const int Unsupported = 4;

        private const ushort TagOperation = 0xA000;
        private const ushort TagCrn = 0xA001;
        private const ushort TagAmount = 0xA002;
        private const ushort TagCurrency = 0xA003;
        private const ushort TagResult = 0xA004;
        private const ushort TagFunction = 0xA005;
        private const ushort TagTimeout = 0xA006;
        private const ushort TagMessage = 0xA007;
        private const ushort TagReceipt = 0xA008;
        private const ushort TagResponseCode = 0xA00C;
        private const int IncomingChannel = 2;
        private const int Channels = 6;

        private PSECRConfig* config;
        private int connected;
        /// <summary>
        /// Registered callbacks by channel id (1..5), as pointer values.
        /// </summary>
        private fixed long servers[Channels];
        private fixed long clients[Channels];

        public static PSECRConnector* create(PSECRConfig* config)
        {
            PSECRConnector* connector = (PSECRConnector*)NativeMemory.AllocZeroed((nuint)sizeof(PSECRConnector));
            connector->config = config;
            return connector;
        }

        /// <summary>
        /// Only checks that a port name is set; no serial port is opened, whereas the native
        /// connector talks to the terminal over the configured port.
        /// </summary>
        public int open()
        {
            if (config == null || config->getComName() == null || *config->getComName() == 0)
            {
                return InvalidConfig;
            }
            connected = 1;
            return Ok;
        }

        public bool isConnected()
        {
            return connected != 0;
        }

        public int close()
        {
            connected = 0;
            return Ok;
        }

        public int setTLVCallback(TLVCallbackServer* callback, int channelId)
        {
            if (channelId < 1 || channelId >= Channels)
            {
                return -1;
            }
            servers[channelId] = (long)callback;
            return Ok;
        }

        public int setTLVCallBack(TLVCallbackClient* callback, int channelId)
        {
            if (channelId < 1 || channelId >= Channels)
            {
                return -1;
            }
            clients[channelId] = (long)callback;
            return Ok;
        }

        /// <summary>
        /// Asynchronous form: the answer goes to callback, or to the client registered on the channel.
        /// </summary>
        public void execute(TLVContainer* request, TLVCallbackClient* callback, int channelId, int timeout)
        {
            if (callback == null && channelId >= 1 && channelId < Channels)
            {
                callback = (TLVCallbackClient*)clients[channelId];
            }
            TLVContainer* response = TLVContainer.create();
            execute(request, response, channelId, timeout);
            if (callback != null)
            {
                callback->onResponse(response, channelId);
            }
            response->destroy(1u);
        }

        /// <summary>
        /// The terminal: approves a sale of a positive amount and returns 0; anything else is
        /// answered with a non-zero result, which is also returned. After an approval the channel-2
        /// server callback gets an INFO request (timeout extension), then the final SALE request.
        /// </summary>
        public int execute(TLVContainer* request, TLVContainer* response, int channelId, int timeout)
        {
            string operation = request->getString(TagOperation) ?? "";
            long crn = 0, amount = 0, currency = 0;
            request->getInt64(TagCrn, &crn);
            request->getInt64(TagAmount, &amount);
            request->getInt64(TagCurrency, &currency);

            int result;
            string code;
            string message;
            // The timeout is ignored and the answer comes at once. A real terminal waits for the
            // cardholder and can decline a valid amount, while here every positive SALE on an open
            // connector is approved.
            if (connected == 0)
            {
                result = NotConnected;
                code = "91";
                message = "TERMINAL NOT CONNECTED";
            }
            else if (operation != "SALE")
            {
                result = Unsupported;
                code = "12";
                message = "OPERATION NOT SUPPORTED: " + operation;
            }
            else if (amount <= 0)
            {
                result = Declined;
                code = "13";
                message = "DECLINED: INVALID AMOUNT";
            }
            else
            {
                result = Ok;
                code = "00";
                message = "APPROVED";
            }

            response->add(TagOperation, operation);
            response->add(TagCrn, crn);
            response->add(TagAmount, amount);
            response->add(TagResult, result);
            response->add(TagResponseCode, code);
            response->add(TagMessage, message);
            response->add(TagReceipt, operation + "\nCRN: " + crn + "\nAMOUNT: " + amount + "\nCURRENCY: " + currency
                + "\n" + message + " (" + code + ")\n");

            TLVCallbackServer* server = (TLVCallbackServer*)servers[IncomingChannel];
            if (result == Ok && server != null)
            {
                startNotify((IntPtr)server, crn, amount);
            }
            return result;
        }

        private static void startNotify(IntPtr target, long crn, long amount)
        {
            new Thread(() => notify((TLVCallbackServer*)target, crn, amount)) { IsBackground = true }.Start();
        }

        private static void notify(TLVCallbackServer* server, long crn, long amount)
        {
            Thread.Sleep(300);
            TLVContainer* request = TLVContainer.create();
            request->add(TagOperation, "INFO");
            request->add(TagFunction, 1);
            request->add(TagTimeout, "30");
            send(server, request);

            Thread.Sleep(300);
            request = TLVContainer.create();
            request->add(TagOperation, "SALE");
            request->add(TagCrn, crn);
            request->add(TagAmount, amount);
            send(server, request);
        }

        private static void send(TLVCallbackServer* server, TLVContainer* request)
        {
            TLVContainer* response = TLVContainer.create();
            server->onResponse(request, response, IncomingChannel);
            request->destroy(1u);
            response->destroy(1u);
        }

        public void destroy(uint flags)
        {
            connected = 0;
            if ((flags & 1) != 0)
            {
                NativeMemory.Free(Unsafe.AsPointer(ref this));
            }
        }
    }

    public unsafe struct Pinger
    {
        private PSECRConnector* connector;
        private DisconnectCallback* disconnectCallback;
        private int pingTimeout;
        private int enabled;
        private int lastPingTime;

        public static Pinger* create(PSECRConnector* connector)
        {
            Pinger* pinger = (Pinger*)NativeMemory.AllocZeroed((nuint)sizeof(Pinger));
            pinger->connector = connector;
            pinger->pingTimeout = 30000;
            pinger->lastPingTime = Environment.TickCount;
            return pinger;
        }

        public int setDisconnectCallBack(DisconnectCallback* callback)
        {
            disconnectCallback = callback;
            return 0;
        }

        /// <summary>
        /// True when the last ping time is within the timeout of now.
        /// </summary>
        public bool checkPingTime() => unchecked(Environment.TickCount - lastPingTime) <= pingTimeout;

        public void updateLastPingTime() => lastPingTime = Environment.TickCount;

        public int getLastPingTime() => lastPingTime;
        public void enablePing(bool flag) => enabled = flag ? 1 : 0;
        public bool getPingStatus() => enabled != 0;
        public int getPingTimeout() => pingTimeout;
        public void setPingTimeout(int timeout) => pingTimeout = timeout;

        public bool getIsConnectedAny()
        {
            return connector != null && connector->isConnected();
        }

        /// <summary>
        /// With pinging enabled: a connected terminal answers (last ping time moves on), otherwise
        /// the disconnect callback is told.
        /// </summary>
        public void ping()
        {
            // No ping is sent: a connector marked connected counts as an answer, where the native
            // pinger checks the terminal itself.
            if (enabled == 0)
            {
                return;
            }
            if (getIsConnectedAny())
            {
                lastPingTime = Environment.TickCount;
            }
            else if (disconnectCallback != null)
            {
                disconnectCallback->onDisconnect();
            }
        }

        public void destroy(uint flags)
        {
            if ((flags & 1) != 0)
            {
                NativeMemory.Free(Unsafe.AsPointer(ref this));
            }
        }
    }
}
