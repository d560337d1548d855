/*
 * Runs a web server as a Windows service, and doubles as a console tool that installs, starts,
 * stops or uninstalls that same service. When launched interactively, Main handles one
 * command-line switch and drives the service controller. Otherwise Main hands control to the
 * service runtime, whose start, stop and custom-command callbacks create or stop the shared static
 * WebServer.webServer instance. Log and settings paths are static values set at the very top of
 * Main, so both modes use the executable's folder.
 */
using System;
using System.IO;
using System.Security;
using System.Reflection;
using System.ServiceProcess;
using System.Xml.Serialization;
using ActiveDirectoryProxy;
using System.Configuration.Install;

namespace ProxyService
{
    class WindowsService : ServiceBase
    {
        #region Public variables
        /// <summary>
        /// Registration and every lookup use this name, so renaming it means an already installed
        /// service under the old name is no longer found by IsServiceInstalled.
        /// </summary>
        public const string SERVICENAME = "ZensaZa";
        #endregion

        #region Constructor
        public WindowsService()
        {
            InitializeComponent();
        }
        #endregion

        #region Public static methods
        /// <summary>
        /// Scans every installed service and compares names exactly (case-sensitive), returning on
        /// the first match.
        /// </summary>
        public static bool IsServiceInstalled()
        {
            foreach (ServiceController service in ServiceController.GetServices())
            {
                if (service.ServiceName == SERVICENAME)
                    return true;
            }
            return false;
        }
        #endregion

        #region Main method
        static void Main(string[] args)
        {
            // Both paths are the executable's folder with a trailing backslash, set before
            // branching so the console commands and the running service read and write the same
            // place.
            Utils.logFilePath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\";
            ProxySettings.settingsFilePath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\";

            if (Environment.UserInteractive)
            {
                // Concat joins arguments with no separator, so only a single switch matches;
                // "--install --start" becomes "--install--start" and, like no arguments or an
                // unknown switch, does nothing and exits with code 0.
                switch(String.Concat(args))
                {
                    case "--install":
                        if (!IsServiceInstalled())
                            ManagedInstallerClass.InstallHelper(new string[1] { Assembly.GetExecutingAssembly().Location });
                        break;
                    case "--start":
                        // Installing first lets --start work alone on a machine where the service
                        // was never installed.
                        if (!IsServiceInstalled())
                            ManagedInstallerClass.InstallHelper(new string[1] { Assembly.GetExecutingAssembly().Location });
                        ServiceController serviceController = new ServiceController(SERVICENAME);
                        try
                        {
                            if (serviceController.Status != ServiceControllerStatus.Running)
                            {
                                serviceController.Start();
                                // Waits up to two minutes for the Running state; a timeout or
                                // start failure is printed and ends with exit code 1.
                                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(120000));
                            }
                        }
                        catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
                        break;
                    case "--stop":
                        if (IsServiceInstalled())
                        {
                            serviceController = new ServiceController(SERVICENAME);
                            try
                            {
                                // Stop is only requested, not awaited, so the command can return
                                // while the service is still stopping.
                                if (serviceController.Status == ServiceControllerStatus.Running)
                                    serviceController.Stop();
                            }
                            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
                        }
                        break;
                    case "--uninstall":
                        if (IsServiceInstalled())
                            ManagedInstallerClass.InstallHelper(new string[2] { "/u", Assembly.GetExecutingAssembly().Location });
                        break;
                }
            }
            else
            {
                // Run blocks here until the service stops, calling OnStart and OnStop along the
                // way.
                ServiceBase.Run(new WindowsService());
            }
        }
        #endregion

        #region Private methods | Service Stuff
        private void InitializeComponent()
        {
            this.ServiceName = WindowsService.SERVICENAME;
        }

        private void StartWebServer()
        {
            try
            {
                // Replaces the shared static instance that StopWebServer and the restart command
                // later act on.
                WebServer.webServer = new WebServer(5);
                WebServer.webServer.Start();
            }
            catch (Exception ex)
            {
                // The error is logged and shown rather than rethrown, so OnStart still returns
                // normally and the service reports running even though no server is listening.
                Utils.logIt("Could not start server. Please enter correct settings.\nError: " + ex.Message);
                PInvokes pInvokes = new PInvokes();
                pInvokes.ShowDesktopMessage("Could not start server. Please enter correct settings.\nError: " + ex.Message, "ZenlaVik Proxy for Active Directory");
            }
        }
        private void StopWebServer()
        {
            try
            {
                // Any exception here is likewise logged and shown, not rethrown, so OnStop always
                // completes.
                WebServer.webServer.Stop();
            }
            catch (Exception ex)
            {
                Utils.logIt("There was an error while stopping server.\nError: " + ex.Message);
                PInvokes pInvokes = new PInvokes();
                pInvokes.ShowDesktopMessage("There was an error while stopping server.\nError: " + ex.Message, "ZenlaVik Proxy for Active Directory");
            }
        }
        #endregion

        #region Explicitly Overriding ServiceBase Methods
        protected override void OnStart(string[] args)
        {
            StartWebServer();
        }

        protected override void OnStop()
        {
            StopWebServer();
        }

        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
            // Windows accepts custom command codes only from 128 to 255; 129 restarts the server,
            // stopping the old instance before StartWebServer assigns a new one.
            if (command == 129)
            {
                StopWebServer();
                StartWebServer();
            }
        }
        #endregion
    }
}
