/*
 * Holds settings for the depth sensor, proximity checks and the laser printer. Only the printer
 * name has a non-default starting value.
 */
using System;

namespace MelviTec
{
    public class DeviceConfiguration
    {
        public bool IsDepthSensorAvailable { get; set; }
        public int DepthWarningThreshold { get; set; }
        public int DepthBlockThreshold { get; set; }
        public int ProximityMinimumChecks { get; set; }
        public TimeSpan ProximityCheckInterval { get; set; }
        public string LaserPrinterName { get; set; } = "HP LaserJet M109-M112";
    }
}
