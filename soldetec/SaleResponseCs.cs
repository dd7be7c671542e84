/*
 * Reads the amount and receipt of a native sale response through the base response pointer cast to
 * SaleResponse, and returns 0 and null when no native response is attached.
 */
namespace soldetec
{
    using System;

    public class SaleResponseCs : BaseResponseCs
    {
        public unsafe long getAmount()
        {
            long s;
            if (response != null)
            {
                long result = (((SaleResponse*)response)->getAmount());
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
                // A non-null receipt pointer is read up to its terminating zero byte and copied
                // into a new managed string; a null pointer returns null.
                sbyte* cont = ((SaleResponse*)response)->getReceipt();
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
