// Stands in for the POS vendor's native ECR library: the request objects. Every request struct holds
// one BaseRequest and nothing else, so all share its layout and BaseRequest* casts to any of them.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// The typed structs are never assigned as values; they are only read through BaseRequest* casts.
#pragma warning disable CS0649

namespace soldetec
{
    public unsafe struct BaseRequest
    {
        private const ushort TagOperation = 0xA000;
        private const ushort TagCrn = 0xA001;
        private const ushort TagAmount = 0xA002;
        private const ushort TagCurrency = 0xA003;
        private const ushort TagCode = 0xA005;
        private const ushort TagValue = 0xA006;

        internal sbyte* operation;
        internal long crn;
        internal long amount;
        internal uint currency;
        internal uint code;
        internal sbyte* value;

        internal static BaseRequest* create(string operation, long crn, long amount, uint currency)
        {
            BaseRequest* request = (BaseRequest*)NativeMemory.AllocZeroed((nuint)sizeof(BaseRequest));
            request->operation = (sbyte*)Marshal.StringToHGlobalAnsi(operation);
            request->crn = crn;
            request->amount = amount;
            request->currency = currency;
            return request;
        }

        public long getCrn() => crn;

        /// <summary>
        /// A new container with A000 operation, A001 CRN, A002 amount, A003 currency, and A005 code
        /// and A006 value when a value is set.
        /// </summary>
        public TLVContainer* encode()
        {
            TLVContainer* container = TLVContainer.create();
            container->add(TagOperation, new string(operation));
            container->add(TagCrn, crn);
            container->add(TagAmount, amount);
            container->add(TagCurrency, currency);
            if (value != null)
            {
                container->add(TagCode, code);
                container->add(TagValue, new string(value));
            }
            return container;
        }

        public void destroy(uint flags)
        {
            Marshal.FreeHGlobal((IntPtr)operation);
            Marshal.FreeHGlobal((IntPtr)value);
            operation = value = null;
            if ((flags & 1) != 0)
            {
                NativeMemory.Free(Unsafe.AsPointer(ref this));
            }
        }
    }

    public unsafe struct SaleRequest
    {
        private BaseRequest b;

        public static SaleRequest* create(long amount, long crn, uint currency)
        {
            return (SaleRequest*)BaseRequest.create("SALE", crn, amount, currency);
        }

        public long getAmount() => b.amount;
        public uint getCurrency() => b.currency;
    }

    public unsafe struct CompletionRequest
    {
        private BaseRequest b;
        public long getAmount() => b.amount;
        public uint getCurrency() => b.currency;
    }

    public unsafe struct PreauthRequest
    {
        private BaseRequest b;
        public long getAmount() => b.amount;
        public uint getCurrency() => b.currency;
    }

    public unsafe struct PreauthVoidRequest
    {
        private BaseRequest b;
        public long getAmount() => b.amount;
        public uint getCurrency() => b.currency;
    }

    public unsafe struct RefundRequest
    {
        private BaseRequest b;
        public long getAmount() => b.amount;
        public uint getCurrency() => b.currency;
    }

    public unsafe struct InfoRequest
    {
        private BaseRequest b;
        public uint getCode() => b.code;
        public sbyte* getValue() => b.value;
    }

    public unsafe struct ReportRequest
    {
        private BaseRequest b;
        public uint getCode() => b.code;
        public sbyte* getValue() => b.value;
    }

    public unsafe struct VoidRequest
    {
        private BaseRequest b;
        public long getAmount() => b.amount;
        public uint getCode() => b.code;
        public sbyte* getValue() => b.value;
    }
}
