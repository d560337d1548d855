using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using ActiveDirectoryProxy;
using Xunit;

// ProxySettings.settingsFilePath and ActiveDirectory's connection are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The web server as WindowsService.StartWebServer starts it, reading a settings file that
    // ProxySettings.write() put into a folder of its own, and a client that speaks its protocol.
    public class TestServer : IDisposable
    {
        // 32 characters with distinct thirds: a short key pads into a weak 3DES key.
        public const string SmeKey = "SmeKeyOne-SmeKeyTwo-SmeKeyThree!";
        // The domain and passwords of stubs/samba-dc.sh.
        public const string Domain = "corp.local";
        public const string AdminPassword = "Admin-Pass1";
        public const string UserPassword = "User-Pass1";

        public readonly string Folder = NewFolder();
        public readonly int Port = FreePort();

        public TestServer(Action<ProxySettings> configure = null)
        {
            // ActiveDirectory keeps a remote server that an earlier server in this process set.
            ActiveDirectory.setRemoteServer("");
            ActiveDirectory.setRemotePort("");
            ActiveDirectory.removeEntry();
            ProxySettings settings = NewSettings(Folder);
            settings.setIp("127.0.0.1");
            settings.setPort(Port);
            if (configure != null)
                configure(settings);
            settings.write();

            WebServer.webServer = new WebServer(5);
            WebServer.webServer.Start();
        }

        public static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "proxy-test-" + Guid.NewGuid().ToString("N")) + "/";
        }

        public static ProxySettings NewSettings(string folder)
        {
            ProxySettings.settingsFilePath = folder;
            Utils.logFilePath = folder;
            ProxySettings settings = new ProxySettings();
            settings.setSmeKey(SmeKey);
            settings.setADDomain(Domain);
            settings.setADUsername("Administrator@" + Domain);
            settings.setADPassword(AdminPassword);
            return settings;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Sends the request encrypted with key and returns the decrypted response.
        public static XmlDocument Send(int port, string request, string key = SmeKey)
        {
            using (WebClient client = new WebClient())
            {
                string answer = client.UploadString("http://127.0.0.1:" + port + "/", Utils.EncodeTo3DES(request, key));
                XmlDocument response = new XmlDocument();
                response.LoadXml(Utils.DecodeFrom3DES(answer, SmeKey));
                return response;
            }
        }

        public XmlDocument Send(string request, string key = SmeKey)
        {
            return Send(Port, request, key);
        }

        public XmlDocument Command(string command, string elements = "")
        {
            return Send("<?xml version=\"1.0\"?><request><command>" + command + "</command>" + elements + "</request>");
        }

        // useremote 0 reaches the domain by its name; 1 goes to remoteserver:remoteport.
        public static TestServer InMode(int useRemote, Action<ProxySettings> configure = null)
        {
            return new TestServer(settings =>
            {
                settings.setUseRemote(useRemote);
                settings.setRemoteServer("localhost");
                settings.setRemotePort("389");
                if (configure != null)
                    configure(settings);
            });
        }

        public static string Status(XmlDocument response)
        {
            return response.SelectSingleNode("/response/status").InnerText;
        }

        // The Base64 fields of a response: data, statusmessage, total, …
        public static string Field(XmlDocument response, string name)
        {
            XmlNode node = response.SelectSingleNode("/response/" + name);
            return node == null ? null : Utils.DecodeFromBase64(node.InnerText);
        }

        public void Dispose()
        {
            WebServer.webServer.Stop();
        }
    }
}
