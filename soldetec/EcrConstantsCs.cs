/*
 * Shared protocol constants: channel numbers, 16-bit TLV tag numbers, report types, status codes
 * and transaction-type names.
 */
namespace soldetec
{
    public class EcrConstantsCs
    {

        public const int TransactionChannel = 1;
        public const int IncomingChannel = 2;
        public const int CancelChannel = 3;
        public const int DialogChannel = 4;
        public const int PingChannel = 5;
        /// <summary>
        /// Tags are written in decimal: 40960 is 0xA000, 40961 is 0xA001, and so on. The others are
        /// 45069 = 0xB00D, 45107 = 0xB033 and 45108 = 0xB034. TLVContainerCs takes UInt16 tags, so
        /// these ints need a cast, and each fits below 65536.
        /// </summary>
        public const int TagOperation = 40960;
        public const int TagCrn = 40961;
        public const int TagAmount = 40962;
        public const int TagCurrency = 40963;
        public const int TagResult = 40964;
        public const int TagResponseCode = 40972;
        public const int TagCode = 40965;
        public const int TagValue = 40966;
        public const int TagMessage = 40967;
        public const int TagReceipt = 40968;
        public const int TagStatus = 45069;
        public const int TagIpUpdate = 45107;
        public const int TagPortUpdate = 45108;
        public const int TagCustomTlv = 40973;
        public const int TagDialogResult = 40971;
        public const int TagRrn = 40969;
        public const int TagCancel = 40970;
        /// <summary>
        /// Report types reuse the numbers 1 and 2 from the channel constants, so a value's meaning
        /// depends on where it is used.
        /// </summary>
        public const int TotalsReport = 1;
        public const int DetailedReport = 2;
        public const int StatusOk = 0;
        public const int StatusBusy = 1;
        public const int StatusInvalidMsg = 2;

        /// <summary>
        /// These are static fields, not const, so they cannot serve as switch case labels and can
        /// be reassigned at run time.
        /// </summary>
        public static string TrxInfo = "INFO";
        public static string TrxSale = "SALE";
        public static string TrxRefund = "REFUND";
        public static string TrxVoid = "VOID";
        public static string TrxSettle = "SETTLE";
        public static string TrxGetRecord = "GET_RECORD";
        public static string TrxReport = "REPORT";
        public static string TrxTest = "TEST";
        public static string TrxBalance = "BALANCE";
        public static string TrxPreauth = "PREAUTH";
        public static string TrxCompletion = "COMPLETION";
        public static string TrxPreauthVoid = "PREAUTH_VOID";
        public static string TrxCardVerification = "CARD_VERIFICATION";
        public static string TrxLogon = "LOGON";
        public static string TrxUpdate = "UPDATE";
        public static string TrxPing = "PING";
    }
}
