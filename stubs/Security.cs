// Stand-in for the platform's sign-in and session services (BrariVan.Core.Security,
// BrariVan.Core.SessionManagement): a plain sign-in that checks no password, and users' full names
// from settings section "Users".
using System;

using BrariVan.Core.BOM.Security;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;

namespace BrariVan.Core.Security
{
    public static class SecurityFactory
    {
        public static Security GetInstance()
        {
            return new Security();
        }
    }

    /// <summary>
    /// Signs users and components in: gives credentials for the name, whatever the password.
    /// </summary>
    public class Security : IDisposable
    {
        public SecurityCredentials Authenticate(ComponentName componentName)
        {
            return new SecurityCredentials(componentName.Name);
        }

        public SecurityCredentials Authenticate(string loginName, string password)
        {
            return new SecurityCredentials(loginName);
        }

        public void Dispose()
        {
        }
    }
}

namespace BrariVan.Core.SessionManagement
{
    public static class SessionManagementFactory
    {
        public static SessionManagement GetInstance()
        {
            return new SessionManagement();
        }
    }

    public class SessionManagement
    {
        /// <summary>
        /// Gets the session of the signed-in user: the full name of the login in section "Users", else the login name.
        /// </summary>
        public ClientSessionInfo GetClientSessionInfo(SecurityCredentials credentials)
        {
            return new ClientSessionInfo
            {
                ClientFullName = ConfigurationSection.GetSection("Users").GetAttributeValue(credentials.LoginName, "FullName")
                    ?? credentials.LoginName
            };
        }
    }

    public class ClientSessionInfo
    {
        public string ClientFullName { get; set; }
    }
}
