/*
 * Registry paths and names used by Program. The AllUsers paths go through WOW6432Node, the 32-bit
 * view on 64-bit Windows, and are paired with LocalMachine; the others are paired with
 * CurrentUser.
 */
namespace myGPBuddyCleanupTool;

internal static class RegConstants
{
    public const string LocalUserRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string AllUsersRunKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";

    public const string CompanyKey = @"Software\talnoVik";
    public const string BwmKey = "myGPBuddyWidgetManager";
    public const string BwmAllUsersRunValue = "BuddyWidgetManager";

    public const string AllUsersCompanyKey = @"SOFTWARE\WOW6432Node\talnoVik";
    public const string BuddyKey = "myGPBuddy";
}
