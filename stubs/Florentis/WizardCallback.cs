// Stands in for the Wacom Signature SDK wizard event callback (COM).
namespace Florentis
{
    public enum ObjectType
    {
        ObjectText,
        ObjectSignature,
        ObjectButton
    }

    public class WizardCallback
    {
        public delegate void Handler(object clt, object id, object type);

        /// <summary>
        /// Called with (control, object id, event type) when a pad object is pressed.
        /// </summary>
        public Handler EventHandler;
    }
}
