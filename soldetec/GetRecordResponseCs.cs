/*
 * Reads a get-record response's amount and receipt through the inherited native pointer cast to
 * its record type. A missing response gives 0 for the amount and null for the receipt.
 */
using System;
using static soldetec.BaseResponseCs;

namespace soldetec
{
    public unsafe class GetRecordResponseCs : BaseResponseCs
    {
        public long getAmount() 
        {
            long result;
            if (response != null) {
                // From this return value alone, a stored amount of 0 cannot be told apart from a
                // missing response.
                long amount = ((GetRecordResponse*)response)->getAmount();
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
                unsafe {
                    sbyte* pszResponseReceipt = ((GetRecordResponse*)response)->getReceipt();
                    if (pszResponseReceipt != null) {
                        GC.KeepAlive(this);
                        result = new String(pszResponseReceipt);
                    }
                }
            }
            return result;
        }

    }
}
