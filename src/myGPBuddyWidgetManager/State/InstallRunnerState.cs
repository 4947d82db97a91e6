namespace myGPBuddyWidgetManager.State
{
    /// <summary>
    /// Idle is member 0, so an uninitialised value reads as Idle.
    /// </summary>
    public enum InstallRunnerState
    {
        /// <summary>
        /// Default install runner state, ready to receive requests to install/update.
        /// </summary>
        Idle,

        /// <summary>
        /// Install runner state when actively running a process.
        /// </summary>
        Running,

        /// <summary>
        /// Install runner state when we have just finished a process and is about to force the app to restart.
        /// </summary>
        Reloading,

        /// <summary>
        /// Install runner state when our last install fails.
        /// </summary>
        LastInstallFailed
    }
}
