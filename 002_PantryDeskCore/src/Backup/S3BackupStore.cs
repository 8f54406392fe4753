using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace PantryDeskCore.Backup;

/// <summary>
/// The metadata that travels with a backup object in S3, stored as S3
/// object metadata. Carried separately from the object body so the
/// worker can decide whether to download at all without reading any
/// object contents.
/// </summary>
public sealed record BackupObjectMetadata(
    string MachineId,
    string TimestampUtcIso);

/// <summary>
/// A backup object downloaded from S3, with the metadata read alongside
/// it from the same object. The worker needs both: the body to actually
/// restore from, and the metadata to know which machine produced it and
/// when.
/// </summary>
public sealed record DownloadedBackup(
    byte[] Bytes,
    string MachineId,
    string TimestampUtcIso);
