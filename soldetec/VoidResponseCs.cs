/*
 * Reads the amount and receipt of a native void response by casting the inherited response pointer
 * to the void response type; with a zero pointer the getters return 0 and null without calling
 * native code.
 */
namespace soldetec
{
    using System;

    /// <summary>
    /// Void response view; a null response gives amount 0 and a null receipt.
    /// </summary>
    public class VoidResponseCs : BaseResponseCs
    {
        public unsafe long getAmount()
        {
            long s;
            if (response != null)
            {
                long result = (((VoidResponse*)response)->getAmount());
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
                sbyte* cont = ((VoidResponse*)response)->getReceipt();
                string result;
                // Null native receipt is passed on as null.
                if (cont == null)
                {
                    result = null;
                }
                else
                {
                    GC.KeepAlive(this);
                    // Copies the native characters into a managed string, so the returned receipt
                    // does not depend on native memory afterwards.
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
