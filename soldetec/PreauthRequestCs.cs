/*
 * Reads the amount and currency of a native preauthorization request through the base class's
 * request pointer, and returns 0 for both when that pointer is null.
 */
namespace soldetec
{
    using System;

    public class PreauthRequestCs : BaseRequestCs
    {
        public unsafe long getAmount()
        {
            if (request != null)
            {
                // Reinterprets the shared base request pointer as a PreauthRequest, so that
                // pointer must refer to one.
                long result = (((PreauthRequest*)request)->getAmount());
                GC.KeepAlive(this);
                return result;
            }
            else
            {
                GC.KeepAlive(this);
                return 0L;
            }

        }

        public unsafe uint getCurrency()
        {
            if (request != null)
            {
                uint result = (((PreauthRequest*)request)->getCurrency());
                GC.KeepAlive(this);
                return result;
            }
            else
            {
                GC.KeepAlive(this);
                return 0U;
            }
        }
    }
}
