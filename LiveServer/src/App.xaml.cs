using System;
using System.Windows;
using System.Diagnostics;

namespace LiveServer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The handler is attached before base.OnStartup, so exceptions thrown from Startup
        /// handlers are also shown in a message box.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            base.OnStartup(e);
        }
        
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show(e.ExceptionObject.ToString());
        }

        private enum AppMode { Dev, WithWindow, WithoutWindow }
        /// <summary>
        /// With this fixed at WithoutWindow, the window is never shown and the duplicate-instance
        /// message is skipped.
        /// </summary>
        AppMode appMode = AppMode.WithoutWindow;
        
        private void AppStartup(object sender, StartupEventArgs args)
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Any other process with the same process name counts as a running instance, and this
            // one then kills itself.
            Process[] localByName = Process.GetProcessesByName(currentProcess.ProcessName);
            foreach (Process p in localByName)
            {
                if (p.Id != currentProcess.Id)
                {
                    if (appMode != AppMode.WithoutWindow)
                    {
                        System.Windows.MessageBox.Show("AirScreen Live Server already Opened.", "PQ Labs AirScreen.");
                    }
                    Process.GetCurrentProcess().Kill();
                    return;
                }
            }

            ProcessServerMode();
        }

        private void ProcessServerMode()
        {
            MainWindow window = new MainWindow();
            if (appMode == AppMode.WithoutWindow)
            {
                window.StartAction();
            }
            else
            {
                window.Show();
            }
        }
    }
}
