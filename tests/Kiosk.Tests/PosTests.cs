/*
 * Drives the payment terminal wrapper without a terminal. Hand-built TLV requests go to
 * PosPrintListener.onResponse, and the test reads the result tag it writes back. The native
 * config, connector, pinger, request and container wrappers are checked for read-back and repeated
 * disposal. PosPaymentService is checked to reject an empty port.
 */
using System.Buffers.Binary;
using System.Text;
using HardwareAccess;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using Microsoft.Extensions.Logging.Abstractions;
using soldetec;
using Xunit;

namespace Kiosk.Tests
{
    public class PosTests
    {
        /// <summary>
        /// Tag numbers the listener reads from the request, plus Result, which it writes into its
        /// response.
        /// </summary>
        private const ushort Operation = 0xA000, Function = 0xA005, Timeout = 0xA006, Result = 0xB00D;

        /// <summary>
        /// The wrapper's container takes numbers only: short ASCII text goes in as the big-endian
        /// number of its bytes.
        /// </summary>
        private static void AddText(TLVContainerCs container, ushort tag, string text)
        {
            // The container takes only integers, so text must be four ASCII bytes (read as Int32)
            // or two (read as UInt16). For example, "45" is stored as 0x3435, which is 13365.
            // Fewer than two bytes makes ReadUInt16BigEndian throw, and any bytes past two are
            // ignored.
            var bytes = Encoding.ASCII.GetBytes(text);
            if (bytes.Length == 4) container.add(tag, BinaryPrimitives.ReadInt32BigEndian(bytes));
            else container.add(tag, BinaryPrimitives.ReadUInt16BigEndian(bytes));
        }

        /// <summary>
        /// Each call builds a fresh listener and a request with an optional operation, function 1
        /// and an optional timeout. It returns that listener's state and the response it filled for
        /// the given channel.
        /// </summary>
        private static (PosPrintListener listener, TLVContainerCs response) Send(int channel, string operation, string timeout = null)
        {
            var listener = new PosPrintListener(NullLogger.Instance);
            var request = new TLVContainerCs();
            if (operation != null) AddText(request, Operation, operation);
            request.add(Function, 1);
            if (timeout != null) AddText(request, Timeout, timeout);
            var response = new TLVContainerCs();
            listener.onResponse(request, response, channel);
            return (listener, response);
        }

        [Fact]
        public void Listener_AnswersTheTerminalsRequests()
        {
            // A request without an operation is answered with result 2.
            var (_, noOperation) = Send(2, null);
            Assert.Equal(2, noOperation.getInt32(Result));

            // A timeout that is not a number gets result 2 and does not become a request.
            var (badTimeout, badTimeoutResponse) = Send(2, "INFO", "xx");
            Assert.Equal(2, badTimeoutResponse.getInt32(Result));
            Assert.False(badTimeout.isRequest());

            var (info, _) = Send(2, "INFO", "45");
            Assert.True(info.isRequest());
            Assert.Equal(45, info.getExtendTo());

            var (sale, saleResponse) = Send(2, "SALE");
            Assert.True(sale.isTxnDone());
            Assert.Equal(0, saleResponse.getInt32(Result));

            // Channel 1 is not answered: the result tag stays absent (null) and no transaction is
            // marked done.
            var (otherChannel, otherResponse) = Send(1, "SALE");
            Assert.False(otherChannel.isTxnDone());
            Assert.Null(otherResponse.getInt32(Result));
        }

        /// <summary>
        /// The wrapper reads back its settings, checks the ping time without moving it, and frees
        /// each native object once however often it is disposed.
        /// </summary>
        [Fact]
        public void Wrapper_ChecksAndReleasesItsNativeObjects()
        {
            using var config = new PSECRConfigCs(11, "ECR", 115200, 7, "E", 1);
            Assert.Equal(7, config.getDataBits());

            using var connector = new PSECRConnectorCs(config);
            using var pinger = new PingerCs(connector);
            // Fifty milliseconds after creation, the ping check passes and does not update the
            // stored last ping time. Once the timeout is lowered to 10, the same elapsed time
            // fails the check.
            var lastPing = pinger.getLastPingTime();
            Thread.Sleep(50);
            Assert.True(pinger.checkPingTime());
            Assert.Equal(lastPing, pinger.getLastPingTime());
            pinger.setPingTimeout(10);
            Assert.False(pinger.checkPingTime());

            var request = new SaleRequestCs(1500, 42, 946);
            // Disposing twice must be harmless. Afterwards the request's getter returns 0, and the
            // disposed container ignores add and returns null.
            request.Dispose();
            request.Dispose();
            Assert.Equal(0, request.getCrn());

            var container = new TLVContainerCs();
            container.Dispose();
            container.Dispose();
            container.add(Function, 1);
            Assert.Null(container.getInt32(Function));
        }

        [Fact]
        public async Task Pay_RefusesAnEmptyPort()
        {
            // An empty PosCom must fail with "Invalid POS configuration." when Pay is called.
            var service = new PosPaymentService(new ComPortSettings { PosCom = "" }, NullLogger<PosPaymentService>.Instance);
            var error = await Assert.ThrowsAsync<HardwareAccessException>(() => service.Pay(100, 1, 946));
            Assert.Equal("Invalid POS configuration.", error.Message);
        }
    }
}
