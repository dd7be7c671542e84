/*
 * Runs a card sale on a POS terminal over a serial link and waits for its outcome. Pay opens a
 * connector on the port named in ComPortSettings.PosCom and registers a PosPrintListener on the
 * incoming channel. It then sends a sale request on the transaction channel and polls the listener
 * once a second until it reports the transaction done or a countdown runs out. The connector is
 * closed in a finally once Pay ends. writeText lets this class act as the text sink passed to
 * TLVContainerPrinting.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using Microsoft.Extensions.Logging;
using soldetec;

namespace HardwareAccess.Services
{
    public class PosPaymentService : OnUiMessage
    {
        /// <summary>
        /// execute returns this on success; any other value ends Pay with false after logging the
        /// error description from the response.
        /// </summary>
        private const int ResultSuccess = 0;

        private const ushort TagOperation = EcrConstantsCs.TagOperation;
        private const ushort TagCrn = EcrConstantsCs.TagCrn;
        private const ushort TagAmount = EcrConstantsCs.TagAmount;
        private const ushort TagResult = EcrConstantsCs.TagResult;
        private const ushort TagErrorDescription = EcrConstantsCs.TagMessage;
        private const ushort TagClientReceipt = EcrConstantsCs.TagReceipt;
        private const ushort TagResponseCode = EcrConstantsCs.TagResponseCode;
        private const ushort TAG_CODE_19_BSM_CSC = EcrConstantsCs.TagCustomTlv;

        private readonly ComPortSettings _commSettings;
        private readonly ILogger _logger;

        public PosPaymentService(ComPortSettings commSettings, ILogger<PosPaymentService> logger)
        {
            _commSettings = commSettings;
            _logger = logger;
        }

        /// <summary>
        /// Returns true once the listener reports the transaction done, and false when execute
        /// fails or the countdown ends. Throws HardwareAccessException when open returns 1.
        /// </summary>
        public async Task<bool> Pay(long amount, long crn, uint currencyCode)
        {
            var config = new PSECRConfigCs(11, _commSettings.PosCom, 115200, 8, "N", 1);

            var psEcrConnector = new PSECRConnectorCs(config);

            var pinger = new PingerCs(psEcrConnector);
            pinger.setPingTimeout(60000);

            int connectResult = psEcrConnector.open();
            
            // The try starts after open, so the finally closes the connector on every exit,
            // including the throw below and the awaited polling task.
            try
            {
                // Only a result of 1 counts as a configuration error; other values go on to the
                // sale request.
                if (connectResult == 1)
                {
                    string errorMessage = "Invalid POS configuration.";
                    _logger.LogError(errorMessage);
                    throw new HardwareAccessException(errorMessage);
                }

                // Registered before the request is sent, so the polling loop below reads this
                // listener's state for this transaction.
                PosPrintListener listener = new PosPrintListener(_logger);

                psEcrConnector.setTLVCallback(listener, EcrConstantsCs.IncomingChannel);

                BaseRequestCs request = new SaleRequestCs(amount, crn, currencyCode);

                TLVContainerCs resp = new TLVContainerCs();

                TLVContainerCs req = request.encode();

                var executeResult = psEcrConnector.execute(req, resp, EcrConstantsCs.TransactionChannel, 15000);

                if (executeResult != ResultSuccess)
                {
                    _logger.LogWarning("Transaction failed with status: " + resp.getString(TagErrorDescription));
                    return false;
                }

                // Polling runs on a pool thread, so the one-second Thread.Sleep does not block the
                // caller. The await keeps the outer finally from closing the connector until
                // polling ends.
                return await Task.Run(() =>
                {
                    // Countdown in one-second steps: starting at 60, with no extension request and
                    // no completion, the loop sleeps 60 times and then returns false.
                    int timeOut = 60;

                    while (true)
                    {
                        // An extension replaces the remaining count with the listener's value, so
                        // 120 restarts the wait at 120 seconds. Resetting the flag stops the same
                        // request from being applied again on the next pass.
                        if (listener.isRequest())
                        {
                            timeOut = listener.getExtendTo();
                            listener.resetRequestReceived();
                            _logger.LogInformation("Extend TO request received " + timeOut.ToString());
                        }
                        else
                        {
                            _logger.LogDebug("Waiting response from POS " + timeOut.ToString());
                        }

                        if (listener.isTxnDone())
                        {
                            // This block only logs details of the finished transaction; any
                            // exception is swallowed, so completion still returns true.
                            try
                            {
                                _logger.LogDebug("Trying to identify POS transaction id.");

                                listener.onResponse(req, resp, EcrConstantsCs.TransactionChannel);

                                _logger.LogDebug("TagOperation: " + resp.getString(TagOperation));

                                _logger.LogDebug("TagCrn: " + resp.getInt64(TagCrn));

                                _logger.LogDebug("TagAmount: " + resp.getInt64(TagAmount));

                                _logger.LogDebug("TagResult: " + resp.getInt32(TagResult));

                                _logger.LogDebug("TagResponseCode: " + resp.getString(TagResponseCode));

                                _logger.LogDebug("TagMessage: " + resp.getString(TagErrorDescription));

                                _logger.LogDebug("TagReceipt: " + resp.getString(TagClientReceipt));

                                _logger.LogDebug("Trying to print TLV object. Method 1");

                                TLVContainerPrinting.printContainer(_logger, req, this);

                                _logger.LogDebug("Trying to print TLV object. Method 2");

                                TLVContainerPrinting.printContainer(_logger, req, null);

                                _logger.LogDebug("Trying to print TLV object. Method 3");

                                TLVContainerPrinting.printContainer(null, req, this);

                                _logger.LogDebug("Trying to read TLV object as byte array.");

                                // The custom tag's bytes are shown as hex, and the regex joins
                                // digit-only neighbours. For example, "12-34-56" becomes
                                // "1234-56".
                                var container = resp.get(TAG_CODE_19_BSM_CSC);
                                string bitConverted = BitConverter.ToString(container);
                                string resultString = Regex.Replace(bitConverted, @"(\d+)(\-)(\d+)(\-)?", "$1$3$4");

                                _logger.LogDebug("TLV bytes: " + resultString);
                            }
                            catch
                            {
                                _logger.LogDebug("Failed to run code sample.");
                            }

                            return true;
                        }

                        Thread.Sleep(1000);
                        timeOut--;

                        if (timeOut <= 0)
                        {
                            _logger.LogInformation("Transaction response WAS NOT received from POS in time");
                            return false;
                        }
                    }
                });
            }
            finally
            {
                psEcrConnector.close();
            }
        }

        /// <summary>
        /// Receives each line TLVContainerPrinting prints when this instance is passed as the
        /// printer, and sends it to the debug log.
        /// </summary>
        public void writeText(string text)
        {
            _logger.LogDebug("TLV Printer: " + text);
        }
    }
}
