/*
 * Describes a stored client signature file, its version and optional dimensions.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreClientSignature(
    string FileId, long Version, int? Width, int? Height,
    string UpdatedAt, string ContentPath);
