/*
 * Console tool that runs cleanup options chosen from a menu, from the first command-line argument,
 * or from the lines of a command file. Main takes the option from args[0] and the command file
 * path from args[1]; with no valid option it loops on the menu until Q. ExecuteOption clears the
 * shared Messages list, runs the chosen work and prints a summary of errors, warnings and
 * Completion messages. File and registry work goes through AppFileCleaner and RegistryCleaner,
 * which both write into Messages. IsAdminUser decides whether machine-wide or per-user locations
 * are targeted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Security.Principal;

namespace myGPBuddyCleanupTool;

/*
 *
 * Tool to remove myGPBuddy and myGPBuddyWidgetManager user files and settings
 * This tool will remove all files and settings related to myGPBuddy and the BuddyWidgetManager, but
 * note that any files placed in these folders will also be removed.
 *
 */

internal class Program
{
    /// <summary>
    /// Invalid is also the result for unrecognised input and for menu choices that are not
    /// confirmed; ExecuteOption answers it with a prompt.
    /// </summary>
    private enum Option
    {
        Invalid,
        CleanBuddy,
        CleanBwm,
        CleanBwmCacheOnly,
        CleanLogFiles,
        CleanBoth,
        UpdateBuddyConfig,
        ExecuteCommandFile,
        Quit
    }

    /// <summary>
    /// Set first thing in Main; the command-file code logs through it into Messages.
    /// </summary>
    private static AppLogger _appLogger = null!;
    /// <summary>
    /// Every logger shares this list. Most options clear it at their start, so each summary covers
    /// one run.
    /// </summary>
    private static readonly List<Message> Messages = new();
    /// <summary>
    /// Evaluated once when the class is initialised. Administrators get LocalMachine and Program
    /// Files targets; other users get the per-user equivalents.
    /// </summary>
    private static readonly bool IsAdminUser = GetIsAdminUser();

    private const string KillCommand = "KILL";
    private const string OptionCommand = "OPTION";
    private const string UninstallCommand = "UNINSTALL";
    private const string InstallCommand = "INSTALL";
    private const char CommentChar = '#';

    private static string _commandFilePath = string.Empty;
    /// <summary>
    /// True while an OPTION line from a command file runs, so that option prints no summary of its
    /// own.
    /// </summary>
    private static bool _isExecutingOptionCommand;


    private static void Main(string[] args)
    {
        _appLogger = new AppLogger(Messages);

        // For example, the arguments x cmds.txt run the command file cmds.txt, and 2 runs option 2
        // straight away with no confirmation prompt.
        _commandFilePath = args.Length > 1 ? args[1] : string.Empty;

        Option action = args.Length == 0
            ? Option.Invalid
            : GetActionFromSelection(args[0]);

        // Missing or unrecognised arguments fall back to the interactive menu.
        if (action == Option.Invalid)
        {
            GoToMenu();
            return;
        }

        ExecuteOption(action);
    }

    private static void GoToMenu()
    {
        Option option;

        do
        {
            option = GetOption();
            if (option != Option.Quit)
            {
                ExecuteOption(option);
            }
        } while (option != Option.Quit);
    }

    private static void ExecuteOption(Option option)
    {
        Console.WriteLine();

        switch (option)
        {
            // Only Quit reaches here, since every other member has its own case.
            default: // Quit
                return;

            case Option.Invalid:
                Console.WriteLine("Please choose a valid option.");
                return;
            case Option.CleanBuddy:
                Messages.Clear();
                CleanBuddy();
                PrintMessagesOfInterest();
                return;
            case Option.CleanBwm:
                Messages.Clear();
                CleanBwm();
                PrintMessagesOfInterest();
                return;

            case Option.CleanBwmCacheOnly:
                Messages.Clear();
                CleanBwmCacheOnly();
                PrintMessagesOfInterest();
                return;
            case Option.CleanLogFiles:
                Messages.Clear();
                CleanLogFiles();
                PrintMessagesOfInterest();
                return;
            case Option.CleanBoth:
                Messages.Clear();
                CleanAll();
                PrintMessagesOfInterest();
                return;
            // The only option that leaves Messages as it is and prints no summary.
            case Option.UpdateBuddyConfig:
                UpdateBuddyConfig();
                return;
            case Option.ExecuteCommandFile:
                Messages.Clear();
                ExecuteCommandFile();
                PrintMessagesOfInterest();
                return;
        }
    }

    /// <summary>
    /// Clean up script is of the form:
    /// KILL "myGPBuddyV2"
    /// OPTION 5
    /// UNINSTALL ".\MSI\myGPBuddyCeBeta.msi"
    /// INSTALL ".\MSI\myGPBuddyCeVetPrime.msi"
    /// </summary>
    private static void ExecuteCommandFile()
    {
        // Starts false and the loop breaks as soon as it turns true, so a KILL or unknown line
        // never sees a leftover true.
        bool error = false;

        string[] commands = GetCommandFileContents();

        foreach (string command in commands)
        {
            // Blank lines and lines whose first character is # are skipped; a comment must start
            // in the first column.
            if (string.IsNullOrWhiteSpace(command) || command[0] == CommentChar)
            {
                _appLogger.LogMessage($"Nothing to execute ({command}).", MessageType.Info);
                continue;
            }

            _appLogger.LogMessage($"Executing: '{command}'.", MessageType.Info);

            // The first space-separated word is the command and is matched case-sensitively; an
            // unknown word does nothing and execution continues.
            string cmd = command.Split(' ')[0];
            switch (cmd)
            {
                case KillCommand:
                    KillProcess(GetCommandArg(KillCommand, command));
                    break;

                case OptionCommand:
                    error = !ExecuteOptionCommand(GetCommandArg(OptionCommand, command));
                    break;

                case UninstallCommand:
                    error = UnInstallApp(GetCommandArg(UninstallCommand, command)) != 0;
                    break;

                case InstallCommand:
                    error = InstallApp(GetCommandArg(InstallCommand, command)) != 0;
                    break;
            }

            // OPTION fails only when its argument is empty. UNINSTALL and INSTALL fail on a
            // non-zero msiexec exit code.
            if (error)
            {
                _appLogger.LogMessage($"Error executing {cmd}, further execution stopped.", MessageType.Error);
                break;
            }
        }
    }

    private static bool ExecuteOptionCommand(string optionString)
    {
        if (string.IsNullOrEmpty(optionString))
        {
            _appLogger.LogMessage("Could not execute option because not option was set.", MessageType.Error);
            return false;
        }

        // the option runs as a step of the command file: its messages join the file's, in one summary
        List<Message> commandFileMessages = Messages.ToList();
        _isExecutingOptionCommand = true;
        // Only the first character of the argument is used, so OPTION 25 runs option 2.
        ExecuteOption(GetActionFromSelection(optionString[0]));
        _isExecutingOptionCommand = false;
        // The cleaning options clear Messages, so the saved command-file messages are put back in
        // front. For example, 3 saved plus 5 from the option gives 8 in their original order.
        Messages.InsertRange(0, commandFileMessages);
        return true;
    }

    /// <summary>
    /// Runs msiexec with no UI and blocks until it exits, returning its exit code. A verbose log is
    /// appended to a timestamped file in the temp folder, so separate runs write separate logs.
    /// </summary>
    private static int UnInstallApp(string msiPath)
    {
        Process p = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments =
                    $"/uninstall \"{msiPath}\" /quiet /l*vx+ \"{Path.GetTempPath()}\\mygp-uninstall-log{DateTime.Now:yyyyMMddHHmmss-ffff}.log\"",
                UseShellExecute = true
            }
        };

        p.Start();
        p.WaitForExit();

        return p.ExitCode;
    }

    /// <summary>
    /// Works like UnInstallApp but installs with /i; only the log file's prefix differs.
    /// </summary>
    private static int InstallApp(string msiPath)
    {
        Process p = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments =
                    $"/i \"{msiPath}\" /quiet /l*vx+ \"{Path.GetTempPath()}\\mygp-install-log-{DateTime.Now:yyyyMMddHHmmss-ffff}.log\"",
                UseShellExecute = true
            }
        };

        p.Start();
        p.WaitForExit();

        return p.ExitCode;
    }

    private static string GetCommandArg(string cmd, string commandLine)
    {
        // A bare command such as KILL has no argument and yields an empty string.
        if (commandLine.Length <= cmd.Length)
        {
            return string.Empty;
        }

        // Skips the command word and the character after it, removes every quote and trims, so
        // KILL "notepad" gives notepad.
        return commandLine.Substring(cmd.Length + 1).Replace("\"", string.Empty)
            .Trim();
    }

    /// <summary>
    /// Matches by process name, ignoring case. ProcessName carries no .exe suffix, so the file
    /// should say notepad, not notepad.exe.
    /// </summary>
    private static void KillProcess(string processName)
    {
        // find running instances of the named process
        Process[] buddyProcesses = Process.GetProcesses()
            .Where(p => p.ProcessName.ToLower() == processName.ToLower())
            .ToArray();

        _appLogger.LogMessage($"Processes to kill = {buddyProcesses.Length}.", MessageType.Info);

        foreach (Process buddyProcess in buddyProcesses)
        {
            _appLogger.LogMessage($"Killing '{buddyProcess.MainWindowTitle}'", MessageType.Info);
            buddyProcess.Kill();
            // Each process is waited for, so later lines such as an UNINSTALL run only after it
            // has ended.
            buddyProcess.WaitForExit();
        }
    }

    private static string[] GetCommandFileContents()
    {
        try
        {
            // A blank or missing path is not an error. A Completion message says there is nothing
            // to run, and the empty array makes the loop do nothing.
            if (!string.IsNullOrWhiteSpace(_commandFilePath) && File.Exists(_commandFilePath))
            {
                return File.ReadAllLines(_commandFilePath);
            }
        }
        catch (Exception ex)
        {
            // Read failures are recorded in Messages and then rethrown to the caller.
            Messages.Add(new Message(ex.Message, MessageType.Error));
            throw;
        }

        Messages.Add(new Message("No commands to execute", MessageType.Completion));
        return Array.Empty<string>();
    }

    private static void UpdateBuddyConfig()
    {
        new ConfigUpdater().Update();
    }

    private static void CleanBuddy()
    {
        CleanFiles(GetBuddyFileList(), DirectoryNames.Buddy);
        // This app has no single values to remove, only its key tree under the current user,
        // whatever the user's rights.
        CleanReg(new List<RegValueSpec>(), GetBuddyRegTrees());
    }

    private static List<RegSubTreeSpec> GetBuddyRegTrees()
    {
        return new List<RegSubTreeSpec>
        {
            new()
            {
                Hive = Registry.CurrentUser,
                TreePath = RegConstants.CompanyKey,
                KeyName = RegConstants.BuddyKey
            }
        };
    }

    private static List<string> GetBuddyFileList()
    {
        return new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ?? string.Empty
        };
    }

    private static void CleanBwm()
    {
        CleanFiles(GetBwmFileList(), DirectoryNames.WidgetManager);
        CleanReg(GetBwmRegValues(), GetBwmRegTrees());
    }

    private static List<RegSubTreeSpec> GetBwmRegTrees()
    {
        // Administrators remove the machine-wide key in the 32-bit registry view; other users
        // remove their own key.
        return IsAdminUser
            ? new List<RegSubTreeSpec>
            {
                new()
                {
                    Hive = Registry.LocalMachine,
                    TreePath = RegConstants.AllUsersCompanyKey,
                    KeyName = RegConstants.BwmKey
                }
            }
            : new List<RegSubTreeSpec>
            {
                new()
                {
                    Hive = Registry.CurrentUser,
                    TreePath = RegConstants.CompanyKey,
                    KeyName = RegConstants.BwmKey
                }
            };
    }

    private static List<RegValueSpec> GetBwmRegValues()
    {
        // The startup Run entry depends on scope: a machine-wide value named BwmAllUsersRunValue,
        // or a per-user value named after the key.
        return IsAdminUser
            ? new List<RegValueSpec>
            {
                new()
                {
                    Hive = Registry.LocalMachine,
                    KeyPath = RegConstants.AllUsersRunKey,
                    ValueName = RegConstants.BwmAllUsersRunValue
                }
            }
            : new List<RegValueSpec>
            {
                new()
                {
                    Hive = Registry.CurrentUser,
                    KeyPath = RegConstants.LocalUserRunKey,
                    ValueName = RegConstants.BwmKey
                }
            };
    }

    private static IList<string> GetBwmFileList()
    {
        // AppFileCleaner appends DirectoryNames.Company and the app name to each root. Non-admins
        // clean the per-user Programs folder in place of Program Files (x86).
        return IsAdminUser
            ? new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) ?? string.Empty,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ?? string.Empty
            }
            : new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Programs",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ?? string.Empty
            };
    }

    private static void CleanAll()
    {
        // Each of the two steps logs a file and a registry Completion message, so the summary
        // lists four, in this order.
        CleanBwm();
        CleanBuddy();
    }

    private static void CleanBwmCacheOnly()
    {
        // Removes files only, with no registry changes, from the common application data folder
        // that all users share.
        CleanFiles(
            new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            },
            DirectoryNames.WidgetManager);
    }

    /// <summary>
    /// Deletes *.log files from both apps' folders. Folders left empty are removed too; folders
    /// holding other files stay.
    /// </summary>
    private static void CleanLogFiles()
    {
        CleanFiles(
            new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ?? string.Empty
            },
            DirectoryNames.Buddy, "*.log");

        CleanFiles(
            new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ?? string.Empty
            },
            DirectoryNames.WidgetManager, "*.log");
    }

    private static void CleanFiles(IList<string> roots, string appName, string filter = "*.*")
    {
        AppFileCleaner cleaner = new(roots, appName, filter, Messages);

        cleaner.Clean();
        // Prints the Completion message the cleaner has just logged, which is the last one in
        // Messages.
        Console.WriteLine(Messages.Last(m => m.MessageType == MessageType.Completion).Text);
    }

    private static void CleanReg(IList<RegValueSpec> unwantedValues, IList<RegSubTreeSpec> unwantedSubTrees)
    {
        RegistryCleaner cleaner = new(unwantedValues, unwantedSubTrees, Messages);

        cleaner.Clean();
        Console.WriteLine(Messages.Last(m => m.MessageType == MessageType.Completion).Text);
    }

    private static void PrintMessagesOfInterest()
    {
        // An OPTION line from a command file prints nothing here; the combined summary comes from
        // ExecuteOption's call after the whole file has run.
        if (_isExecutingOptionCommand)
        {
            return;
        }

        Console.WriteLine();
        Console.WriteLine("====================================");
        Console.WriteLine("              Summary");
        Console.WriteLine("====================================");

        // Errors and warnings come first and then every Completion message, so the summary ends
        // with the outcome lines.
        foreach (Message message in Messages.Where(m =>
                     m.MessageType == MessageType.Error || m.MessageType == MessageType.Warning))
        {
            Console.WriteLine($"{message.MessageType} - {message.Text}");
        }

        foreach (Message message in Messages.Where(m =>
                     m.MessageType == MessageType.Completion))
        {
            Console.WriteLine($"{message.MessageType} - {message.Text}");
        }

        Console.WriteLine("====================================");
        Console.WriteLine("====================================");
    }

    private static Option GetOption()
    {
        Console.WriteLine();
        Console.WriteLine("** my GP Buddy Cleanup Tool **");

        Console.WriteLine($"\n  -- Is Admin = {IsAdminUser} --\n");

        Console.WriteLine("1. Remove Buddy Files & Settings");
        Console.WriteLine("2. Remove Widget Manager Files & Settings");
        Console.WriteLine("3. Remove Widget Manager Cache");
        Console.WriteLine("4. Remove log files");
        Console.WriteLine("5. Remove Everything");
        Console.WriteLine("6. Update Buddy Config");
        Console.WriteLine("--------------");
        Console.Write("Select option or type Q to Quit : ");
        // ReadKey takes one key without Enter, which is why every option is a single character.
        char option = Console.ReadKey().KeyChar;

        // X, for the command file, is accepted here even though the menu does not list it.
        Option action = GetActionFromSelection(option);

        // An unrecognised key skips confirmation and returns Invalid, which ExecuteOption answers
        // with a prompt.
        if (action == Option.Invalid)
        {
            return Option.Invalid;
        }

        Console.WriteLine();
        Console.Write($"Option '{option}' Selected Are you sure ? ");
        char selectionConfirmation = Console.ReadKey().KeyChar;

        // Any key other than Y or y cancels the choice.
        switch (selectionConfirmation)
        {
            case 'Y':
            case 'y':
                return action;
        }

        return Option.Invalid;
    }

    private static Option GetActionFromSelection(string optionStr)
    {
        // An empty string maps to a space, which gives Invalid.
        return GetActionFromSelection(string.IsNullOrEmpty(optionStr) ? ' ' : optionStr[0]);
    }

    private static Option GetActionFromSelection(char option)
    {
        switch (option)
        {
            case '1':
                return Option.CleanBuddy;
            case '2':
                return Option.CleanBwm;
            case '3':
                return Option.CleanBwmCacheOnly;
            case '4':
                return Option.CleanLogFiles;
            case '5':
                return Option.CleanBoth;
            case '6':
                return Option.UpdateBuddyConfig;
            case 'X' or 'x':
                return Option.ExecuteCommandFile;
            case 'Q' or 'q':
                return Option.Quit;
            default:
                return Option.Invalid;
        }
    }

    private static bool GetIsAdminUser()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new(identity);
        // Checks the current Windows identity for the built-in Administrators role.
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
