/*
 * Holds serial port names; PosPaymentService opens the one in PosCom.
 */
namespace HardwareAccess.Domain
{
    public class ComPortSettings
    {
        public string PosCom { get; set; }
        public string MicroControllerCom { get; set; }
    }
}
