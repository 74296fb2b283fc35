/*
 * Checks cover uploads and builds their content type, public URL and storage path; only admins may
 * edit covers.
 */
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Catalog;

public sealed record UploadedCover(string Id, string PublicUrl, long Size);

public static class CoverRules
{
    /// <summary>
    /// This is 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    public const long MaxBytes = 10L * 1024 * 1024;
    public const string CoverType = "cover";

    public static readonly IReadOnlyList<string> AllowedExtensions =
        [".jpg", ".jpeg", ".png", ".webp"];

    public static bool CanEdit(UserRole role)
        => role == UserRole.Admin;

    /// <summary>
    /// Category and Subcategory get their own strings, and any other owner maps to "product".
    /// </summary>
    public static string OwnerValue(CoverOwner owner)
        => owner switch
        {
            CoverOwner.Category => "category",
            CoverOwner.Subcategory => "subcategory",
            _ => "product",
        };

    /// <summary>
    /// Returns null on success or else the first failing message. The checks run in order (name,
    /// empty, size, extension), so a 0-byte file reports emptiness before its type.
    /// </summary>
    public static string? Validate(string? fileName, long sizeBytes)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return "Файл не выбран.";
        if (sizeBytes <= 0)
            return "Файл пустой.";
        if (sizeBytes > MaxBytes)
            return $"Файл больше {MaxBytes / 1024 / 1024} МБ.";
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (!AllowedExtensions.Contains(extension))
            return "Обложка должна быть JPG, PNG или WEBP.";
        return null;
    }

    /// <summary>
    /// Any extension other than .png or .webp, including .jpeg, gets image/jpeg.
    /// </summary>
    public static string ContentType(string fileName)
        => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        };

    public static string PublicUrl(string? baseUrl, string fileId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);
        // Trailing slashes are cut from the base so that exactly one slash precedes "api", and a
        // null base yields a relative path.
        return (baseUrl ?? string.Empty).Trim().TrimEnd('/')
            + "/api/files/public/" + Uri.EscapeDataString(fileId);
    }

    public static string StoragePath(string fileId)
        => "vps:" + fileId;
}
