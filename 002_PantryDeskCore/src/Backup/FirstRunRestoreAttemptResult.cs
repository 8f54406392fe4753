namespace PantryDeskCore.Backup
{
    /// <summary>Outcome of a single decrypt attempt on the first-run restore screen.</summary>
    public readonly struct FirstRunRestoreAttemptResult
    {
        /// <summary>High-level outcome classification.</summary>
        public FirstRunRestoreAttemptOutcome Outcome { get; init; }

        /// <summary>Human-readable error detail, set only when the outcome is <c>Failed</c>.</summary>
        public string? ErrorMessage { get; init; }

        /// <summary>Creates a success result indicating the restore completed and the app can load normally.</summary>
        public static FirstRunRestoreAttemptResult Success() => new() { Outcome = FirstRunRestoreAttemptOutcome.Success };

        /// <summary>Creates a result indicating the provided password did not decrypt the backup; the user may retry.</summary>
        public static FirstRunRestoreAttemptResult WrongPassphrase() => new() { Outcome = FirstRunRestoreAttemptOutcome.WrongPassphrase };

        /// <summary>Creates a result indicating a non-recoverable failure (unreadable file, corrupt database, etc.) with a user-facing message.</summary>
        public static FirstRunRestoreAttemptResult Failed(string message) => new()
        {
            Outcome = FirstRunRestoreAttemptOutcome.Failed,
            ErrorMessage = message
        };
    }
}
