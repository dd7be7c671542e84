/*
 * Shows the configured page in a WebView2 control with accelerator keys and default context menus
 * turned off, and has a button that copies the API key. The code button arms key capture and opens
 * the on-screen keyboard, and typing the exit sequence while armed shuts the app down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace InfoKioskIxridex2
{
    public partial class MainWindow : Window
    {
        private bool _isWritingCode = false;
        private string _keyInput = "";

        public MainWindow()
        {
            InitializeComponent();

            webView.CoreWebView2InitializationCompleted += WebView_Initialized;
            Loaded += MainWindow_Loaded;
        }

        private void WebView_Initialized(object sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)
        {
            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs after App.OnStartup has bound Settings, and a null or malformed BrowseUrl makes
            // the Uri constructor throw.
            webView.Source = new System.Uri(App.Settings.BrowseUrl);
        }

        private void CopyApiKey_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(App.Settings.ApiKey);
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            CheckExitCode(e);
        }

        private void CheckExitCode(KeyEventArgs e)
        {
            if (!_isWritingCode) return;
            // Only works while the code button holds focus. Each key is appended by its enum name
            // and the buffer is cut to its last six characters, so the check matches the most
            // recent input.
            _keyInput += e.Key.ToString();
            if (_keyInput.Length > 6) _keyInput = _keyInput.Substring(_keyInput.Length - 6, 6);
            if (_keyInput.ToLower() == "d1add3")
            {
                Application.Current.Shutdown();
            }
        }

        private void CodeButton_Click(object sender, RoutedEventArgs e)
        {
            _isWritingCode = true;
            _keyInput = "";
            OpenOnScreenKeyboard();
        }

        private void CodeButton_LostFocus(object sender, RoutedEventArgs e)
        {
            _isWritingCode = false;
        }

        private static void OpenOnScreenKeyboard()
        {
            // A 32-bit process on 64-bit Windows has System32 redirected, so Sysnative is used to
            // reach the native cmd.exe.
            var system32Path = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                ? "Sysnative"
                : "System32";
            var windowsDirectory = Environment.ExpandEnvironmentVariables("%windir%");

            using var process = Process.Start(new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = Path.Combine(windowsDirectory, system32Path, "cmd.exe"),
                Arguments = "/c start osk.exe"
            }); 

            // Waits only for cmd.exe, which returns once start has launched osk.exe.
            process.WaitForExit();
        }
    }
}
