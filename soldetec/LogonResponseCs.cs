/*
 * Adds the receipt getter for logon responses. It casts the inherited native response pointer and
 * copies the receipt text, returning null when the response or its receipt is missing.
 */
using System;
using static soldetec.BaseResponseCs;

namespace soldetec
{
    public unsafe class LogonResponseCs : BaseResponseCs
    {
        public String getReceipt()
        {
            String result = null;
            if (response != null) {
                unsafe {
                    sbyte* pszResponseReceipt = ((LogonResponse*)response)->getReceipt();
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
