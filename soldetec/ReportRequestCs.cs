/*
 * Reads a code and a value string from a native report request, reached through the base request
 * pointer cast to ReportRequest; a null pointer gives code 0 and value null.
 */
namespace soldetec
{
    using System;

    public class ReportRequestCs : BaseRequestCs
    {
        public unsafe uint getCode()
        {
            uint s;
            if (request != null)
            {
                uint result = (((ReportRequest*)request)->getCode());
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
                // Unlike getCode, this getter has two null cases, no native request or a value
                // pointer that is null, and both return null.
                sbyte* cont = ((ReportRequest*)request)->getValue();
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
