/*
 * Gives Program, which does not derive from Logger, an internal way to log into the shared list:
 * the new method hides the protected one and forwards to it.
 */
using System.Collections.Generic;

namespace myGPBuddyCleanupTool;

internal sealed class AppLogger : Logger
{
    internal AppLogger(IList<Message> messages) : base(messages)
    {
    }

    internal new void LogMessage(string message, MessageType messageType)
    {
        base.LogMessage(message, messageType);
    }
}
