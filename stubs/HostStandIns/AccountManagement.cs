// Stand-in for Active Directory (System.DirectoryServices.AccountManagement), which Mono lacks. This
// machine is in no domain, so a domain context cannot be made: PrincipalServerDownException, as on a
// workgroup machine.
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            throw new PrincipalServerDownException("The server could not be contacted: this machine is in no domain.");
        }

        public void Dispose()
        {
        }
    }

    public class Principal
    {
        public SecurityIdentifier Sid { get; protected set; }
        public string UserPrincipalName { get; set; }
        public string SamAccountName { get; set; }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context)
        {
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        public PrincipalSearcher(Principal queryFilter)
        {
        }

        /// <summary>
        /// No directory server answers here
        /// </summary>
        public Principal FindOne()
        {
            throw new PrincipalServerDownException("The server could not be contacted: this machine is in no domain.");
        }

        public void Dispose()
        {
        }
    }
}
