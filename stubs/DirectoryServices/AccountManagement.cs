// Stand-in for the Windows directory layer (System.DirectoryServices.AccountManagement), which Mono
// lacks: only the members that ActiveDirectory.checkUser calls. Credentials are valid when an LDAP
// bind as that user, with that password, succeeds on the context's server.
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1
    }

    public class PrincipalContext : IDisposable
    {
        private readonly string _host;
        private readonly int _port = 389;
        private readonly string _domain;

        // name: the domain, reached by its name as a domain member reaches its controller.
        public PrincipalContext(ContextType contextType, string name)
        {
            _host = _domain = name;
        }

        // name: server[:port]; the container's DC= parts name the domain.
        public PrincipalContext(ContextType contextType, string name, string container)
        {
            string[] server = name.Split(':');
            _host = server[0];
            if (server.Length > 1)
                _port = int.Parse(server[1]);
            _domain = DirectoryEntry.DomainOf(container);
        }

        // The stand-in binds simply whatever the options ask.
        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            return ValidateCredentials(userName, password);
        }

        public bool ValidateCredentials(string userName, string password)
        {
            // An empty password is an anonymous bind in LDAP, which proves nothing.
            if (string.IsNullOrEmpty(password))
                return false;
            try
            {
                return DirectoryEntry.Bound(_host, _port, DirectoryEntry.BindName(userName, _domain), password, connection => true);
            }
            catch (LdapException e) when (e.ResultCode == LdapException.INVALID_CREDENTIALS)
            {
                return false;
            }
        }

        // The context holds no connection of its own.
        public void Dispose()
        {
        }
    }
}
