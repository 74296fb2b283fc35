/*
 * Immutable attachment data; AttachmentRules filters these by Owner and OwnerId, then sorts by
 * CreatedAt and Id.
 */
using System;

namespace FuneralCRM.Domain.Attachments;

public sealed record AttachmentRecord(long Id, AttachmentOwner Owner, long OwnerId, string DisplayName, string Mime, long SizeBytes, string Path, string DownloadUrl, string FileId, DateTimeOffset CreatedAt);
