// Stands in for the Wacom Signature SDK wizard control (COM) and the pad it drives.
// No licence is valid here, so no pad is ever connected.
namespace Florentis
{
    public class WizCtl
    {
        public string Licence { get; set; }

        /// <summary>
        /// Font for the objects added after it is set (a stdole.IFontDisp).
        /// </summary>
        public object Font { get; set; }

        /// <summary>
        /// Width of the connected pad in pixels; 0 while no pad is connected.
        /// </summary>
        public int PadWidth => 0;

        /// <summary>
        /// Height of the connected pad in pixels; 0 while no pad is connected.
        /// </summary>
        public int PadHeight => 0;

        /// <summary>
        /// Connecting needs a valid licence; none is valid, so this returns false for every Licence.
        /// </summary>
        public bool PadConnect()
        {
            return false;
        }

        // With no pad connected the calls below have nothing to act on: no screen to draw and
        // no pad events to pass to the callback.

        public void SetEventHandler(WizardCallback callback)
        {
        }

        public void Reset()
        {
        }

        public void AddObject(ObjectType type, string id, object x, object y, object data, object options)
        {
        }

        public void Display()
        {
        }

        public void PadDisconnect()
        {
        }
    }
}
