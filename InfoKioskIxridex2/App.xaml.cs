/*
 * Starts the kiosk app. If another process with this executable's name is running, it shuts down
 * before loading anything. Otherwise it binds the InfoKioskSettings section of appsettings.json
 * into the static Settings, which the main window reads for its URL and API key.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace InfoKioskIxridex2
{
    public partial class App : Application
    {
        public static InfoKioskSettings Settings { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The list includes the current process, so a count above one means another instance
            // is already running.
            var processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            if (processes.Count() > 1)
            {
                Console.WriteLine("Error. Application already running. Shutting down.");
                Current.Shutdown();
                return;
            }

            var builder = new ConfigurationBuilder().AddJsonFile("appsettings.json");
            IConfigurationRoot configurationRoot = builder.Build();
            Settings = new InfoKioskSettings();
            // Bind fills BrowseUrl and ApiKey from matching keys, and any key missing from the
            // section leaves its property null.
            configurationRoot.GetSection("InfoKioskSettings").Bind(Settings);

            base.OnStartup(e);
        }
    }

    public class InfoKioskSettings
    {
        public string BrowseUrl { get; set; }
        public string ApiKey { get; set; }
    }
}
