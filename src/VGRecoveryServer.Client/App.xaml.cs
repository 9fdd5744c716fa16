/*
 * Starts the WPF client only when the VGJRMutex named "AppStartWin" reports success; otherwise it
 * shows an exclamation message box and exits. The mutex stays in scope for the whole run of the
 * application.
 */
using System;
using System.Windows;

using VGRecoveryServer.Common.Client;
using VGRecoveryServer.Client.Properties;

namespace VGRecoveryServer.Client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [STAThread]
        public static void Main()
        {
            using (VGJRMutex mutex = new VGJRMutex(null, "AppStartWin"))
            {
                if (!mutex.Successfull)
                {
                    // Both message and caption come from the localized Resources strings.
                    MessageBox.Show(VGRecoveryServer.Client.Properties.Resources.APPLICATION_IS_ALREADY_RUNNING, VGRecoveryServer.Client.Properties.Resources.MSG_INFO, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    if (Application.Current != null)
                        Application.Current.Shutdown();
                    return;
                }

                var app = new App();
                // Loads App.xaml, including the "Resources" provider that CultureResources looks
                // up, so this must run before Run.
                app.InitializeComponent();
                // Run blocks until the application exits, so the using block disposes the mutex
                // only after shutdown.
                app.Run();
            }
        }
    }
}
