// Stand-in for the Windows directory layer (System.DirectoryServices) under Mono, whose own throws
// NotImplementedException: only the members that ActiveDirectory.cs calls, each doing its work over
// LDAP with Mono's Novell.Directory.Ldap. Every call binds first, on a connection kept open for later calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Controls;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        Secure = 1
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }

    public class SortOption
    {
        public SortOption(string propertyName, SortDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }

        public string PropertyName { get; private set; }
        public SortDirection Direction { get; private set; }
    }

    public class DirectoryEntry
    {
        private readonly string _host;
        private readonly int _port = 389;
        private readonly string _username;
        private readonly string _password;

        // path: LDAP://host[:port]/DN, or LDAP://DN for the controller of the domain that the DN names.
        public DirectoryEntry(string path) : this(path, null, null)
        {
        }

        public DirectoryEntry(string path, string username, string password)
        {
            string rest = path.Substring("LDAP://".Length);
            int slash = rest.IndexOf('/');
            DN = slash < 0 ? rest : rest.Substring(slash + 1);
            _host = slash < 0 ? DomainOf(DN) : rest.Substring(0, slash);
            int colon = _host.IndexOf(':');
            if (colon >= 0)
            {
                _port = int.Parse(_host.Substring(colon + 1));
                _host = _host.Substring(0, colon);
            }
            _username = username;
            _password = password;
        }

        internal string DN { get; private set; }

        // Kept as given: the stand-in binds simply, with the name and password, whatever is asked.
        public AuthenticationTypes AuthenticationType { get; set; }

        // Binds; throws the directory's error when the bind fails.
        public object NativeObject
        {
            get
            {
                return Bound(connection => this);
            }
        }

        // The entry's own attributes, read from the server.
        public PropertyCollection Properties
        {
            get
            {
                return Bound(connection => new PropertyCollection(connection.Read(DN).getAttributeSet().Count));
            }
        }

        // The entry holds no connection between calls; a later call binds again.
        public void Close()
        {
        }

        internal T Bound<T>(Func<LdapConnection, T> work)
        {
            return Bound(_host, _port, BindName(_username, DomainOf(DN)), _password, work);
        }

        // Open connections, by server, waiting for their next bind. None is ever disconnected:
        // Novell's reader thread throws past its own handler (and so ends the process) when its
        // stream is closed between two reads; a close from the server's side it handles.
        private static readonly ConcurrentDictionary<string, ConcurrentBag<LdapConnection>> Idle = new ConcurrentDictionary<string, ConcurrentBag<LdapConnection>>();

        // Does work on a connection to host:port bound as bindName, or throws the directory's error.
        internal static T Bound<T>(string host, int port, string bindName, string password, Func<LdapConnection, T> work)
        {
            ConcurrentBag<LdapConnection> idle = Idle.GetOrAdd(host + ":" + port, server => new ConcurrentBag<LdapConnection>());
            LdapConnection connection;
            if (!idle.TryTake(out connection) || !connection.Connected)
            {
                connection = new LdapConnection();
                connection.Connect(host, port);
            }
            try
            {
                connection.Bind(LdapConnection.Ldap_V3, bindName, password ?? "");
                return work(connection);
            }
            finally
            {
                idle.Add(connection);
            }
        }

        // user@domain, DOMAIN\user and DNs bind as given, a bare name as name@domain, none anonymously.
        internal static string BindName(string username, string domain)
        {
            if (string.IsNullOrEmpty(username) || username.IndexOfAny(new[] { '@', '\\', '=' }) >= 0)
                return username ?? "";
            return username + "@" + domain;
        }

        // The domain that a DN's DC= parts name: DC=corp,DC=local gives corp.local.
        internal static string DomainOf(string dn)
        {
            return string.Join(".", dn.Split(',').Select(part => part.Trim())
                .Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(part => part.Substring(3)));
        }
    }

    public class PropertyCollection
    {
        internal PropertyCollection(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;
        private readonly string _filter;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            _searchRoot = searchRoot;
            _filter = filter;
            PropertiesToLoad = new StringCollection();
        }

        public int SizeLimit { get; set; }
        public TimeSpan ServerTimeLimit { get; set; }
        // Kept as given: the search asks for all its results at once.
        public int PageSize { get; set; }
        public StringCollection PropertiesToLoad { get; private set; }
        public SortOption Sort { get; set; }

        // A subtree search under the entry's DN, sorted by the server; search references are skipped.
        public SearchResultCollection FindAll()
        {
            List<SearchResult> results = new List<SearchResult>();
            LdapSearchConstraints constraints = new LdapSearchConstraints();
            constraints.MaxResults = SizeLimit;
            constraints.ServerTimeLimit = (int)ServerTimeLimit.TotalSeconds;
            if (Sort != null)
                constraints.setControls(new LdapSortControl(new LdapSortKey(Sort.PropertyName, Sort.Direction == SortDirection.Descending), true));
            string[] attributes = PropertiesToLoad.Count > 0 ? PropertiesToLoad.Cast<string>().ToArray() : null;

            return _searchRoot.Bound(connection =>
            {
                LdapSearchResults found = connection.Search(_searchRoot.DN, LdapConnection.SCOPE_SUB, _filter, attributes, false, constraints);
                while (found.hasMore())
                {
                    try
                    {
                        results.Add(new SearchResult(found.next()));
                    }
                    catch (LdapReferralException)
                    {
                    }
                    catch (LdapException e) when (e.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED)
                    {
                        break;
                    }
                }
                return new SearchResultCollection(results);
            });
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : ReadOnlyCollection<SearchResult>, IDisposable
    {
        internal SearchResultCollection(IList<SearchResult> results) : base(results)
        {
        }

        // The results are read in full; nothing is left to release.
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(LdapEntry entry)
        {
            Properties = new ResultPropertyCollection();
            foreach (LdapAttribute attribute in entry.getAttributeSet())
                Properties.Add(attribute.Name, new ResultPropertyValueCollection(attribute.StringValueArray));
        }

        public ResultPropertyCollection Properties { get; private set; }
    }

    // Properties by name, in any case; a property the entry lacks has no values.
    public class ResultPropertyCollection : Dictionary<string, ResultPropertyValueCollection>
    {
        internal ResultPropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public new ResultPropertyValueCollection this[string name]
        {
            get
            {
                ResultPropertyValueCollection values;
                return TryGetValue(name, out values) ? values : new ResultPropertyValueCollection(new object[0]);
            }
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollection<object>
    {
        internal ResultPropertyValueCollection(IList<object> values) : base(values)
        {
        }
    }
}
