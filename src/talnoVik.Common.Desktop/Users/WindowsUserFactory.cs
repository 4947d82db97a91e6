/*
 * Reads the Windows identity of the running process and checks whether it holds the built-in
 * Administrator role. It traces the name and the result, and returns only the admin flag as a
 * WindowsUserInfo value.
 */
using System.Security.Principal;
using talnoVik.Common.Logging;

namespace talnoVik.Common.Desktop.Users
{
    /// <summary>
    /// Factory to retrieve information about the current user.
    /// </summary>
    public class WindowsUserFactory : IWindowsUserFactory
    {
        private readonly IBuddyLogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsUserFactory"/> class.
        /// </summary>
        public WindowsUserFactory(IBuddyLoggerFactory loggerFactory)
        {
            _logger = loggerFactory.GetLoggerFor<WindowsUserFactory>();
        }
        
        /// <inheritdoc cref="IWindowsUserFactory.GetCurrentUserInfo"/>
        public WindowsUserInfo GetCurrentUserInfo()
        
        {
            // The identity is disposed when this block ends, so it and the principal built on it
            // are used only inside it.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                var principal = new WindowsPrincipal(identity);
                // Under UAC a filtered token can report false here even for an account in the
                // Administrators group.
                bool isAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);

                
                _logger.Trace($"Current User is '{identity.Name}", nameof(GetCurrentUserInfo));
                _logger.Trace($"Current user is admin = {isAdministrator}", nameof(GetCurrentUserInfo));

                return new WindowsUserInfo(isAdministrator);
            }
        }
    }
}
