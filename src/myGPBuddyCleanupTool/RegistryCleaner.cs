/*
 * Deletes registry values and then whole key trees from the lists it is given, logging each step
 * to the shared message list. Clean handles every value spec, then every subtree spec, and
 * finishes with a Completion message. A missing key or value is logged as Info or Warning rather
 * than Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace myGPBuddyCleanupTool;

class RegistryCleaner : Logger
{
    private readonly IList<RegValueSpec> _unwantedValues;
    private readonly IList<RegSubTreeSpec> _unwantedSubTrees;

    internal RegistryCleaner(IList<RegValueSpec> unwantedValues, IList<RegSubTreeSpec> unwantedSubTrees,
        IList<Message> messages) : base(messages)
    {
        _unwantedValues = unwantedValues;
        _unwantedSubTrees = unwantedSubTrees;
    }

    internal void Clean()
    {
        foreach (var spec in _unwantedValues)
        {
            RemoveKeyValue(spec);
        }

        foreach (var spec in _unwantedSubTrees)
        {
            RemoveSubTree(spec);
        }

        // The count covers every Error in the shared list since it was last cleared. That includes
        // errors from an AppFileCleaner that ran earlier in the same option, not only this
        // cleaner's.
        LogMessage($"Removed registry entries ({Messages.Count(m => m.MessageType == MessageType.Error)})",
            MessageType.Completion);
    }

    private void RemoveKeyValue(RegValueSpec spec)
    {
        LogMessage($"Removing {spec.Hive} - {spec.KeyPath}\\{spec.ValueName}", MessageType.Info);

        try
        {
            using RegistryKey? rk = spec.Hive.OpenSubKey(spec.KeyPath, true);

            if (rk is null)
            {
                LogMessage($"{spec.Hive} - {spec.KeyPath} nothing to delete.", MessageType.Info);
                return;
            }

            // DeleteValue throws if the value is absent; the catch below logs that case as a
            // Warning.
            rk.DeleteValue(spec.ValueName);
            LogMessage($"Removed {spec.Hive} - {spec.KeyPath}\\{spec.ValueName}", MessageType.Info);
        }

        catch (Exception ex)
        {
            LogMessage($"Could not remove {spec.Hive} - {spec.KeyPath}\\{spec.ValueName} ({ex.Message})",
                MessageType.Warning);
        }
    }

    private void RemoveSubTree(RegSubTreeSpec spec)
    {
        LogMessage($"Removing sub-tree {spec.Hive} - {spec.TreePath}\\{spec.KeyName}", MessageType.Info);

        try
        {
            using RegistryKey? rk = spec.Hive.OpenSubKey(spec.TreePath, true);

            if (rk is null)
            {
                // A missing parent key is logged as a Warning, so it does not count as an error.
                LogMessage($"{spec.Hive} {spec.TreePath} nothing to delete.", MessageType.Warning);
                return;
            }

            rk.DeleteSubKeyTree(spec.KeyName);
        }

        catch (Exception ex)
        {
            // DeleteSubKeyTree throws when the child key is absent. That case is recognised from
            // the exception's message text and lowered to Warning; any other failure stays an
            // Error.
            MessageType messageType = ex.Message.IndexOf("subkey does not exist",
                StringComparison.OrdinalIgnoreCase) > -1
                ? MessageType.Warning
                : MessageType.Error;
            LogMessage($"Could not remove subtree {spec.Hive} - {spec.TreePath}\\{spec.KeyName} ({ex.Message})",
                messageType);
        }
    }
}
