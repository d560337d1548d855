/*
 * Runs ProxyService.exe under mono-service from a folder that holds its settings, checks that it
 * answers on the configured port, and stops it with SIGTERM. The second test creates the
 * assembly's RunInstaller type the way the install helper does. The service starts and stops in
 * the background, so each check polls through Eventually.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using ActiveDirectoryProxy;
using ProxyService;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        // Waits up to 20 s for what the service does in the background.
        private static T Eventually<T>(Func<T> attempt) where T : class
        {
            // 100 tries 200 ms apart give the 20 s. A WebException from a listener that is not yet
            // up counts as a failed try, and the final call after the loop passes its null or
            // exception on to the caller.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    T result = attempt();
                    if (result != null)
                        return result;
                }
                catch (WebException)
                {
                }
                Thread.Sleep(200);
            }
            return attempt();
        }

        [Fact]
        public void MonoServiceStartsTheServiceBesideItsSettingsAndStopsItOnSigterm()
        {
            string folder = TestServer.NewFolder();
            Directory.CreateDirectory(folder);
            // The three assemblies are copied beside the settings file, because the service reads
            // its settings from its own folder.
            foreach (string file in new[] { "ProxyService.exe", "ActiveDirectoryProxy.dll", "DirectoryServices.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), folder + file);
            ProxySettings settings = TestServer.NewSettings(folder);
            int port = TestServer.FreePort();
            settings.setIp("127.0.0.1");
            settings.setPort(port);
            settings.write();

            // mono-service returns once the service runs in the background; -l names the lock file
            // where the pid is written, and -d names the working folder.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "-l:" + folder + "proxy.lock -d:" + folder + " ProxyService.exe");
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(start).WaitForExit();
            string pid = Eventually(() => File.Exists(folder + "proxy.lock") ? File.ReadAllText(folder + "proxy.lock").Trim() : null);
            try
            {
                // restart is not a known command, so Wrong incoming command shows that the running
                // service decrypted and parsed the request.
                Assert.Equal("Wrong incoming command", TestServer.Status(Eventually(() =>
                    TestServer.Send(port, "<?xml version=\"1.0\"?><request><command>restart</command></request>"))));
            }
            finally
            {
                Process.Start("kill", "-TERM " + pid).WaitForExit();
            }
            // After SIGTERM the service logs WebListener stopped to logit.txt in its folder, and
            // that line proves the shutdown ran.
            Assert.NotNull(Eventually(() => File.ReadAllText(folder + "logit.txt").Contains("WebListener stopped") ? "stopped" : null));
        }

        [Fact]
        public void TheInstallerThatInstallHelperFindsNamesTheService()
        {
            // Exactly one type may carry RunInstaller(true), and it is created through its
            // parameterless constructor, as the install helper would create it.
            Installer installer = typeof(WindowsService).Assembly.GetTypes()
                .Where(type => type.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(attribute => attribute.RunInstaller))
                .Select(type => (Installer)Activator.CreateInstance(type))
                .Single();
            Assert.Equal(WindowsService.SERVICENAME, installer.Installers.OfType<ServiceInstaller>().Single().ServiceName);
        }
    }
}
