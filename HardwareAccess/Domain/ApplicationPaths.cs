/*
 * Derives the folder and file locations used by the hardware services from one work directory, by
 * default the folder holding the running executable. SignaturePadService writes into
 * SignaturesDir.
 */
using System.Diagnostics;
using System.IO;

namespace HardwareAccess.Domain
{
    public class ApplicationPaths
    {
        private static string GetCurrentProcessPath()
        {
            // MainModule.FileName is the executable's full path, so only its directory is kept.
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }
        
        /// <summary>
        /// Each path is combined once, here. Setting WorkDirectory later leaves the other
        /// properties pointing under the old directory.
        /// </summary>
        public ApplicationPaths(string workDirectory)
        {
            WorkDirectory = workDirectory;
            DocumentScanDir = Path.Combine(WorkDirectory, "Scans");
            IdentityCardScanDir = Path.Combine(WorkDirectory, "CI");
            SignaturesDir = Path.Combine(WorkDirectory, "Signatures");
            TerminalFilePath = Path.Combine(WorkDirectory, "totem.txt");
            OcrTrainingData = Path.Combine(WorkDirectory, "tessdata");
        }
        
        public ApplicationPaths() : this(GetCurrentProcessPath())
        {
            
        }
        
        public string WorkDirectory { get; set; }
        public string DocumentScanDir { get; set; }
        public string IdentityCardScanDir { get; set; }
        public string SignaturesDir { get; set; }
        public string TerminalFilePath { get; set; }
        public string OcrTrainingData { get; set; }
    }
}
