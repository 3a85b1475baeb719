using BrariVan.Business.Dashboard.DashboardImpl;
using BrariVan.Core.Credential;

namespace BrariVan.Business.Dashboard
{
    /// <summary>
    /// Gives callers the Dashboard component.
    /// </summary>
    public static class DashboardFactory
    {
        /// <summary>
        /// Creates the local wrapper of the component and initializes it with the caller's credentials.
        /// </summary>
        public static Dashboard GetInstance(SecurityCredentials credentials)
        {
            Dashboard dashboard = new DashboardLocal();
            dashboard.OnInit(credentials);
            return dashboard;
        }
    }
}
