/*
 * Reads an info request's code and value from the inherited native request pointer, cast to its
 * info-request type.
 */
using System;

namespace soldetec
{
    public unsafe class InfoRequestCs : BaseRequestCs
    {
        public UInt32 getCode() {
            UInt32 result;
            if (request != null) {
                UInt32 code = ((InfoRequest*)request)->getCode();
                GC.KeepAlive(this);
                result = code;
            }
            else {
                GC.KeepAlive(this);
                result = 0U;
            }
            return result;
        }

        public String getValue() {
            String result = null;
            if (request != null) {
                sbyte* pszValue = ((InfoRequest*)request)->getValue();
                if (pszValue != null) {
                    GC.KeepAlive(this);
                    // The native text is copied, so the returned string outlives the request. Null
                    // means there is no request or no value.
                    result = new String(pszValue);
                }
            }
            return result;
        }
    }
}
