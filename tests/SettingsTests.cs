/*
 * Round-trips every setting through ProxySettings.write and read in a fresh temp folder and checks
 * how the AD password is stored: 3DES-encrypted with the key from getEncriptionKey, never as plain
 * text. It then damages the file on purpose, first with a password that is not Base64 and then
 * with a smekey that is too short, and expects read to return false with a matching error. Write
 * and read share a folder through the static settingsFilePath that NewSettings or the test sets
 * last.
 */
using System.IO;
using System.Security.Cryptography;
using ActiveDirectoryProxy;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void WriteThenReadGivesBackEveryElementWithThePasswordEncrypted()
        {
            string folder = TestServer.NewFolder();
            ProxySettings written = TestServer.NewSettings(folder);
            written.setADUsername("proxy@corp.local");
            written.setADPassword("Secret-Päss1");
            written.setADDomain("corp.local");
            written.setUseNegotiate(1);
            written.setUseRemote(1);
            written.setRemoteServer("dc.corp.local");
            written.setRemotePort("3268");
            written.setProtocol("https://");
            written.setIp("127.0.0.1");
            written.setPort(8443);
            written.write();

            string file = File.ReadAllText(folder + "TorsaTec.ADProxy.Settings.xml");
            // The password holds a non-ASCII character that must survive the round trip; the file
            // holds only the 3DES text, which the assertion recomputes with the same key.
            Assert.DoesNotContain("Secret-Päss1", file);
            Assert.Contains("<adpassword>" + Utils.EncodeTo3DES("Secret-Päss1", written.getEncriptionKey()) + "</adpassword>", file);

            ProxySettings read = new ProxySettings();
            Assert.True(read.read());
            Assert.Equal(TestServer.SmeKey, read.getSmeKey());
            Assert.Equal("proxy@corp.local", read.getADUsername());
            Assert.Equal("Secret-Päss1", read.getADPassword());
            Assert.Equal("corp.local", read.getADDomain());
            Assert.Equal(1, read.getUseNegotiate());
            Assert.Equal(1, read.getUseRemote());
            Assert.Equal("dc.corp.local", read.getRemoteServer());
            Assert.Equal("3268", read.getRemotePort());
            Assert.Equal("https://", read.getProtocol());
            Assert.Equal("127.0.0.1", read.getIp());
            Assert.Equal(8443, read.getPort());
        }

        [Fact]
        public void APasswordThatCannotBeDecryptedFailsTheRead()
        {
            string folder = TestServer.NewFolder();
            ProxySettings written = TestServer.NewSettings(folder);
            written.setADPassword("Secret-Pass1");
            written.write();
            string file = folder + "TorsaTec.ADProxy.Settings.xml";
            // The encrypted password is replaced by text that is not Base64, so decryption must
            // fail.
            File.WriteAllText(file, File.ReadAllText(file).Replace(Utils.EncodeTo3DES("Secret-Pass1", written.getEncriptionKey()), "not*base64"));

            ProxySettings read = new ProxySettings();
            Assert.False(read.read());
            Assert.StartsWith("Can not read Active Directory Administrator Password.", read.getError());
            // When decryption fails, read leaves the password empty rather than keeping the stored
            // text.
            Assert.Equal("", read.getADPassword());

            // A short smekey pads into a weak 3DES key, which the cipher refuses.
            written.write();
            // The smekey in the file becomes the short secret, so read derives its key from that,
            // and the error it reports comes from the cipher.
            File.WriteAllText(file, File.ReadAllText(file).Replace(TestServer.SmeKey, "secret"));
            read = new ProxySettings();
            Assert.False(read.read());
            Assert.Contains("A Cryptographic error occurred", read.getError());
        }

        [Fact]
        public void EncryptionNeedsAKeyOfAtLeast32CharactersAndHasNoFixedOne()
        {
            ProxySettings.settingsFilePath = TestServer.NewFolder();
            ProxySettings unkeyed = new ProxySettings();
            unkeyed.setADPassword("Secret-Pass1");
            // No smekey was set, so write cannot build a 3DES key and throws rather than store the
            // password.
            Assert.Throws<CryptographicException>(() => unkeyed.write());

            // A 24-character key throws, and data encrypted with a longer key decrypts with only
            // its first 32 characters, so only those characters are used.
            Assert.Throws<CryptographicException>(() => Utils.EncodeTo3DES("data", TestServer.SmeKey.Substring(0, 24)));
            Assert.Equal("data", Utils.DecodeFrom3DES(Utils.EncodeTo3DES("data", TestServer.SmeKey + "-longer"), TestServer.SmeKey));
        }
    }
}
