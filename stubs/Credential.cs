// Stand-in for the platform's credentials (BrariVan.Core.Credential).
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.Credential
{
    /// <summary>
    /// The credentials of a signed-in user or component.
    /// </summary>
    public class SecurityCredentials
    {
        public SecurityCredentials(string loginName)
        {
            LoginName = loginName;
        }

        public string LoginName { get; private set; }
    }

    public enum CredentialsErrorCode
    {
        NoCredentialsInContext
    }

    /// <summary>
    /// Raised when a call needs the caller's credentials and the context holds none.
    /// </summary>
    public class CredentialsNotInContextException : BaseException
    {
        public CredentialsNotInContextException(CredentialsErrorCode errorCode)
            : base(errorCode.ToString(), null)
        {
        }
    }
}
