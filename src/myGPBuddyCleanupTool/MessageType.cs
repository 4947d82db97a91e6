/*
 * Error and Warning appear in Program's summary, Completion after them, and Info only on the
 * console.
 */
namespace myGPBuddyCleanupTool;

public enum MessageType
{
    Info,
    Error,
    Warning,
    Completion
}
