using System;
using Microsoft.Extensions.Logging;
using soldetec;

namespace HardwareAccess.Services
{
    /// <summary>
    /// Callback sink for the POS connector. It records extend-timeout requests and exposes the
    /// library's txn_done flag to the polling loop.
    /// </summary>
    public class PosPrintListener : TLVCallbackServerCs
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Written from the connector's callback and read by the polling thread; the field has no
        /// locking or volatile marker.
        /// </summary>
        private bool _requestReceived = false;
        private int _newTimeout;

        public PosPrintListener(ILogger logger)
        {
            _logger = logger;
        }

        public bool isTxnDone()
        {
            return txn_done;
        }

        public bool isRequest()
        {
            return _requestReceived;
        }

        public void resetRequestReceived()
        {
            _requestReceived = false;
        }

        public int getExtendTo()
        {
            return _newTimeout;
        }

        /// <summary>
        /// Always returns 1 and only logs the request.
        /// </summary>
        public override int onRequest(TLVRequestCs request)
        {
            _logger.LogDebug("onRequest called", request);
            return 1;
        }

        /// <summary>
        /// Works on a copy of the request, so the caller's req container keeps its original CRN and
        /// original-transaction flag.
        /// </summary>
        public override int onResponse(TLVContainerCs request, TLVContainerCs response, int enc)
        {
            TLVContainerCs container = new TLVContainerCs(request);
            container.put(PSECR_TAG.TagEncoding, enc);
            container.putInt64(PSECR_TAG.TagCrn, ChangeOrderNumber(container.getInt64(PSECR_TAG.TagCrn)));
            
            bool originalTransaction = container.getBoolean(PSECR_TAG.TagOriginalTransaction);
            if (originalTransaction)
            {
                container.putBoolean(PSECR_TAG.TagOriginalTransaction, false);
            }
            
            _logger.LogDebug("onResponse called request {0}", container.getString());
            container.printTLVbyname();

            _logger.LogDebug("--------------------------");

            _logger.LogDebug("onResponse called  response {0}", response.getString());
            response.printTLVbyname();
            return 1;
        }

        public override int onDisplay(String item)
        {
            _logger.LogDebug("POS Message: " + item);
            return 0;
        }

        public override int onLog(string message)
        {
            _logger.LogDebug("POS Message: " + message);
            return 0;
        }

        /// <summary>
        /// Stores the requested timeout for the polling loop, which reads it as a new number of
        /// one-second ticks.
        /// </summary>
        public override int onExtend(int timeout)
        {
            _logger.LogDebug("POS Message: " + timeout);
            _requestReceived = true;
            _newTimeout = timeout;
            return 0;
        }
        
        /// <summary>
        /// Pads the CRN to 18 digits, keeps the first 17 and appends a random digit. Next(0, 9)
        /// yields 0 to 8, so the last digit is never 9. Values with more than 18 digits keep only
        /// their first 17 digits.
        /// </summary>
        static long ChangeOrderNumber(long originalCrn)
        {
            var crnString = originalCrn.ToString("D18");
            // Parsing drops leading zeros, so 000000000000000123 becomes 12 followed by the new
            // digit.
            var mod = long.Parse(crnString.Substring(0, 17));
            var lastDigit = new Random().Next(0, 9);

            return long.Parse($"{mod}{lastDigit}");
        }
    }
}
