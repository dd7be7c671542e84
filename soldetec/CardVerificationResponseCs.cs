/*
 * Adds the receipt getter for card verification responses by casting the inherited native response
 * pointer to its card-verification type.
 */
using System;
using static soldetec.BaseResponseCs;

namespace soldetec
{
    public unsafe class CardVerificationResponseCs : BaseResponseCs
    {
        public String getReceipt()
        {
            String result = null;
            if (response != null) {
                unsafe {
                    sbyte* ptr = ((CardVerificationResponse*)response)->getReceipt();
                    if (ptr != null) {
                        GC.KeepAlive(this);
                        // Null means there is no native response or no receipt.
                        result = new String(ptr);
                    }
                }
            }
            return result;
        }        
    }
}
