namespace myGPBuddyCleanupTool;

/// <summary>
/// Constants relating to paths, filenames and directories.
/// </summary>
internal static class DirectoryNames
{
    #region Internal Constants and Readonly Variables

    /// <summary>
    /// Lowercase here, while RegConstants spells the registry key "talnoVik".
    /// </summary>
    internal static string Company = "talnovik";
    internal static string Buddy = "myGPBuddy";
    internal static string WidgetManager = "myGPBuddyWidgetManager";
    /// <summary>
    /// This path already ends with a backslash, so a name can be appended directly.
    /// </summary>
    internal static string ProgramFiles86 = @"C:\Program Files (x86)\";

    #endregion
}
