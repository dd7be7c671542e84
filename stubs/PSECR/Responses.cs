// Stands in for the POS vendor's native ECR library: the response objects. Every response struct
// holds one BaseResponse and nothing else, so all share its layout and BaseResponse* casts to any.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Nothing in the wrapper creates a response; the typed structs are only read through BaseResponse* casts.
#pragma warning disable CS0649

namespace soldetec
{
    public unsafe struct BaseResponse
    {
        internal long crn;
        internal long amount;
        internal uint result;
        internal sbyte* respCode;
        internal sbyte* message;
        internal sbyte* receipt;

        public long getCrn() => crn;
        public uint getResult() => result;
        public sbyte* getRespCode() => respCode;
        public sbyte* getMessage() => message;

        public void destroy(uint flags)
        {
            Marshal.FreeHGlobal((IntPtr)respCode);
            Marshal.FreeHGlobal((IntPtr)message);
            Marshal.FreeHGlobal((IntPtr)receipt);
            respCode = message = receipt = null;
            if ((flags & 1) != 0)
            {
                NativeMemory.Free(Unsafe.AsPointer(ref this));
            }
        }
    }

    public unsafe struct SaleResponse
    {
        private BaseResponse b;
        public long getAmount() => b.amount;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct BalanceResponse
    {
        private BaseResponse b;
        public long getAmount() => b.amount;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct CompletionResponse
    {
        private BaseResponse b;
        public long getAmount() => b.amount;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct GetRecordResponse
    {
        private BaseResponse b;
        public long getAmount() => b.amount;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct PreauthResponse
    {
        private BaseResponse b;
        public long getAmount() => b.amount;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct PreauthVoidResponse
    {
        private BaseResponse b;
        public long getAmount() => b.amount;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct RefundResponse
    {
        private BaseResponse b;
        public long getAmount() => b.amount;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct VoidResponse
    {
        private BaseResponse b;
        public long getAmount() => b.amount;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct CardVerificationResponse
    {
        private BaseResponse b;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct LogonResponse
    {
        private BaseResponse b;
        public sbyte* getReceipt() => b.receipt;
    }

    public unsafe struct SettleResponse
    {
        private BaseResponse b;
        public sbyte* getReceipt() => b.receipt;
    }
}
