/*
 * Reads the receipt of a native settle response as a managed string, giving null when either the
 * base response pointer or the receipt pointer is null.
 */
namespace soldetec
{
    using System;

    public class SettleResponseCs : BaseResponseCs
    {
        public unsafe string getReceipt()
        {
            string s;
            if (response != null)
            {
                // The text is copied, not kept as a reference.
                sbyte* cont = ((SettleResponse*)response)->getReceipt();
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
