namespace GarraLor.Backup.Core;

/// <summary>
/// A backup operation failure with a <b>message ready for the user</b> (in their chosen language).
/// </summary>
public class BackupException : Exception
{
    public BackupException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying error as InnerException while the message stays user-facing.
    /// </summary>
    public BackupException(string message, Exception inner) : base(message, inner)
    {
    }
}
