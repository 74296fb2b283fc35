using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Company;

/// <summary>
/// Remote update timestamps of the two assets.
/// </summary>
public sealed record CompanyAssetsState(
    DateTimeOffset? SignatureUpdatedAt = null,
    DateTimeOffset? StampUpdatedAt = null)
{
    /// <summary>
    /// Any value other than Signature reads the stamp timestamp.
    /// </summary>
    public DateTimeOffset? UpdatedAt(CompanyAsset asset) =>
        asset is CompanyAsset.Signature ? SignatureUpdatedAt : StampUpdatedAt;
}

public static class CompanyAssetRules
{
    /// <summary>
    /// Only an admin may manage the assets.
    /// </summary>
    public static bool CanManage(UserRole role) => role == UserRole.Admin;

    /// <summary>
    /// Stored file name of the asset.
    /// </summary>
    public static string StorageFileName(CompanyAsset asset) => asset is CompanyAsset.Signature
        ? "signature.png"
        : "stamp.png";

    /// <summary>
    /// Storage path of the asset.
    /// </summary>
    public static string StoragePath(CompanyAsset asset) =>
        $"company_assets/{StorageFileName(asset)}";

    /// <summary>
    /// Settings field holding the asset's update timestamp.
    /// </summary>
    public static string TimestampField(CompanyAsset asset) => asset is CompanyAsset.Signature
        ? "signatureUpdatedAt"
        : "stampUpdatedAt";

    /// <summary>
    /// A download is needed when the remote version is set and newer than the
    /// local one, or no local version exists. An unset remote version never
    /// downloads.
    /// </summary>
    public static bool NeedsDownload(DateTimeOffset? remote, DateTimeOffset? local) =>
        remote is { } value && (local is not { } localValue || value > localValue);

    /// <summary>
    /// The remote asset is gone while a local copy still exists.
    /// </summary>
    public static bool NeedsDelete(DateTimeOffset? remote, bool localExists) =>
        remote is null && localExists;

    /// <summary>
    /// Upload limit for the original file.
    /// </summary>
    public const long MaxAssetBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Accepts non-empty PNG content smaller than <see cref="MaxAssetBytes"/>.
    /// </summary>
    public static bool IsAcceptable(ReadOnlySpan<byte> content) =>
        content.Length > 0 && content.Length < MaxAssetBytes && content.Length >= 8 &&
        content[0] == 0x89 && content[1] == 0x50 && content[2] == 0x4E && content[3] == 0x47 &&
        content[4] == 0x0D && content[5] == 0x0A && content[6] == 0x1A && content[7] == 0x0A;

    /// <summary>
    /// Display title of the asset.
    /// </summary>
    public static string Title(CompanyAsset asset) => asset is CompanyAsset.Signature
        ? "Подпись директора"
        : "Печать организации";
}
