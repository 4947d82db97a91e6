/*
 * Deletes an application's files under one or more root folders and logs each step to the shared
 * message list. Clean visits each root in turn and looks for the folder
 * DirectoryNames.Company\<app name> beneath it. It walks that tree depth first: it deletes
 * matching files, handles each subfolder the same way, and removes a folder only once it holds
 * nothing. A failure to delete a file or folder is logged as an Error and the walk goes on. The
 * closing Completion message reports how many errors this cleaner logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace myGPBuddyCleanupTool;

class AppFileCleaner : Logger
{
    private readonly IList<string> _rootPaths;
    private readonly string _targetAppName;
    private readonly string _filter;
    private readonly IList<Message> _messages;

    public AppFileCleaner(IList<string> rootPaths, string targetAppName, string filter, IList<Message> messages) :
        base(messages)
    {
        _rootPaths = rootPaths;
        _targetAppName = targetAppName;
        _filter = filter;
        _messages = messages;
    }

    /// <summary>
    /// The Completion message is logged after all roots are done. Program prints the last
    /// Completion entry in Messages, so this must stay the final Completion the cleaner adds.
    /// </summary>
    public void Clean()
    {
        foreach (string rootPath in _rootPaths)
        {
            Clean(rootPath);
        }

        LogMessage($"{_targetAppName} Cleaned, {ErrorCount} error(s)", MessageType.Completion);
    }


    private void Clean(string rootFolder)
    {
        LogMessage("Cleaning " + rootFolder, MessageType.Info);

        // For example, a root R and app name X give R\<DirectoryNames.Company>\X, and that folder
        // is where the walk starts.
        string targetFolder = Path.Combine(rootFolder, DirectoryNames.Company, _targetAppName);

        if (!Directory.Exists(targetFolder))
        {
            LogMessage("Nothing to clean in " + targetFolder, MessageType.Info);
            return;
        }

        LogMessage("Found " + targetFolder, MessageType.Info);
        RemoveDirectoryTree(targetFolder);
    }

    /// <summary>
    /// With the filter *.log, a folder holding a.log and b.txt loses a.log but keeps b.txt, so the
    /// emptiness check below leaves that folder in place.
    /// </summary>
    private void RemoveDirectoryTree(string targetDir)
    {
        LogMessage("Removing files from " + targetDir, MessageType.Info);

        // Process the list of files found in the directory.
        string[] fileEntries = Directory.GetFiles(targetDir, _filter);
        foreach (string fileName in fileEntries)
            RemoveFile(fileName);

        // Recurse into subdirectories of this directory.
        string[] subdirectoryEntries = Directory.GetDirectories(targetDir);
        foreach (string subdirectory in subdirectoryEntries)
        {
            RemoveDirectoryTree(subdirectory);
        }

        // This check uses no filter and runs after the recursion. Subfolders removed above no
        // longer count, but any file the filter skipped keeps its folder.
        if (!Directory.GetFiles(targetDir).Any() &&
            !Directory.GetDirectories(targetDir).Any())
            DeleteDirectory(targetDir);
    }

    private void DeleteDirectory(string path)
    {
        try
        {
            LogMessage("Deleting directory " + path, MessageType.Info);
            Directory.Delete(path);
            LogMessage("Deleted directory " + path, MessageType.Info);
        }
        catch (Exception e)
        {
            LogMessage("Could not delete directory " + path + " (" + e.Message + ")", MessageType.Error);
        }
    }

    private void RemoveFile(string path)
    {
        try
        {
            LogMessage("Deleting " + path, MessageType.Info);
            File.Delete(path);
            LogMessage("Deleted " + path, MessageType.Info);
        }
        catch (Exception e)
        {
            LogMessage("Could not delete " + path + " (" + e.Message + ")", MessageType.Error);
        }
    }
}
