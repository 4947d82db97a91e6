namespace talnoVik.Common.Desktop.Users
{
    /// <summary>
    /// Interface to define what a user factory can do.
    /// </summary>
    public interface IWindowsUserFactory
    {
        /// <summary>
        /// Gets information on the currently logged in windows user.
        /// </summary>
        /// <returns>Information about the user.</returns>
        WindowsUserInfo GetCurrentUserInfo();
    }
}
