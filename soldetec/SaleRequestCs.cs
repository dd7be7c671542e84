/*
 * Wraps a native sale request: the constructor creates it and keeps it in the inherited request
 * pointer as a base pointer, and both getters cast that pointer back to the sale type to read
 * amount and currency.
 */
namespace soldetec
{
    using System;

    /// <summary>
    /// Sale request view; a null native request gives amount 0 and currency 0.
    /// </summary>
    public class SaleRequestCs : BaseRequestCs
    {
        public unsafe SaleRequestCs(long amount, long crn, uint currency)
        {
            // Stored upcast, so the getters' downcast is valid only while request points to a sale
            // request.
            request = (BaseRequest*)SaleRequest.create(amount, crn, currency);
        }

        public unsafe long getAmount()
        {
            long s;
            if (request != null)
            {
                long result = (((SaleRequest*)request)->getAmount());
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
                uint result = (((SaleRequest*)request)->getCurrency());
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
