/*
 * Starts the bridge. It loads the settings and the server configuration from files beside the
 * program, builds the shared singletons and starts the sync thread. It then shows the window and
 * stops the sync thread once the window's message loop returns.
 */
using System;
using System.IO;
using System.Windows;
using Gardalor.Config;

namespace Gardalor.MacroscopOrionBridge
{
    /// <summary>
    /// The program's start: the settings and the server's configuration lie beside the program.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Settings.Instance = Settings.Load(Path.Combine(folder, "Settings.xml"));
            CommonConfigController configController = new CommonConfigController(Path.Combine(folder, "ServerConfig.xml"));
            ArchiveFramesReceiverFabric archive = new ArchiveFramesReceiverFabric();
            MacroscopBridge.Instance = new MacroscopBridge(configController);
            SyncThread.Instance = new SyncThread(configController, archive, configController, configController,
                configController, archive);

            App app = new App();
            // The form exists before the sync thread starts because status updates from other
            // threads reach it through SettingsForm.Instance.
            SettingsForm.Instance = new SettingsForm();
            SyncThread.Instance.Start();
            app.Run(SettingsForm.Instance);
            SyncThread.Instance.Stop();
        }
    }
}
