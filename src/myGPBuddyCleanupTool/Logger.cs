/*
 * Base for classes that log. Each message goes to the console and into a list shared with other
 * loggers, while ErrorCount counts only the errors this instance logged.
 */
using System;
using System.Collections.Generic;

namespace myGPBuddyCleanupTool;

abstract class Logger
{
    protected IList<Message> Messages { get; }
    protected int ErrorCount { get; private set; }

    protected Logger(IList<Message> messages)
    {
        Messages = messages;
    }

    protected void LogMessage(string message, MessageType messageType)
    {
        Console.WriteLine(message);
        Messages.Add(new Message(message, messageType));

        if (messageType == MessageType.Error)
        {
            ErrorCount++;
        }
    }
}
