using System.Management;
using System.Runtime.Intrinsics.X86;

namespace MelriNo.Utility
{
    /// <summary>
    /// Reads the hardware identifiers that make up the machine code. On Windows they come from
    /// WMI; elsewhere from the DMI table and the CPUID signature, empty where the machine exposes
    /// none.
    /// </summary>
    public static class MachineIdentificationUtility
    {
        public static string GetMotherboardSerialNumber()
        {
            if (OperatingSystem.IsWindows())
                return QueryWmi("Win32_BaseBoard", "SerialNumber");

            const string boardSerialPath = "/sys/class/dmi/id/board_serial";
            return File.Exists(boardSerialPath) ? File.ReadAllText(boardSerialPath).Trim() : "";
        }

        /// <summary>
        /// Same form as WMI's ProcessorId: EDX then EAX of CPUID leaf 1, as 16 hex digits.
        /// </summary>
        public static string GetProcessorId()
        {
            if (OperatingSystem.IsWindows())
                return QueryWmi("Win32_Processor", "ProcessorId");

            if (!X86Base.IsSupported)
                return "";
            var (eax, _, _, edx) = X86Base.CpuId(1, 0);
            return $"{edx:X8}{eax:X8}";
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static string QueryWmi(string wmiClass, string property)
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (var item in searcher.Get())
                return item[property]?.ToString()?.Trim() ?? "";
            return "";
        }
    }
}
