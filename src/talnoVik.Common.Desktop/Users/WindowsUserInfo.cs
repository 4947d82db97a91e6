namespace talnoVik.Common.Desktop.Users
{
    /// <summary>
    /// Value object to hold information about the current user.
    /// </summary>
    public readonly struct WindowsUserInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsUserInfo"/> struct.
        /// </summary>
        /// <param name="isAdminUser">if set to <c>true</c> [is admin user].</param>
        public WindowsUserInfo(bool isAdminUser)
        {
            // The value is fixed at construction. A default-constructed instance reports false, so
            // it reads as a non-admin user.
            IsAdminUser = isAdminUser;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is admin user.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is admin user; otherwise, <c>false</c>.
        /// </value>
        public bool IsAdminUser { get; }
    }
}
