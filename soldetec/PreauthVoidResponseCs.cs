/*
 * Reads the amount and receipt held by a native preauthorization void response, reached through
 * the base response pointer; a null pointer yields 0 and a null receipt.
 */
namespace soldetec
{
    using System;

    public class PreauthVoidResponseCs : BaseResponseCs
    {
        public unsafe long getAmount()
        {
            long s;
            if (response != null)
            {
                long result = (((PreauthVoidResponse*)response)->getAmount());
                GC.KeepAlive(this);
                s = result;
            }
            else
            {
                GC.KeepAlive(this);
                s = 0L;
            }
            return s;
        }

        public unsafe string getReceipt()
        {
            string s;
            if (response != null)
            {
                // A null receipt pointer becomes a null string; otherwise the null-terminated
                // bytes are copied, so the returned string no longer depends on the native buffer.
                sbyte* cont = ((PreauthVoidResponse*)response)->getReceipt();
                string result;
                if (cont == null)
                {
                    result = null;
                }
                else
                {
                    GC.KeepAlive(this);
                    result = new string(cont);
                }
                s = result;
            }
            else
                s = null;
            return s;
        }
    }
}
