/*
 * Builds a read-only directory snapshot of clients, deceased records and cemeteries for one tenant
 * and user. ReadAsync checks read authority, reads clients and deceased through CoreRecordsReader,
 * and pages cemeteries itself from the settings endpoint. It then drops rows flagged deleted and
 * converts each remaining JSON row into a typed record. The static helpers Text, Flag, Date and
 * Coordinate parse fields strictly: a wrong JSON kind, an over-long value or a bad format throws
 * CoreApiException instead of being coerced.
 */
using FuneralCRM.Application.CoreApi;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreDirectoriesSource : ICoreDirectoriesSource
{
    private CoreApiClient api;
    private ICoreOpaqueIds ids;

    public CoreDirectoriesSource(CoreApiClient api, ICoreOpaqueIds ids)
    {
        this.api = api;
        this.ids = ids;
    }

    public async Task<CoreDirectoriesSnapshot> ReadAsync(CoreSnapshot snapshot, CancellationToken ct)
    {
        // Authority is checked before the reads and again after them; if the second check throws,
        // the assembled snapshot is discarded instead of returned.
        await this.api.ValidateReadAuthorityAsync(snapshot, ct);
        CoreRecordsReader reader = new(this.api, this.ids);
        CoreDataScope scope = new(snapshot.Credentials.User.Id, snapshot.TenantId!);
        var clients = await reader.RecordsAsync(snapshot, "directories/clients", "clients", ct);
        var deceased = await reader.RecordsAsync(snapshot, "deceased", "deceased", ct);
        var cemeteries = await this.Cemeteries(snapshot, scope, ct);
        // The permission decides whether Client keeps real phone numbers or only masked ones.
        Boolean canPhone = snapshot.Context.Organization.Perms.Contains("canSeeClientPhone");
        var result = new CoreDirectoriesSnapshot(
            scope,
            clients.Where(r => !Flag(r.Data, "deleted")).Select(r => Client(r, canPhone)).ToArray(),
            deceased.Where(r => !Flag(r.Data, "deleted")).Select(Deceased).ToArray(),
            cemeteries);
        await this.api.ValidateReadAuthorityAsync(snapshot, ct);
        return result;
    }

    /// <summary>
    /// Cursor paging where each page's nextAfter must equal the id of that page's last row. Ids are
    /// mapped to local ids once, after every page is read, so deleted cemeteries are mapped too but
    /// not returned.
    /// </summary>
    private async Task<IReadOnlyList<CoreDirectoryCemetery>> Cemeteries(CoreSnapshot snapshot, CoreDataScope scope, CancellationToken ct)
    {
        List<JsonElement> rows = [];
        // seen rejects ids repeated across pages; cursors rejects a cursor that comes back twice,
        // which would otherwise loop forever.
        HashSet<String> seen = new(StringComparer.Ordinal);
        HashSet<String> cursors = new(StringComparer.Ordinal);
        String? after = null;
        do
        {
            JsonElement page = await this.api.RequestAsync<JsonElement>(
                $"/v1/tenants/{scope.TenantId}/settings/cemeteries",
                null,
                null,
                snapshot,
                after is null ? null : new Dictionary<String, String> { ["after"] = after },
                ct);

            if (page.ValueKind != JsonValueKind.Object ||
                !page.TryGetProperty("items", out JsonElement items) ||
                items.ValueKind != JsonValueKind.Array ||
                !page.TryGetProperty("nextAfter", out JsonElement next))
            {
                throw new CoreApiException("invalid_page");
            }

            JsonElement[] pageRows = items.EnumerateArray().ToArray();
            // Pages over 200 rows are rejected before any row is processed.
            if (pageRows.Length > 200)
            {
                throw new CoreApiException("invalid_page");
            }

            foreach (JsonElement row in pageRows)
            {
                String id = Text(row, "id", 300, true)!;
                CoreSettingsIdentity.Cemetery(id);
                if (!seen.Add(id))
                {
                    throw new CoreApiException("duplicate_record");
                }
                // Clone detaches the row from the page document so it outlives this loop
                // iteration.
                rows.Add(row.Clone());
            }
            // Checked after each page, so the total can exceed 100000 by at most one page before
            // the call fails.
            if (rows.Count > 100_000)
            {
                throw new CoreApiException("collection_too_large");
            }

            // A null nextAfter ends paging; any JSON kind other than null or string is an error.
            after = next.ValueKind == JsonValueKind.Null
                ? null
                : next.ValueKind == JsonValueKind.String ? next.GetString() : throw new CoreApiException("invalid_cursor");
            // A non-null cursor after an empty page fails, because there is no last id for it to
            // match. For example, a page ending with id "c9" must return nextAfter "c9" or null.
            if (after is not null &&
                (pageRows.Length == 0 ||
                 after != Text(pageRows[^1], "id", 300, true) ||
                 !cursors.Add(after)))
            {
                throw new CoreApiException("invalid_cursor");
            }
        }
        while (after is not null);

        var mapped = await this.ids.MapAsync(scope, "settings_cemeteries", rows.Select(r => Text(r, "id", 300, true)!), ct);
        List<CoreDirectoryCemetery> result = [];
        foreach (JsonElement row in rows)
        {
            // The data object is required even for rows that are later skipped as deleted.
            if (!row.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Object)
            {
                throw new CoreApiException("invalid_response");
            }
            if (!Flag(data, "deleted"))
            {
                String remote = Text(row, "id", 300, true)!;
                result.Add(new CoreDirectoryCemetery(
                    new CoreCatalogRef(mapped[remote], remote, CoreRecordsReader.Version(row)),
                    Text(data, "name", 300, true)!,
                    Text(data, "district", 300, false),
                    Text(data, "address", 1000, false),
                    Coordinate(data, "lat", 90),
                    Coordinate(data, "lon", 180),
                    Date(row, "createdAt", true)!.Value,
                    Date(row, "updatedAt", true)!.Value,
                    Text(data, "city", 200, false)));
            }
        }
        return result;
    }

    /// <summary>
    /// Without the phone permission, the real number is replaced by a mask and phone is null. With
    /// it, the real number must be a plus sign followed by 8 to 15 digits with no leading zero, and
    /// phoneMasked passes through unchanged.
    /// </summary>
    public static CoreDirectoryClient Client(CoreRecord row, Boolean canPhone)
    {
        JsonElement d = row.Data;
        String? phone = Text(d, "phone", 64);
        String? hidden = Text(d, "phoneMasked", 64);
        // When hasPhone is absent, it defaults to whether either phone field is present.
        Boolean hasPhone = Flag(d, "hasPhone", phone is not null || hidden is not null);
        if (!canPhone)
        {
            // The server's masked value is preferred. Otherwise the raw number is masked here.
            hidden = Mask(hidden ?? phone);
            phone = null;
        }
        else if (phone is not null && !Regex.IsMatch(phone, @"^\+[1-9][0-9]{7,14}\z"))
        {
            throw new CoreApiException("invalid_phone");
        }
        return new CoreDirectoryClient(
            new CoreCatalogRef(row.LocalId, row.Id, row.Version),
            Text(d, "fullName", 256, true)!,
            phone,
            hidden,
            hasPhone,
            Text(d, "address", 4000),
            Text(d, "note", 4000),
            Date(d, "createdAt", true)!.Value,
            Date(d, "updatedAt", true)!.Value);
    }

    /// <summary>
    /// Birth and death dates must be full timestamps when present, and birth may not be later than
    /// death. The raw strings are passed along as well.
    /// </summary>
    private static CoreDirectoryDeceased Deceased(CoreRecord row)
    {
        JsonElement d = row.Data;
        String? owner = Text(d, "clientId", 128);
        if (owner is not null)
        {
            // The owning client id is passed through CoreOrderIntent.Id only when present.
            CoreOrderIntent.Id(owner);
        }
        DateTimeOffset? born = Date(d, "birthDate", false);
        DateTimeOffset? died = Date(d, "deathDate", false);
        if (born is not null && died is not null && born > died)
        {
            throw new CoreApiException("invalid_dates");
        }
        return new CoreDirectoryDeceased(
            new CoreCatalogRef(row.LocalId, row.Id, row.Version),
            Text(d, "fullName", 256, true)!,
            owner,
            born,
            died,
            Text(d, "religion", 256),
            Text(d, "ritualNotes", 4000),
            Text(d, "notes", 4000),
            Date(d, "createdAt", true)!.Value,
            Date(d, "updatedAt", true)!.Value,
            Text(d, "birthDate", 64),
            Text(d, "deathDate", 64));
    }

    /// <summary>
    /// Masks a well-formed number to its first four and last two characters: "+12345678901" becomes
    /// "+123 *** ** 01". A value that already has that masked shape is kept. Anything else becomes
    /// a fixed placeholder string, and null stays null.
    /// </summary>
    private static String Mask(String? value)
    {
        if (value is null)
        {
            return null!;
        }
        if (Regex.IsMatch(value, @"^\+[1-9][0-9]{7,14}\z"))
        {
            return String.Concat(value.AsSpan(0, 4), " *** ** ", value.AsSpan(value.Length - 2));
        }
        return Regex.IsMatch(value, @"^\+[1-9][0-9]{2} \*\*\* \*\* [0-9]{2}\z")
            ? value
            : "Скрыт";
    }

    /// <summary>
    /// A missing key and a JSON null are both treated as absent. Required fields must also be
    /// non-blank, and length is counted in UTF-16 characters.
    /// </summary>
    private static String? Text(JsonElement row, String key, Int32 max, Boolean required = false)
    {
        if (!row.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            if (required)
            {
                throw new CoreApiException("invalid_response");
            }
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new CoreApiException("invalid_response");
        }
        var result = value.GetString();
        if (result is null || result.Length > max || (required && String.IsNullOrWhiteSpace(result)))
        {
            throw new CoreApiException("invalid_response");
        }
        return result;
    }

    /// <summary>
    /// Unlike Text, a present JSON null is not absent here and throws.
    /// </summary>
    private static Boolean Flag(JsonElement row, String key, Boolean fallback = false)
    {
        if (!row.TryGetProperty(key, out JsonElement value))
        {
            return fallback;
        }
        return value.ValueKind is not JsonValueKind.True and not JsonValueKind.False
            ? throw new CoreApiException("invalid_response")
            : value.GetBoolean();
    }

    /// <summary>
    /// Date requires an ISO 8601 timestamp with seconds, up to seven fractional digits and an
    /// explicit Z or ±hh:mm offset. For example, "2024-01-02T03:04:05Z" passes, while a date
    /// without a time is rejected even though TryParse would accept it.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement row, String key, Boolean required = false)
    {
        String? value = Text(row, key, 64, required);
        return value is null
            ? null
            : !Regex.IsMatch(value, @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(?:\.\d{1,7})?(?:Z|[+-]\d\d:\d\d)\z") ||
              !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed)
                ? throw new CoreApiException("invalid_date")
                : parsed;
    }

    /// <summary>
    /// Accepts any JSON number within ±max, inclusive: 90 for latitude and 180 for longitude.
    /// Absent or null yields no coordinate.
    /// </summary>
    private static Decimal? Coordinate(JsonElement row, String key, Decimal max)
    {
        if (!row.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out Decimal parsed) || parsed < -max || parsed > max
            ? throw new CoreApiException("invalid_coordinates")
            : parsed;
    }
}
