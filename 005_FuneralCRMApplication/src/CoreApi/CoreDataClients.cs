/*
 * Normalizes a user and tenant GUID pair and derives a per-scope storage directory from a SHA-256
 * of backend, user and tenant; the records below describe client, deceased and cemetery entries,
 * each tied to a CoreCatalogRef.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Identifies the user and tenant namespace for stored data.</summary>
public sealed record CoreDataScope
{
    private readonly string _userId;
    private readonly string _tenantId;
    private readonly string? _directoryKey;

    public string Backend => "core-api-v1";
    public string UserId => _userId;
    public string TenantId => _tenantId;
    /// <summary>
    /// The constructor always sets the key, so the null-forgiving read never yields null.
    /// </summary>
    public string DirectoryKey => _directoryKey!;

    public CoreDataScope(string userId, string tenantId)
    {
        // Either id failing to parse throws scope_mismatch; braced or uppercase spellings of one
        // GUID map to the same scope.
        if (!Guid.TryParse(userId, out var parsedUserId) || !Guid.TryParse(tenantId, out var parsedTenantId))
            throw new CoreApiException("scope_mismatch");
        // Guid.ToString() gives the lowercase hyphenated form, so equal GUIDs produce identical
        // strings.
        _userId = parsedUserId.ToString();
        _tenantId = parsedTenantId.ToString();
        // This must follow the assignments above, because UserId and TenantId read the normalized
        // fields.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{Backend}/{UserId}/{TenantId}"));
        // The 32-byte digest becomes a 64-character lowercase hex directory name.
        _directoryKey = Convert.ToHexString(digest).ToLowerInvariant();
    }

    public string DirectoryUnder(string root) => Path.Combine(root, Backend, DirectoryKey);
}

public sealed record CoreDirectoryClient(CoreCatalogRef Record, string FullName, string Phone, string PhoneMasked, bool HasPhone, string Address, string Note, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
public sealed record CoreDirectoryDeceased(CoreCatalogRef Record, string FullName, string ClientId, DateTimeOffset? BirthDate, DateTimeOffset? DeathDate, string Religion, string RitualNotes, string Notes, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, string? BirthInstant = null, string? DeathInstant = null);
public sealed record CoreDirectoryCemetery(CoreCatalogRef Record, string Name, string District, string Address, decimal? Latitude, decimal? Longitude, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, string? City = null);
