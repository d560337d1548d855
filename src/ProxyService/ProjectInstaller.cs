/*
 * Describes the Windows service to install: its process runs under the LocalSystem account, and
 * the service, named WindowsService.SERVICENAME, starts automatically with the system.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ProxyService
{
    // What ManagedInstallerClass.InstallHelper installs from ProxyService.exe (--install, --start, --uninstall).
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = WindowsService.SERVICENAME;
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // ServiceTests finds this class by its RunInstaller attribute and checks that the
            // ServiceInstaller added here carries the service name.
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
