using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Application.CoreApi;

/// <summary>One notice of the organisation for the user: what it says, whether it was read, and what it opens.</summary>
public sealed record CoreNotification(
    string Id, string Title, string? Body, DateTimeOffset CreatedAt, bool IsUnread, CoreNotificationTarget Target, string TaskId, string OrderId);

/// <summary>
/// The notification list of the Core API (/v1/tenants/{tenant}/notifications): its routes, the
/// reading of its records, and the texts the list shows.
/// </summary>
public static class CoreNotifications
{
    public static string ListPath(string? tenantId)
        => "/v1/tenants/" + Uri.EscapeDataString(tenantId ?? throw new CoreApiException("service_unavailable")) + "/notifications";

    public static string ItemPath(string? tenantId, string id) => ListPath(tenantId) + "/" + Uri.EscapeDataString(id);

    public static object MarkReadPayload() => new { read = true };

    /// <summary>The records of a list answer (an array, or an object with "records"); malformed entries are skipped.</summary>
    public static IReadOnlyList<CoreNotification> FromArray(JsonElement answer)
    {
        var records = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("records", out var inner) ? inner : answer;
        if (records.ValueKind != JsonValueKind.Array) return [];
        var items = new List<CoreNotification>();
        foreach (var record in records.EnumerateArray())
        {
            if (record.ValueKind != JsonValueKind.Object || Text(record, "id") is not { Length: > 0 } id) continue;
            var taskId = Text(record, "taskId") ?? string.Empty;
            var orderId = Text(record, "orderId") ?? string.Empty;
            var target = taskId.Length > 0 ? CoreNotificationTarget.Task : orderId.Length > 0 ? CoreNotificationTarget.Order : CoreNotificationTarget.None;
            var createdAt = Text(record, "createdAt") is { } at && DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed : DateTimeOffset.UnixEpoch;
            var read = record.TryGetProperty("readAt", out var readAt) && readAt.ValueKind == JsonValueKind.String
                || record.TryGetProperty("read", out var flag) && flag.ValueKind == JsonValueKind.True;
            items.Add(new CoreNotification(id, Text(record, "title") ?? "Уведомление", Text(record, "body"), createdAt, !read, target, taskId, orderId));
        }
        return items.OrderByDescending(item => item.CreatedAt).ToArray();
    }

    public static int UnreadCount(IEnumerable<CoreNotification> items) => items.Count(item => item.IsUnread);

    /// <summary>The notice's text (if any) and when it came, in business time.</summary>
    public static string Subtitle(CoreNotification notification)
    {
        var when = BusinessTime.ToBusiness(notification.CreatedAt).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(notification.Body) ? when : notification.Body.Trim() + " · " + when;
    }

    public static string ReadAllFailure(Exception exception) => exception switch
    {
        CoreApiException { Status: 401 or 403 } => "Сеанс завершён или права изменились. Войдите снова.",
        CoreApiException or HttpRequestException => "Нет связи с сервером. Попробуйте обновить позже.",
        _ => "Не удалось обновить уведомления.",
    };

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
