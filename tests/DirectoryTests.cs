/*
 * Drives the test, getAllUsers and getAllRoles commands through a TestServer in both useremote
 * modes and turns the Base64 JSON in each response's data field into user items or role names. The
 * users and groups asserted here are those that stubs/samba-dc.sh creates. Each paged answer is
 * compared with a slice of the unpaged list, so both must share one order, and total must count
 * every match rather than only the page. The last two tests call ActiveDirectory directly instead
 * of going through a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;
using ActiveDirectoryProxy;
using Xunit;

namespace Tests
{
    // The directory commands against the Samba stand-in and what stubs/samba-dc.sh put in it.
    public class DirectoryTests
    {
        /// <summary>
        /// A directory command that succeeds answers with an empty status, so any other status
        /// fails the test here before the JSON is read.
        /// </summary>
        private static List<ActiveDirectoryUserItem> Users(XmlDocument response)
        {
            Assert.Equal("", TestServer.Status(response));
            return new JavaScriptSerializer().Deserialize<List<ActiveDirectoryUserItem>>(TestServer.Field(response, "data"));
        }

        private static List<string> Roles(XmlDocument response)
        {
            Assert.Equal("", TestServer.Status(response));
            return new JavaScriptSerializer().Deserialize<List<string>>(TestServer.Field(response, "data"));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void TestAnswersTestOrTheDirectorysError(int useRemote)
        {
            using (TestServer server = TestServer.InMode(useRemote))
                Assert.Equal("test", TestServer.Status(server.Command("test")));

            // With a wrong AD password in the settings, test answers NO, and its statusmessage
            // carries the directory's invalid-credentials error.
            using (TestServer server = TestServer.InMode(useRemote, settings => settings.setADPassword("Wrong-Pass1")))
            {
                XmlDocument response = server.Command("test");
                Assert.Equal("NO", TestServer.Status(response));
                Assert.Equal("AD proxy: Active Directory Invalid Credentials", TestServer.Field(response, "statusmessage"));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void GetAllUsersGivesUsersWithTheirGroupsBySearchAndByPage(int useRemote)
        {
            using (TestServer server = TestServer.InMode(useRemote))
            {
                List<ActiveDirectoryUserItem> all = Users(server.Command("getAllUsers"));
                ActiveDirectoryUserItem jdoe = all.Single(user => user.username == "jdoe");
                Assert.Equal(new[] { "Sales", "Support" }, jdoe.roles.OrderBy(role => role));
                Assert.Equal("John Doe", jdoe.name);
                Assert.Equal("jdoe@corp.local", jdoe.email);
                Assert.Equal("corp.local", jdoe.domain);
                // The built-in Administrator and Guest accounts must not appear among the users.
                Assert.DoesNotContain(all, user => user.username == "Administrator" || user.username == "Guest");
                // The list must already be in case-insensitive name order: it equals its own
                // sorted copy.
                Assert.Equal(all.Select(user => user.username).OrderBy(name => name, StringComparer.OrdinalIgnoreCase), all.Select(user => user.username));

                Assert.Equal(new[] { "jdoe" }, Users(server.Command("getAllUsers", "<search>jd</search>")).Select(user => user.username));
                // eblack@ finds no one until useupn is 1, so the @ form matches only in that mode.
                Assert.Empty(Users(server.Command("getAllUsers", "<search>eblack@</search>")));
                Assert.Equal(new[] { "eblack" }, Users(server.Command("getAllUsers", "<useupn>1</useupn><search>eblack@</search>")).Select(user => user.username));

                XmlDocument page = server.Command("getAllUsers", "<page>2</page><itemsperpage>3</itemsperpage>");
                // Page 2 at 3 per page means items 4 to 6 of the full list, which is
                // Skip(3).Take(3).
                Assert.Equal(all.Skip(3).Take(3).Select(user => user.username), Users(page).Select(user => user.username));
                // A page carries no isDummy entries, and total still counts every user, not just
                // the three shown.
                Assert.DoesNotContain(Users(page), user => user.isDummy);
                Assert.Equal(all.Count.ToString(), TestServer.Field(page, "total"));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void GetAllRolesGivesGroupsBySearchAndByPage(int useRemote)
        {
            using (TestServer server = TestServer.InMode(useRemote))
            {
                List<string> all = Roles(server.Command("getAllRoles"));
                Assert.Contains("Sales", all);
                Assert.Contains("Support", all);

                // The search sa matches Sales alone, so Support and the other groups are left out.
                Assert.Equal(new[] { "Sales" }, Roles(server.Command("getAllRoles", "<search>sa</search>")));

                XmlDocument page = server.Command("getAllRoles", "<page>2</page><itemsperpage>2</itemsperpage>");
                // Page 2 at 2 per page means roles 3 and 4 of the full list, and total is again
                // the whole count.
                Assert.Equal(all.Skip(2).Take(2), Roles(page));
                Assert.Equal(all.Count.ToString(), TestServer.Field(page, "total"));
            }
        }

        [Fact]
        public void AFetchAfterAFailedOneReportsNoError()
        {
            using (TestServer server = TestServer.InMode(0))
            {
                // A request hands the settings' account and domain to ActiveDirectory.
                Assert.Equal("test", TestServer.Status(server.Command("test")));
                ActiveDirectory ad = new ActiveDirectory();
                // A lone ( as the second argument makes the fetch fail and sets an error; the next
                // good fetch must clear it, and FetchRoles after a failed FetchUsers must report
                // none either.
                ad.FetchUsers("", "(", "", 0, 0, 0);
                Assert.NotEqual("", ad.getError());
                ad.FetchUsers("", "", "", 0, 0, 0);
                Assert.Equal("", ad.getError());
                ad.FetchUsers("", "(", "", 0, 0, 0);
                ad.FetchRoles("", "", "");
                Assert.Equal("", ad.getError());
            }
        }

        [Fact]
        public void TestConnectionIsTrueForTheRightCredentialsAndThrowsForWrongOnes()
        {
            // An empty server argument succeeds with the right password, while a wrong password
            // against localhost:389 throws instead of returning false.
            Assert.True(ActiveDirectory.testConnection("", TestServer.Domain, "Administrator@" + TestServer.Domain, TestServer.AdminPassword));
            Assert.ThrowsAny<Exception>(() => ActiveDirectory.testConnection("localhost:389", TestServer.Domain, "Administrator@" + TestServer.Domain, "Wrong-Pass1"));
        }
    }
}
