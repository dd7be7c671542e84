/*
 * Returns the amount and currency of a native refund request, reached through the base request
 * pointer cast to RefundRequest; with no native request both methods return 0.
 */
namespace soldetec
{
    using System;

    public class RefundRequestCs : BaseRequestCs
    {
        public unsafe long getAmount()
        {
            long s;
            if (request != null)
            {
                long result = (((RefundRequest*)request)->getAmount());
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
                // The cast assumes the base pointer refers to a RefundRequest, and nothing here
                // checks the type.
                uint result = (((RefundRequest*)request)->getCurrency());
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
