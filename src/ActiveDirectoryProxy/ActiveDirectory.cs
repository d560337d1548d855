/*
 * Wraps System.DirectoryServices to check Active Directory credentials and to list users and
 * groups over LDAP. Credentials, server, port, domain and the derived connection string live in
 * static fields, so every instance shares them and any static setter changes them for all callers.
 * GetDirectoryEntry lazily caches one default DirectoryEntry from that connection string, or opens
 * a fresh entry when given an explicit LDAP path. checkUser, FetchUsers and FetchRoles catch their
 * exceptions and report them through _error instead of throwing. removeEntry closes the cached
 * entry and clears the connection string, so setDomain must run again before a default entry can
 * be made.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace ActiveDirectoryProxy
{
    public class ActiveDirectory
    {
        /// <summary>
        /// Holds the list built by the most recent FetchUsers call; it stays null until FetchUsers
        /// runs, and each call replaces it.
        /// </summary>
        private List<ActiveDirectoryUserItem> _users;

        /// <summary>
        /// Is reset to "" at the start of checkUser, FetchUsers and FetchRoles, so it only
        /// describes the latest of those calls.
        /// </summary>
        private string _error = "";

        /// <summary>
        /// These static settings are process-wide, so a value set through one instance is seen by
        /// all of them.
        /// </summary>
        private static string _ad_username = "";
        private static string _ad_password = "";
        /// <summary>
        /// Is created on the first GetDirectoryEntry("") call after a connection string exists,
        /// reused after that, and dropped only by removeEntry.
        /// </summary>
        private static DirectoryEntry _dirEntry = null;
        private static string _domain = "";
        private static string _remote_server = "";
        private static string _remote_port = "";
        /// <summary>
        /// Is rebuilt only inside setDomain; while it is "", GetDirectoryEntry("") cannot create
        /// the default entry and returns null.
        /// </summary>
        private static string _connectionStr = "";

        public string getError()
        {
            return _error;
        }

        public List<ActiveDirectoryUserItem> getUsers()
        {
            return _users;
        }

        public static void setADUsername(string ad_username)
        {
            _ad_username = ad_username;
        }

        public static void setADPassword(string ad_password)
        {
            _ad_password = ad_password;
        }

        /// <summary>
        /// Because this setter and setRemotePort both rerun setDomain, the three setters can be
        /// called in any order. A _dirEntry that is already cached keeps its old path until
        /// removeEntry is called.
        /// </summary>
        public static void setRemoteServer(string remote_server)
        {
            _remote_server = remote_server;
            ActiveDirectory.setDomain(_domain); //Need to set again to rebuild the connectionstr
        }

        public static void setRemotePort(string remote_port)
        {
            _remote_port = remote_port;
            ActiveDirectory.setDomain(_domain); //Need to set again to rebuild the connectionstr
        }

        public static void setDomain(string domain)
        {
            _domain = domain;
            _connectionStr = "LDAP://";

            if (_remote_server != "")
            {
                _connectionStr = _connectionStr + _remote_server; // Remote server
                if (_remote_port != "")
                    _connectionStr = _connectionStr + ":" + _remote_port;
                _connectionStr = _connectionStr + "/";
            }

            _connectionStr = _connectionStr + getDomainBaseDN(domain);
        }

        public static string getDomain()
        {
            return _domain;
        }

        public static DirectoryEntry GetDirectoryEntry()
        {
            return GetDirectoryEntry("");
        }

        /// <summary>
        /// An empty ldapstr returns the shared cached entry, which callers must not close. A
        /// non-empty ldapstr returns a new, uncached entry on every call, and the caller owns it
        /// and must close it.
        /// </summary>
        public static DirectoryEntry GetDirectoryEntry(string ldapstr)
        {
            // The cached entry is only built for the default path, and only once a connection
            // string exists.
            if (_dirEntry == null && _connectionStr != "" && ldapstr == "")
            {
                // Use default connect
                _dirEntry = _ConnectDirectory("");
            }

            if (ldapstr != "")
            {
                // Use the LDAP string
                return _ConnectDirectory(ldapstr);
            }

            // This can be null when no connection string has been built yet.
            return _dirEntry;
        }

        // Connect
        private static DirectoryEntry _ConnectDirectory(string ldapstr)
        {
            DirectoryEntry directoryEntry = null;
            // An explicit path wins; otherwise the stored connection string is used.
            string cs = ldapstr != "" ? ldapstr : _connectionStr;
            // With no stored username, the entry is created without explicit credentials and binds
            // as the current process identity.
            if (_ad_username == "")
            {
                directoryEntry = new System.DirectoryServices.DirectoryEntry(cs);
            }
            else
            {
                directoryEntry = new System.DirectoryServices.DirectoryEntry(cs, _ad_username, _ad_password);
            }
            directoryEntry.AuthenticationType = AuthenticationTypes.Secure;
            Utils.logIt("_ConnectDirectory::  " + cs + " Username: " + _ad_username);
            return directoryEntry;
        }

        /// <summary>
        /// Builds its path only from the arguments, without a port, and touches none of the static
        /// state.
        /// </summary>
        public static bool testConnection(string remoteserver, string domain, string ad_username, string ad_password)
        {
            // Build the connection string
            string connectionStr = "LDAP://";
            if (remoteserver != "")
            {
                connectionStr = connectionStr + remoteserver + "/";
            }
            connectionStr = connectionStr + getDomainBaseDN(domain);

            DirectoryEntry dirEntry = new System.DirectoryServices.DirectoryEntry(connectionStr, ad_username, ad_password);
            dirEntry.AuthenticationType = AuthenticationTypes.Secure;
            try
            {
                // Sets the record, may throw an exception if the login
                // fails.
                Object adObject = dirEntry.NativeObject;
            }
            finally
            {
                // Failure is reported only as an exception escaping this method, so the method
                // either returns true or throws.
                dirEntry.Close();
            }

            return true;
        }

        public string buildLDAPString(string ldapbase, string ldapuser, string ldapgroup)
        {
            if (ldapbase == "")
            {
                if (ldapuser != "" || ldapgroup != "")
                {
                    // The domain base is filled in only when a user or group part exists.
                    // All-empty input therefore yields "", which GetDirectoryEntry treats as the
                    // default entry.
                    ldapbase = getDomainBaseDN(getDomain());
                }
            }

            string ldapstr = ldapgroup + "," + ldapuser + "," + ldapbase;
            ldapstr = ldapstr.Trim(',');
            // This collapses the double comma left when the middle part is empty, as in
            // "CN=Admins,,DC=corp" becoming "CN=Admins,DC=corp".
            ldapstr = ldapstr.Replace(",,", ",");

            if (ldapstr != "")
            {
                ldapstr = "LDAP://" + ldapstr;
            }

            return ldapstr;
        }

        /// <summary>
        /// Wraps a bare clause such as "mail=*" into "(mail=*)", so it can be appended inside the
        /// "(&amp;...)" filters of FetchUsers and FetchRoles. An empty string stays empty and so
        /// adds no condition.
        /// </summary>
        public string buildLDAPSearch(string ldapsearch)
        {
            if (ldapsearch.Length > 0)
            {
                if (ldapsearch.Substring(0, 1) != "(")
                {
                    ldapsearch = "(" + ldapsearch + ")";
                }
            }

            return ldapsearch;
        }

        public string buildTermSearch(string term, string search)
        {
            if (search.Length > 0)
            {
                // Only the value is escaped, and a trailing wildcard is added to make a prefix
                // match. For example term "cn", search "a*b" gives "(cn=a\2ab*)". The term name
                // itself is not escaped.
                search = "(" + term + "=" + escapeLDAPValue(search) + "*)";
            }
            // An empty search returns "", which adds nothing when concatenated into a filter.
            return search;
        }

        /// <summary>
        /// Only the cached entry and the connection string are cleared. Credentials, server, port
        /// and domain stay set, so calling setDomain again restores the default connection.
        /// </summary>
        public static void removeEntry()
        {
            if (_dirEntry != null)
            {
                _dirEntry.Close();
            }

            _dirEntry = null;
            _connectionStr = "";
        }

        /// <summary>
        /// Returns false both for rejected credentials and for any exception; in the second case,
        /// _error holds the message.
        /// </summary>
        public bool checkUser(string username, string password, int usenegotiate)
        {
            Boolean result = false;
            _error = "";
            PrincipalContext principalContext = null;
            try
            {
                // Edge case, this allows remote authentication
                if (_remote_server != "")
                {
                    // Switch check user to the remote server, this is done so authentication can be done remote
                    Utils.logIt("checkUser " + username + " on remote: " + _remote_server + (_remote_port != "" ? ":" + _remote_port : "") + "   " + getDomainBaseDN(_domain));
                    // With a remote server, the context targets "server[:port]" and uses the
                    // domain base DN as its container. Without one, it names the domain directly.
                    principalContext = new PrincipalContext(
                        ContextType.Domain,
                        _remote_server + (_remote_port != "" ? ":" + _remote_port : ""),
                        getDomainBaseDN(_domain)
                    );
                }
                else
                {
                    Utils.logIt("checkUser " + username + " on " + _domain);
                    principalContext = new PrincipalContext(ContextType.Domain, _domain);
                }

                // Any positive usenegotiate selects the Negotiate option; zero or a negative value
                // uses the default options.
                if (usenegotiate > 0)
                {
                    result = principalContext.ValidateCredentials(username, password, ContextOptions.Negotiate);
                }
                else
                {
                    result = principalContext.ValidateCredentials(username, password);
                }

                // Checking username to see if it has a NetBIOS domain prefix and search just the username
                if (result == false && username.IndexOf("\\") > 0 && username.Length > (username.IndexOf("\\") + 1))
                {
                    // For "CORP\jdoe" this retries as "jdoe". The retry runs only when the
                    // backslash is not the first character and something follows it. The recursive
                    // call resets _error and disposes its own context.
                    result = checkUser(username.Substring(username.IndexOf("\\") + 1), password, usenegotiate);
                }
            }
            catch (Exception ex)
            {
                _error = "Active Directory: " + ex.Message;
                Utils.logIt(ex.StackTrace);
            }
            finally
            {
                if (principalContext != null)
                    principalContext.Dispose();
            }

            return result;
        }

        /// <summary>
        /// The results are also stored in _users. On an exception, the list holds whatever was
        /// collected before the failure, and _error carries the message.
        /// </summary>
        public List<ActiveDirectoryUserItem> FetchUsers(string ldapstr, string ldapsearch, string termsearch, int limitsize, int usersFromlimit, int usersTolimit)
        {
            StringBuilder temp = new StringBuilder();

            _users = new List<ActiveDirectoryUserItem>();
            _error = "";

            DirectoryEntry dirEntry = null;
            SearchResultCollection adcol = null;
            Boolean direntry_created = false;
            // Counts the placeholder users created in this call, and is used only in the log line
            // below.
            int dummycnt = 0;
            try
            {
                dirEntry = GetDirectoryEntry(ldapstr);
                direntry_created = true;

                // For example, termsearch "(cn=jo*)" with ldapsearch "mail=*" gives
                // "(&(objectCategory=Person)(objectClass=user)(cn=jo*)(mail=*))".
                using (DirectorySearcher search = new DirectorySearcher(dirEntry, "(&(objectCategory=Person)(objectClass=user)" + termsearch + buildLDAPSearch(ldapsearch) + ")"))
                {
                    // A zero or negative limitsize leaves the searcher's default size limit in
                    // place.
                    if (limitsize > 0)
                    {
                        search.SizeLimit = limitsize;
                    }
                    search.ServerTimeLimit = TimeSpan.FromSeconds(25);

                    // Need a paged search for greater than 1000, AD reports 1000
                    search.PageSize = 1000;

                    search.PropertiesToLoad.Add("samaccountname");
                    search.PropertiesToLoad.Add("displayname");
                    search.PropertiesToLoad.Add("userprincipalname");
                    search.PropertiesToLoad.Add("memberof");
                    search.PropertiesToLoad.Add("mail");
                    // The sorted order makes the from/to window below pick users by a consistent
                    // position in samaccountname order.
                    search.Sort = new SortOption("samaccountname", SortDirection.Ascending);

                    adcol = search.FindAll();

                    if (dirEntry.Properties.Count > 0)
                    {
                        direntry_created = true;
                    }

                    foreach (SearchResult searchResult in adcol)
                    {
                        ActiveDirectoryUserItem user = new ActiveDirectoryUserItem();
                        bool dummyUser = false;

                        // Check if we are in between limits
                        if (termsearch.Length == 0)
                        {
                            // _users.Count includes earlier placeholders, so it is the position in
                            // the sorted results, not counting Administrator and Guest. With from
                            // 10 and to 20, positions 0 to 9 and 20 onward become placeholders,
                            // and positions 10 to 19 are filled in. A limit of zero or below turns
                            // that side off. Placeholders carry only the username.
                            if ((usersFromlimit > 0 && usersFromlimit > _users.Count) || 
                                        (usersTolimit  > 0 && usersTolimit <= _users.Count))
                            {
                                user.setUsername(getPropertyValue("samaccountname", searchResult.Properties));
                                user.isDummy = true;
                                temp.Append("\r\nDummy User: " + user.getUsername() + "\r\n");
                                dummycnt++;
                                dummyUser = true;
                            }
                        }

                        if (!dummyUser)
                        {
                            user.setUsername(getPropertyValue("samaccountname", searchResult.Properties));
                            user.setName(getPropertyValue("displayname", searchResult.Properties));
                            user.setEmail(getPropertyValue("mail", searchResult.Properties));
                            user.setUserprincipalname(getPropertyValue("userprincipalname", searchResult.Properties));

                            temp.Append("\r\n\r\n\r\nUser: " + user.getUsername() + "\r\n");

                            // Each memberof value passes through parseGroup before it is added,
                            // and is also written into the log buffer.
                            ResultPropertyValueCollection groups = searchResult.Properties["memberof"];
                            if (groups != null)
                            {
                                foreach (var group in groups)
                                {
                                    temp.Append(" GROUP:" + user.parseGroup(group.ToString()) + "\r\n");
                                    user.addGroup(user.parseGroup(group.ToString()));
                                }
                            }
                        }

                        // Skip these users
                        if (user.getUsername() != "Administrator" && user.getUsername() != "Guest")
                        {
                            // Skipped accounts are never added, so they do not advance the window
                            // position used above.
                            _users.Add(user);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                _error = "AD proxy: Active Directory " + ex.Message;
                Utils.logIt(ex.StackTrace);
            }
            finally
            {
                if (adcol != null)
                    adcol.Dispose();
                if (dirEntry != null)
                {
                    // The entry is closed only when a non-empty ldapstr made GetDirectoryEntry
                    // create a private one. An empty ldapstr means the shared cached entry, which
                    // later calls reuse.
                    if (ldapstr != "")
                    {
                        // Close the temporary one that we created
                        if (direntry_created)
                            dirEntry.Close();
                    }
                }
            }

            Utils.logIt("FetchUsers:" + _error +
                        " USERScnt=" + _users.Count +
                        " USERNAM=" + _ad_username +
                        " LDAPstr:" + ldapstr +
                        " LDAPsrch: " + buildLDAPSearch(ldapsearch) +
                        " TermSrch:" + termsearch +
                        " limitsizeToReturn:" + limitsize + 
                        " userslimit[" + usersFromlimit + "," + usersTolimit + "] dummycnt:" + dummycnt + "\r\n\r\n");
            Utils.logIt(temp.ToString());

            return _users;
        }

        /// <summary>
        /// Group names are de-duplicated across results. Unlike FetchUsers, there is no size limit
        /// here.
        /// </summary>
        public List<string> FetchRoles(string ldapstr, string ldapsearch, string termsearch)
        {
            StringBuilder temp = new StringBuilder();

            List<string> _roles = new List<string>();
            _error = "";

            DirectoryEntry dirEntry = null;
            DirectorySearcher search = null;
            SearchResultCollection adcol = null;
            Boolean direntry_created = false;
            try
            {
                dirEntry = GetDirectoryEntry(ldapstr);
                direntry_created = true;

                // The filter is "(&(objectClass=group)" plus the term clause and the wrapped
                // search. No SizeLimit is set.
                search = new DirectorySearcher(dirEntry, "(&(objectClass=group)" + termsearch + buildLDAPSearch(ldapsearch) + ")");
                search.ServerTimeLimit = TimeSpan.FromSeconds(25);

                // Need a paged search for greater than 1000, AD reports 1000
                search.PageSize = 1000;

                search.PropertiesToLoad.Add("name");
                search.Sort = new SortOption("name", SortDirection.Ascending);

                adcol = search.FindAll();

                if (dirEntry.Properties.Count > 0)
                {
                    direntry_created = true;
                }

                foreach (SearchResult searchResult in adcol)
                {
                    ResultPropertyValueCollection roles = searchResult.Properties["name"];
                    if (roles != null)
                    {
                        foreach (var role in roles)
                        {
                            string rolename = role.ToString();
                            // The Contains check makes the de-duplication a linear scan over the
                            // names collected so far.
                            if (!_roles.Contains(rolename))
                            {
                                _roles.Add(rolename);
                                temp.Append("GROUP:" + rolename + "\r\n");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _error = "AD proxy: Active Directory " + ex.Message;
                Utils.logIt(ex.StackTrace);
            }
            finally
            {
                if (adcol != null)
                    adcol.Dispose();
                if (search != null)
                    search.Dispose();
                if (dirEntry != null)
                {
                    // As in FetchUsers, only an entry opened for an explicit path is closed, and
                    // the shared cached entry is left open.
                    if (ldapstr != "")
                    {
                        // Close the temporary one that we created
                        if (direntry_created)
                            dirEntry.Close();
                    }
                }
            }

            Utils.logIt("FetchRoles:" + _error +
                        " ROLEScnt=" + _roles.Count +
                        " USERNAM=" + _ad_username +
                        " LDAPstr:" + ldapstr +
                        " LDAPsrch: " + buildLDAPSearch(ldapsearch) +
                        " TermSrch: " + termsearch + "\r\n\r\n");
            Utils.logIt(temp.ToString());

            return _roles;
        }

        /// <summary>
        /// _dirEntry is static, so finalizing any one instance closes the entry that all instances
        /// share, while the field still refers to it.
        /// </summary>
        ~ActiveDirectory()
        {
            if (_dirEntry != null)
            {
                _dirEntry.Close();
            }
        }

        #region Utilities
        /// <summary>
        /// Returns only the first value of a multi-valued attribute, and "" when the attribute is
        /// absent or has no values.
        /// </summary>
        private string getPropertyValue(string name, ResultPropertyCollection coll)
        {
            if (coll[name] != null && coll[name].Count > 0)
            {
                return coll[name][0].ToString();
            }
            return "";
        }

        /// <summary>
        /// Splits on dots, so "corp.example.com" becomes "DC=corp,DC=example,DC=com". An empty
        /// domain yields "DC=", because splitting "" gives one empty part.
        /// </summary>
        protected static string getDomainBaseDN(string domain)
        {
            string basedn = "";
            string[] parts = domain.Split('.');
            foreach (var part in parts)
            {
                basedn = basedn + "DC=" + part + ",";
            }
            basedn = basedn.Trim(',');

            return basedn;
        }

        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with a backslash and two hex digits,
        /// so "a(b)" becomes "a\28b\29". All other characters pass through unchanged.
        /// </summary>
        private static string escapeLDAPValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }

        #endregion
    }
}
