/*
 * Reads the amount, code and value string of a native void request through the base request
 * pointer cast to VoidRequest. With no native request the numeric getters return 0 and getValue
 * returns null.
 */
namespace soldetec
{
    using System;

    public class VoidRequestCs : BaseRequestCs
    {
        public unsafe long getAmount()
        {
            long s;
            if (request != null)
            {

                // Copies the amount out at once; GC.KeepAlive then keeps this wrapper reachable
                // until after the native read.
                long result = (((VoidRequest*)request)->getAmount());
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

        public unsafe uint getCode()
        {
            uint s;
            if (request != null)
            {
                uint result = (((VoidRequest*)request)->getCode());
                GC.KeepAlive(this);
                s = result;
            }
            else
            {
                GC.KeepAlive(this);
                s = 0U;
            }
            return s;
        }

        public unsafe string getValue()
        {
            string s;
            if (request != null)
            {
                // A null value pointer and a missing request both give null, so callers can't tell
                // the two cases apart from the result.
                sbyte* cont = ((VoidRequest*)request)->getValue();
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
