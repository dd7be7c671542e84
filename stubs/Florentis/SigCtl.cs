// Stands in for the Wacom Signature SDK signature control (COM).
namespace Florentis
{
    public class SigCtl
    {
        private readonly SigObj _signature = new SigObj();

        /// <summary>
        /// The signature object the wizard writes captured ink into (a SigObj).
        /// </summary>
        public object Signature => _signature;
    }
}
