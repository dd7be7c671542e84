/*
 * Three window messages: closing the window, OK pressed, Cancel pressed.
 */
namespace HardwareAccess.Domain.Enum
{
    public enum WindowMessage
    {
        CloseWindow,
        ButtonOk,
        ButtonCancel
    }
}
