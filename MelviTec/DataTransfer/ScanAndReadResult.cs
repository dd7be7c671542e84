/*
 * Holds a FileScan together with a value of type T as one result object.
 */
using HardwareAccess.Domain;

namespace MelviTec.DataTransfer
{
    public class ScanAndReadResult<T>
    {
        public FileScan FileScan { get; set; }

        public T ReadInformation { get; set; }
    }
}
