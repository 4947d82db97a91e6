/*
 * Immutable pairing of one logged message's text with its MessageType.
 */
namespace myGPBuddyCleanupTool;

readonly struct Message
{
    public Message(string text, MessageType messageType)
    {
        Text = text;
        MessageType = messageType;
    }

    internal MessageType MessageType { get; }
    internal string Text { get; }
}
