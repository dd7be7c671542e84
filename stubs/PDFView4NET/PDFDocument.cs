// Stands in for the commercial PDF print component's document. No serial number is valid
// here, so no document is ever loaded and nothing is printed.
using System;
using System.IO;
using O2S.Components.PDFView4NET.Printing;

namespace O2S.Components.PDFView4NET
{
    public class PDFDocument : IDisposable
    {
        public string SerialNumber { get; set; }

        public bool PrerenderDocumentPages { get; set; }

        public bool IncrementalLoad { get; set; }

        /// <summary>
        /// Loading needs a valid serial number; none is valid, so this refuses.
        /// </summary>
        public void Load(Stream stream)
        {
            throw new InvalidOperationException($"PDF component: serial number '{SerialNumber}' is not a valid licence.");
        }

        /// <summary>
        /// Printing needs a loaded document; Load never succeeds, so this refuses.
        /// </summary>
        public void Print(PDFPrintSettings settings)
        {
            throw new InvalidOperationException("PDF component: no document has been loaded.");
        }

        public void Dispose()
        {
        }
    }
}
