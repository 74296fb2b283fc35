/*
 * Downloads task and member documents from Firestore REST collections and assembles a
 * TasksSnapshot. DownloadAsync lists the tasks collection, drops deleted documents and any that
 * ToTask rejects, then loads the staff list. Any error while loading tasks propagates to the
 * caller. A staff error other than caller cancellation only leaves the snapshot's staff null.
 * ListAsync fetches pages of up to 1000 documents, following nextPageToken until no token is
 * returned.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Tasks;
using FuneralCRM.Domain.Staff;
using FuneralCRM.Domain.Tasks;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Tasks;

/// <summary>Reads org-wide task records from Firestore.</summary>
public sealed class FirestoreTasksSource : ITasksRemoteSource
{
    private readonly HttpClient _httpClient; private readonly FirestoreProfileOptions _options;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Without a TimeProvider, the system clock stamps snapshots.
    /// </summary>
    public FirestoreTasksSource(HttpClient httpClient, FirestoreProfileOptions options, TimeProvider? timeProvider = null)
    { _httpClient = httpClient; _options = options; _timeProvider = timeProvider ?? TimeProvider.System; }
    public async Task<TasksSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        IReadOnlyList<FirestoreDocument> documents = await ListAsync("tasks", session.IdToken, cancellationToken).ConfigureAwait(false);
        // ToTask returns null for unusable documents, and OfType removes those nulls.
        TaskRecord[] tasks = documents.Where(document => !document.IsDeleted).Select(ToTask).OfType<TaskRecord>().ToArray();
        IReadOnlyList<StaffMember>? staff = await StaffAsync(session.IdToken, cancellationToken).ConfigureAwait(false);
        // The timestamp is taken after both downloads have finished.
        return new TasksSnapshot(tasks, _timeProvider.GetUtcNow(), staff);
    }
    private static TaskRecord? ToTask(FirestoreDocument document)
    {
        // The id field wins; otherwise the document name must parse as a long, so a document named
        // 42 with no id field gets id 42, and a non-numeric name with no id field is skipped.
        long? id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        if (id is null) return null;
        long? order = document.Long("orderId");
        // Tasks with no orderId are dropped.
        if (order is null) return null;
        string? description = document.FirstString("notes", "note");
        // Missing values fall back as follows: type CUSTOM, status NEW, title to notes or note and
        // then to empty, assigneeId from a string or an invariant-formatted number, reminder only
        // when reminderEnabled is true, and createdAt to the type's default.
        return new TaskRecord(id.Value, order.Value, document.FirstString("type") ?? "CUSTOM",
            document.FirstString("status") ?? "NEW", document.FirstString("title") ?? description ?? string.Empty,
            document.FirstString("assignee"), document.FirstString("assigneeId") ?? document.Long("assigneeId")?.ToString(CultureInfo.InvariantCulture),
            document.Timestamp("dueAt"), description, Minutes(document), document.Boolean("reminderEnabled") == true,
            document.Timestamp("lastReminderAt"), document.FirstString("createdBy"), document.Timestamp("createdAt") ?? default,
            document.Timestamp("completedAt"));
    }
    /// <summary>
    /// Only values from 1 to int.MaxValue are kept; 0, negatives and larger values become null, so
    /// the cast cannot overflow.
    /// </summary>
    private static int? Minutes(FirestoreDocument document) => document.Long("reminderMinutes") is long minutes and > 0 and <= int.MaxValue ? (int)minutes : null;

    private async Task<IReadOnlyList<StaffMember>?> StaffAsync(string token, CancellationToken cancellationToken)
    {
        try
        {
            IReadOnlyList<FirestoreDocument> documents = await ListAsync("members", token, cancellationToken).ConfigureAwait(false);
            return StaffDirectory.Assignable(documents.Select(ToStaff));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// The display name comes from the first of name, displayName or fullName, passed with the
    /// email; a member with no isActive field counts as active.
    /// </summary>
    private static StaffMember ToStaff(FirestoreDocument document) => new(
        document.Id,
        StaffDirectory.DisplayNameOf(document.FirstString("name", "displayName", "fullName"), document.FirstString("email")),
        document.FirstString("email"),
        UserRoleParser.Parse(document.FirstString("role", "roleCode")),
        document.Boolean("isActive") ?? true);

    private async Task<IReadOnlyList<FirestoreDocument>> ListAsync(string collection, string token, CancellationToken cancellationToken)
    {
        var documents = new List<FirestoreDocument>();
        string? pageToken = null;
        do
        {
            // The page token is escaped because it is passed as a query value; the first request
            // sends none.
            string url = _options.Paths.CollectionUrl(collection) + "?pageSize=1000" + (pageToken is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var request = new HttpRequestMessage(HttpMethod.Get, url); request.Headers.Authorization = new("Bearer", token);
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which fails a tasks download but
            // only nulls the staff list.
            response.EnsureSuccessStatusCode(); using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using JsonDocument json = JsonDocument.Parse(stream);
            // A page without a documents array adds nothing, and entries that
            // FirestoreDocument.From cannot read are skipped.
            if (json.RootElement.TryGetProperty("documents", out JsonElement values)) foreach (JsonElement value in values.EnumerateArray()) { FirestoreDocument? document = FirestoreDocument.From(value); if (document is not null) documents.Add(document); }
            pageToken = json.RootElement.TryGetProperty("nextPageToken", out JsonElement next) ? next.GetString() : null;
        } while (!string.IsNullOrWhiteSpace(pageToken));
        return documents;
    }
}
