using System;
using ActiveDirectoryProxy;

namespace ConfigureProxy
{
    // Configures the service: checks the AD account against the directory, then writes the settings
    // file into the folder of ProxyService.exe. The service listens on all addresses, port 8999.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("Usage: ConfigureProxy.exe FOLDER SMEKEY DOMAIN ADUSERNAME ADPASSWORD [REMOTESERVER [REMOTEPORT]]");
                return 2;
            }
            string remoteServer = args.Length > 5 ? args[5] : "";
            string remotePort = args.Length > 6 ? args[6] : "";

            try
            {
                // testConnection takes the port as part of the server: "host:port".
                ActiveDirectory.testConnection(remotePort != "" ? remoteServer + ":" + remotePort : remoteServer, args[2], args[3], args[4]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Active Directory: " + ex.Message);
                return 1;
            }

            ProxySettings.settingsFilePath = args[0];
            ProxySettings settings = new ProxySettings();
            settings.setSmeKey(args[1]);
            settings.setADDomain(args[2]);
            settings.setADUsername(args[3]);
            settings.setADPassword(args[4]);
            settings.setUseRemote(remoteServer != "" ? 1 : 0);
            settings.setRemoteServer(remoteServer);
            settings.setRemotePort(remotePort);
            settings.write();
            Console.WriteLine("Settings written into " + args[0]);
            return 0;
        }
    }
}
