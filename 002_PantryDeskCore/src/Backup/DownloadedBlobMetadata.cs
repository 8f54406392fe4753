namespace PantryDeskCore.Backup;

/// <summary>
/// The <c>MachineId</c> + <c>TimestampUtcIso</c> captured alongside a
/// download response.
/// Immutable record.
/// </summary>
public sealed record DownloadedBlobMetadata(string MachineId, string TimestampUtcIso);
