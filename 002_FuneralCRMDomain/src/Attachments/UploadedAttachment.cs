/*
 * Immutable record holding a string Id, a DownloadUrl and a Size.
 */
namespace FuneralCRM.Domain.Attachments;

public sealed record UploadedAttachment(string Id, string DownloadUrl, long Size);
