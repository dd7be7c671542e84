/*
 * Reads a balance response's amount and receipt by casting the native response pointer from
 * BaseResponseCs to its balance type. Both getters work when no native response is attached.
 */
using System;
using static soldetec.BaseResponseCs;

namespace soldetec
{
    public unsafe class BalanceResponseCs : BaseResponseCs
    {
        public long getAmount() 
        {
            long result;
            if (response != null) {
                // The cast expects the attached native response to be a balance response, and
                // nothing here checks its type.
                long num = ((BalanceResponse*)response)->getAmount();
                GC.KeepAlive(this);
                result = num;
            }
            else {
                GC.KeepAlive(this);
                result = 0L;
            }
            return result;
        }

        public string getReceipt() 
        {
            String result = null;
            if (response != null) {
                unsafe {
                    sbyte* ptr = ((BalanceResponse*)response)->getReceipt();
                    if (ptr != null) {
                        GC.KeepAlive(this);
                        // The native text is copied into a managed string. Null means there is no
                        // response or no receipt.
                        result = new String(ptr);
                    }
                }
            }
            return result;
        }
    }
}
