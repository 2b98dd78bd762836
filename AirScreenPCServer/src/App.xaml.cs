/*
 * Picks the server mode from the first command-line argument and sets the shared
 * AirScreenGlobalParameters before WPF startup continues. At startup it then initializes the
 * library, shows the MainViewer, attaches the touch-device listener and the debug center to it,
 * and starts the network server. Curr gives other classes the running instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using AirScreenLib;
using EvtaNix;
using PQDaemon;

namespace AirScreenPCServer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set first in OnStartup, so every later use through App.Curr, such as KillSelf or
        /// debugCenter, sees this instance.
        /// </summary>
        static public App Curr;
        private AirScreenMonitorMutex monitorMutex = new AirScreenMonitorMutex();       // 监控mutex 前可带pq的挂掉重启

        public AirScreenDebugCenter debugCenter;

        internal ServerStatus serverStatus = new ServerStatus();

        protected override void OnStartup(StartupEventArgs e)
        {
            Curr = this;

            AirScreenGlobalParameters.xmlPinCode = global::AirScreenPCServer.Properties.Settings.Default.PinCode;

            // Only the first argument is read; with no arguments, or any other first value, the
            // code falls through to plain Server mode with the license check on.
            if (e.Args.Length >= 1)      
            {
                if (e.Args[0] == "-dev")             //创建独立程序供开发人员使用
                {
                    AirScreenGlobalParameters.serverMode = AirScreenPCServerMode.Dev;
                    AirScreenGlobalParameters.releaseLicenseCheck = false;
                    // base.OnStartup raises the Startup event, so the mode and license flag are
                    // set before any Startup handler runs.
                    base.OnStartup(e); 
                    return;

                }
                else if (e.Args[0] == "-live")  //创建产品版本服务程序,运行live服务协议
                {
                    AirScreenGlobalParameters.serverMode = AirScreenPCServerMode.ServerWithLive;
                    AirScreenGlobalParameters.releaseLicenseCheck = true;
                    AirScreenGlobalParameters.xmlPinCode = ""; // do not need to input PIN code in Live mode
                    base.OnStartup(e);
                    return;
                }
            }
            AirScreenGlobalParameters.serverMode = AirScreenPCServerMode.Server;  
            AirScreenGlobalParameters.releaseLicenseCheck = true;                         //仅仅实现AirPlay发射协议
            base.OnStartup(e);
         
        }
 

        public void KillSelf()
        {
            // Exit ends the process with code 0 even while other foreground threads are still
            // running.
            Environment.Exit(0);
        }

  
        void App_Startup(object sender, StartupEventArgs e)
        {
           
            AirScreenLibAPI.AirScreenInitLib();   //初始化信息     

            var mainViewer = new MainViewer(); //主界面
            mainViewer.Show();
            
            PQTouchDeviceSTListener sTListener = new PQTouchDeviceSTListener(mainViewer); // 触摸服务监控

            // Assigned after the window is created; MainViewer reaches it only from its key
            // handler, once the window is already up.
            debugCenter = new AirScreenDebugCenter(mainViewer);

            AirScreenServerNet.Instance.Start();
        }

        /// <summary>
        /// Starts the AirPlay daemon from the program's folder unless it already runs.
        /// </summary>
        public static void StartPQDaemon()
        {
            if (!NativeHelper.CheckProcessAlive("PQDaemon"))
            {
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PQDaemon.exe"));
            }
        }

    }
}
