/*
 * Reads the amount and currency of a native preauthorization void request through the base request
 * pointer, treated as a PreauthVoidRequest; both read as 0 when the pointer is null.
 */
namespace soldetec
{
    using System;

    public class PreauthVoidRequestCs : BaseRequestCs
    {
        public unsafe long getAmount()
        {
            long s;
            if (request != null)
            {
                // The value is copied out at once, so the result stays valid whatever later
                // happens to the native request.
                long result = (((PreauthVoidRequest*)request)->getAmount());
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

        public unsafe uint getCurrency()
        {
            uint s;
            if (request != null)
            {
                uint result = (((PreauthVoidRequest*)request)->getCurrency());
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
    }
}
