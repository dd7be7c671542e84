/*
 * Holds one reading of counters and sensors; the sensor arrays have fixed lengths of four and
 * three and are filled in place.
 */
namespace HardwareAccess.Domain
{
    public class MicroControllerStatus
    {
        public int PageCounter { get; set; }
        public int DepthSensorMm { get; set; }
        public readonly int[] PaperSensors = new int[4];
        public readonly int[] PresenceSensors = new int[3];
    }
}
