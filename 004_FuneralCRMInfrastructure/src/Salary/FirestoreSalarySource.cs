/*
 * Downloads four salary collections concurrently over the Firestore REST API, pages through each
 * one, drops documents flagged as deleted, and maps the rest into domain objects returned in one
 * SalarySnapshot stamped with the current UTC time. ListAsync keeps requesting pages until no
 * next-page token comes back. Each To* mapper turns one document into a domain object, or into
 * null when an identifying field is missing, and OfType removes those nulls. A non-success status
 * on any page makes the whole download fail.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Salary;
using FuneralCRM.Domain.Salary;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Salary;

/// <summary>Reads the four salary collections from the project the profile options name, over the Firestore
/// REST API with the session's bearer token.</summary>
public sealed class FirestoreSalarySource : ISalaryRemoteSource
{
    private readonly HttpClient _httpClient;
    private readonly FirestoreProfileOptions _options;
    private readonly TimeProvider _timeProvider;

    public FirestoreSalarySource(HttpClient httpClient, FirestoreProfileOptions options, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient;
        _options = options;
        // When no TimeProvider is passed, the system clock is used; passing one lets a caller fix
        // the snapshot timestamp.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<SalarySnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // All four listings start before any is awaited, so they run concurrently; WhenAll
        // rethrows a failure from any of them, and the awaits that follow only read results that
        // are already complete.
        var recordsTask = ListAsync("salary_records", session.IdToken, cancellationToken);
        var configsTask = ListAsync("salary_config", session.IdToken, cancellationToken);
        var staffTask = ListAsync("staff_salary_settings", session.IdToken, cancellationToken);
        var reasonsTask = ListAsync("penalty_reasons", session.IdToken, cancellationToken);

        await Task.WhenAll(recordsTask, configsTask, staffTask, reasonsTask).ConfigureAwait(false);

        // OfType filters out the nulls the mappers return, so an unusable document, for example a
        // record without staffId, is dropped silently instead of failing the snapshot.
        var records = Alive(await recordsTask).Select(ToRecord).OfType<SalaryRecord>().ToList();
        var configs = Alive(await configsTask).Select(ToConfig).OfType<SalaryConfig>().ToList();
        var staff = Alive(await staffTask).Select(ToStaffSettings).OfType<StaffSalarySettings>().ToList();
        var reasons = Alive(await reasonsTask).Select(ToReason).OfType<PenaltyReason>().ToList();

        // The timestamp is read only after every listing has finished.
        return new SalarySnapshot(records, configs, staff, reasons, _timeProvider.GetUtcNow());
    }

    /// <summary>Skips documents that are marked as deleted, so a tombstone is never imported as live data.</summary>
    private static IEnumerable<FirestoreDocument> Alive(IReadOnlyList<FirestoreDocument> documents)
    {
        return documents.Where(document => !document.IsDeleted);
    }

    private static SalaryRecord? ToRecord(FirestoreDocument document)
    {
        // A numeric id field takes precedence; otherwise the document's Id is parsed by
        // FirestoreDocument.ParseLong, and if neither yields a value the record is dropped.
        var id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        var staffId = document.String("staffId");
        if (id is null || string.IsNullOrWhiteSpace(staffId))
        {
            return null;
        }

        // An orderId or assignmentId of zero or below is stored as null, so a stored 0 or -1
        // leaves the record unlinked; a positive value is read again when the record is built.
        var orderId = document.Long("orderId");
        var assignmentId = document.Long("assignmentId");
        // Absent fields get fixed defaults: type WORK, amount 0, paid false, and Unix epoch for
        // date and createdAt. PaidAt stays null when it is missing.
        return new SalaryRecord(
            Id: id.Value,
            StaffId: staffId,
            StaffName: document.String("staffName") ?? string.Empty,
            Type: document.String("type") ?? "WORK",
            Amount: document.Long("amount") ?? 0,
            Description: document.String("description") ?? string.Empty,
            Date: document.Timestamp("date") ?? DateTimeOffset.UnixEpoch,
            CreatedBy: document.String("createdBy") ?? string.Empty,
            CreatedAt: document.Timestamp("createdAt") ?? DateTimeOffset.UnixEpoch,
            IsPaid: document.Boolean("isPaid") ?? false,
            PaidAt: document.Timestamp("paidAt"),
            OrderId: orderId is null or <= 0 ? null : document.Long("orderId"),
            AssignmentId: assignmentId is null or <= 0 ? null : document.Long("assignmentId"));
    }

    private static SalaryConfig? ToConfig(FirestoreDocument document)
    {
        var id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        if (id is null)
        {
            return null;
        }

        // A config missing isActive counts as active; the fixed amount and both percentages
        // default to 0.
        return new SalaryConfig(
            Id: id.Value,
            ServiceType: document.String("serviceType") ?? string.Empty,
            DisplayName: document.String("displayName") ?? string.Empty,
            FixedAmount: document.Long("fixedAmount") ?? 0,
            PercentOfOrder: document.Double("percentOfOrder") ?? 0,
            PercentOfService: document.Double("percentOfService") ?? 0,
            IsActive: document.Boolean("isActive") ?? true,
            UpdatedAt: document.Timestamp("updatedAt") ?? DateTimeOffset.UnixEpoch);
    }

    private static StaffSalarySettings? ToStaffSettings(FirestoreDocument document)
    {
        var staffId = document.String("staffId");
        // A non-empty staffId takes precedence over the document Id. A staffId made only of
        // whitespace is not empty, so it is still chosen, fails the check below, and the document
        // is dropped instead of falling back to its Id.
        var identifier = string.IsNullOrEmpty(staffId) ? document.Id : staffId;
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return null;
        }

        // PersonalCoefficient defaults to 1, not 0, and SalaryType defaults to DEFAULT; Notes
        // stays null when absent.
        return new StaffSalarySettings(
            StaffId: identifier,
            StaffName: document.String("staffName") ?? string.Empty,
            SalaryType: document.String("salaryType") ?? "DEFAULT",
            FixedAmount: document.Long("fixedAmount") ?? 0,
            PercentOfOrder: document.Double("percentOfOrder") ?? 0,
            PercentOfServices: document.Double("percentOfServices") ?? 0,
            PersonalCoefficient: document.Double("personalCoefficient") ?? 1,
            IsActive: document.Boolean("isActive") ?? true,
            Notes: document.String("notes"),
            UpdatedAt: document.Timestamp("updatedAt") ?? DateTimeOffset.UnixEpoch);
    }

    private static PenaltyReason? ToReason(FirestoreDocument document)
    {
        // A penalty reason is kept only when it has both an id and a name that is not blank.
        var id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        var name = document.String("name");
        if (id is null || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return new PenaltyReason(
            Id: id.Value,
            Name: name,
            DefaultAmount: document.Long("defaultAmount") ?? 0,
            Description: document.String("description"),
            IsActive: document.Boolean("isActive") ?? true,
            UpdatedAt: document.Timestamp("updatedAt") ?? DateTimeOffset.UnixEpoch);
    }

    /// <summary>Lists every document of one collection together with its tombstones. Which documents are live
    /// is decided one level up, never here.</summary>
    private async Task<IReadOnlyList<FirestoreDocument>> ListAsync(string collection, string token, CancellationToken cancellationToken)
    {
        var documents = new List<FirestoreDocument>();
        string? pageToken = null;
        do
        {
            // Each request asks for up to 1000 documents; from the second page onward, the
            // previous page's token is URL-escaped and appended so the listing continues where it
            // stopped.
            var address = $"{_options.Paths.CollectionUrl(collection)}?pageSize=1000"
                + (pageToken is null ? string.Empty : $"&pageToken={Uri.EscapeDataString(pageToken)}");
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            // The session's IdToken is sent as a bearer token on every page request.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-success status throws here, which ends this listing and, through WhenAll, the
            // whole download.
            response.EnsureSuccessStatusCode();

            using JsonDocument body = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
            // A page without a documents property adds nothing instead of raising an error.
            if (body.RootElement.TryGetProperty("documents", out JsonElement array))
            {
                foreach (JsonElement raw in array.EnumerateArray())
                {
                    // Elements that FirestoreDocument.From cannot turn into a document come back
                    // as null and are skipped.
                    var document = FirestoreDocument.From(raw);
                    if (document is not null)
                    {
                        documents.Add(document);
                    }
                }
            }
            // A missing, null or blank nextPageToken ends the loop, including when the last page
            // was a full 1000 documents.
            pageToken = body.RootElement.TryGetProperty("nextPageToken", out JsonElement next) ? next.GetString() : null;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));

        return documents;
    }
}
