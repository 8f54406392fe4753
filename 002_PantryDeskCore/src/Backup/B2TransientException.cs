/*
 * Exception type for B2 failures, optionally wrapping the underlying cause.
 */
namespace PantryDeskCore.Backup;

public sealed class B2TransientException : Exception
{
    public B2TransientException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
