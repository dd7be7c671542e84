/*
 * Exposes a completion response's amount and receipt by casting the inherited native response
 * pointer to its completion type.
 */
using System;

namespace soldetec
{
    public unsafe class CompletionResponseCs : BaseResponseCs
    {
        public long getAmount()
        {
            long result;
            if (response != null) {
                long amount = ((CompletionResponse*)response)->getAmount();
                GC.KeepAlive(this);
                result = amount;
            }
            else {
                GC.KeepAlive(this);
                result = 0L;
            }
            return result;
        }

        public String getReceipt()
        {
            String result = null;
            if (response != null) {
                sbyte* pszReceipt = ((CompletionResponse*)response)->getReceipt();
                if (pszReceipt != null) {
                    GC.KeepAlive(this);
                    // The receipt text is copied here. When there is no response or no receipt,
                    // the result stays null rather than becoming an empty string.
                    result = new String(pszReceipt);
                }
            }
            return result;
        }
    }
}
