/*
 * Returns the amount and receipt of a native refund response, reached through the base response
 * pointer cast to RefundResponse; a null pointer gives amount 0 and receipt null.
 */
namespace soldetec
{
    using System;

    public class RefundResponseCs : BaseResponseCs
    {
        public unsafe long getAmount()
        {
            long s;
            if (response != null)
            {
                long result = (((RefundResponse*)response)->getAmount());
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
                // The receipt comes back as a pointer to null-terminated 8-bit text; null stays
                // null, and anything else is copied into a managed string before returning.
                sbyte* cont = ((RefundResponse*)response)->getReceipt();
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
