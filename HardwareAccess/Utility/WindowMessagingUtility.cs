using HardwareAccess.Domain.Enum;
using HardwareAccess.Exceptions;
using System.Runtime.InteropServices;

namespace HardwareAccess.Utility
{
  /// <summary>
  /// Closes a window or presses its OK or Cancel button, locating it by exact caption.
  /// </summary>
  public static class WindowMessagingUtility
  {
    // Windows message and command constants
    private const uint WM_CLOSE = 0x10;
    private const uint WM_COMMAND = 0x0111;
    private const int BN_CLICKED = 0;
    private const int IDOK = 1;
    private const int IDCANCEL = 2;

    // P/Invoke declarations
    [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
    private static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    // Method to send a window message
    public static void SendWindowMessage(string windowTitle, WindowMessage message)
    {
      // Matches the first top-level window with this exact title; a missing window throws rather
      // than doing nothing.
      IntPtr hWnd = FindWindowByCaption(IntPtr.Zero, windowTitle);
      if (hWnd == IntPtr.Zero)
      {
        throw new SoftwareOperationException("Window not found");
      }

      // Send the message to the window
      switch (message)
      {
        case WindowMessage.CloseWindow:
          SendMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
          break;
        case WindowMessage.ButtonOk:
          #pragma warning disable CA1806 // Do not ignore method results
          // WM_COMMAND packs the notification code in the high word and the control id in the low
          // word: BN_CLICKED (0) << 16 | IDOK gives 1.
          SendMessage(hWnd, WM_COMMAND, new IntPtr(BN_CLICKED << 16 | IDOK), hWnd);
          #pragma warning restore CA1806
          break;
        case WindowMessage.ButtonCancel:
          #pragma warning disable CA1806 // Do not ignore method results
          SendMessage(hWnd, WM_COMMAND, new IntPtr(BN_CLICKED << 16 | IDCANCEL), hWnd);
          #pragma warning restore CA1806
          break;
        default:
        throw new SoftwareOperationException("Invalid or unexpected window message.");
      }
    }
  }
}
