/*
 * Pairs a scanned file's name with its bytes; FileExtension keeps the dot, so "a.png" gives
 * ".png".
 */
using System.IO;

namespace HardwareAccess.Domain
{
    public class FileScan
    {
        public string FileName { get; set; }
        public string FileExtension => FileName == null ? null : new FileInfo(FileName).Extension;
        public byte[] Content { get; set; }
    }
}
