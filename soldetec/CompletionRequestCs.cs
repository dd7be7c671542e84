/*
 * Reads a completion request's amount and currency through the inherited native request pointer.
 * Both return 0 when no native request is attached.
 */
using System;

namespace soldetec
{
    public unsafe class CompletionRequestCs : BaseRequestCs
    {
        public long getAmount() {
            long result;
            if (request != null) {
                long amount = ((CompletionRequest*)request)->getAmount();
                GC.KeepAlive(this);
                result = amount;
            }
            else {
                GC.KeepAlive(this);
                result = 0L;
            }
            return result;
        }

        public UInt32 getCurrency() {
            UInt32 result;
            if (request != null) {
                // A result of 0 can mean either that there is no request or that the stored code
                // is zero.
                UInt32 currency = ((CompletionRequest*)request)->getCurrency();
                GC.KeepAlive(this);
                result = currency;
            }
            else {
                GC.KeepAlive(this);
                result = 0U;
            }
            return result;
        }
    }

}
