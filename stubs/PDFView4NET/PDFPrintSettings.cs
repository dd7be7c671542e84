// Stands in for the commercial PDF print component's print settings.
using System.Printing;

namespace O2S.Components.PDFView4NET.Printing
{
    public class PDFPrintSettings
    {
        public PDFPrintSettings(PrintQueue printQueue)
        {
            PrintQueue = printQueue;
        }

        public PrintQueue PrintQueue { get; }
    }
}
