/*
 * Machine configuration held as plain settable properties. CmsSettings supplies the CMS base URL
 * and the AES key and IV read by CmsInteractionService and DebugController.
 */
using HardwareAccess.Domain;
using MelviTec;

namespace MelriNo.DataTransfer
{
    public class MachineSettings
    {
        public bool ShowSwagger { get; set; }
        public bool IsDevelopment { get; set; }
        public string ApiKey { get; set; }
        public ApplicationPaths ApplicationPaths { get; set; }
        public DeviceConfiguration DeviceConfiguration { get; set; }
        public ComPortSettings ComPortSettings { get; set; }
        public string MachineStatusCron { get; set; }
        public string ScanServerPath { get; set; }
        public CmsSettings CmsSettings { get; set; }
    }

    public class CmsSettings
    {
        /// <summary>
        /// Joined to endpoint names such as "machine-code" by plain concatenation, so it must end
        /// with a separator.
        /// </summary>
        public string ApiBaseUrl { get; set; }
        public string Key { get; set; }
        public string IV { get; set; }
    }
}
