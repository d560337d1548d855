/*
 * Sends three bad requests to one TestServer, and each status must name the problem: a body
 * encrypted with another key, an unknown command, and XML whose root is not request.
 */
using Xunit;

namespace Tests
{
    public class RequestErrorTests
    {
        [Fact]
        public void TheServerNamesWhatIsWrongWithARequest()
        {
            using (TestServer server = new TestServer())
            {
                string request = "<?xml version=\"1.0\"?><request><command>test</command></request>";
                // The other key is also 32 characters, so the server gets ciphertext it cannot
                // turn into a request.
                Assert.StartsWith("Wrong incoming data", TestServer.Status(server.Send(request, "AnotherKey-AnotherKey-OtherKey!!")));

                Assert.Equal("Wrong incoming command", TestServer.Status(server.Command("restart")));

                Assert.StartsWith("Wrong incoming xml data", TestServer.Status(server.Send("<?xml version=\"1.0\"?><answer>test</answer>")));
            }
        }
    }
}
