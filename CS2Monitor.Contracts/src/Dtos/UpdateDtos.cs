/*
 * Records for publishing an update release, reporting an uploaded file's hash and size, and
 * generic operation results.
 */
namespace CS2Monitor.Contracts.Dtos;

public sealed record PublishUpdateRequest(
    string Version,
    string MinRequired,
    string FileName,
    string ReleaseNotes,
    bool IsMandatory
);

public sealed record UploadUpdateResponse(bool Ok, long? VersionId, string? Sha256, long? FileSizeBytes, string Message);

public sealed record OpResponse(bool Ok, string Message);
