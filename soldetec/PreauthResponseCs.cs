/*
 * Reads the amount and receipt of a native preauthorization response through the base class's
 * response pointer; with no native response the amount is 0 and the receipt is null.
 */
namespace soldetec
{
    using System;

    public class PreauthResponseCs : BaseResponseCs
    {
        public unsafe long getAmount()
        {
            long s;
            if (response != null)
            {

                long result = (((PreauthResponse*)response)->getAmount());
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
                // The receipt arrives as a null-terminated 8-bit string; a null pointer gives a
                // null receipt, and otherwise its bytes are copied into a new managed string.
                sbyte* cont = ((PreauthResponse*)response)->getReceipt();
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
