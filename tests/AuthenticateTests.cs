/*
 * Sends authenficate requests through a TestServer in each useremote mode, with username and
 * password Base64-encoded inside the XML, and checks the answered status: OK for a match, NO
 * otherwise.
 */
using ActiveDirectoryProxy;
using Xunit;

namespace Tests
{
    // authenficate against the Samba stand-in and the users that stubs/samba-dc.sh made.
    public class AuthenticateTests
    {
        private static string Authenticate(TestServer server, string username, string password)
        {
            return TestServer.Status(server.Command("authenficate",
                "<username>" + Utils.EncodeToBase64(username) + "</username><password>" + Utils.EncodeToBase64(password) + "</password>"));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void OnlyTheRightPasswordIsAccepted(int useRemote)
        {
            using (TestServer server = TestServer.InMode(useRemote))
            {
                Assert.Equal("OK", Authenticate(server, "jdoe", TestServer.UserPassword));
                Assert.Equal("NO", Authenticate(server, "jdoe", "Wrong-Pass1"));
                Assert.Equal("NO", Authenticate(server, "jdoe", ""));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void ANetBiosPrefixThatTheDomainRefusesIsRetriedWithTheBareName(int useRemote)
        {
            using (TestServer server = TestServer.InMode(useRemote))
                Assert.Equal("OK", Authenticate(server, "OTHER\\jdoe", TestServer.UserPassword));
        }

        [Fact]
        public void NegotiateIsTakenWhenTheSettingsAskForIt()
        {
            // Only mode 0 is run here; setUseNegotiate(1) is applied after InMode has set
            // useremote, and the name carries the CORP prefix.
            using (TestServer server = TestServer.InMode(0, settings => settings.setUseNegotiate(1)))
                Assert.Equal("OK", Authenticate(server, "CORP\\jdoe", TestServer.UserPassword));
        }
    }
}
