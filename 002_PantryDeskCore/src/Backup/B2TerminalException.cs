namespace PantryDeskCore.Backup;

/// <summary>
/// Marks a B2 failure that a retry will not fix. <see cref="UserMessage"/> is the text shown to
/// the user; the optional inner exception keeps the underlying cause.
/// </summary>
public sealed class B2TerminalException : Exception
{
    public B2TerminalException(string userMessage, Exception? inner = null)
        : base(userMessage, inner)
    {
        UserMessage = userMessage;
    }

    /// <summary>User-facing description of the failure.</summary>
    public string? UserMessage { get; }
}
