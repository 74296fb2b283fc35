/*
 * Sends queued outbox operations of types TELEGRAM_MESSAGE and PDF to the Telegram Bot API. For
 * each operation SendAsync loads the current settings through the coordinator and checks that they
 * allow sending. It then builds either a sendMessage JSON request or a sendDocument multipart
 * upload and sends it. Every failure is raised as an OutboxSendException marked Permanent or
 * Transient. Disabled mailing, unreadable payloads, and missing or oversized files are all
 * Permanent, while the HTTP status decides the kind for rejected requests.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Telegram;
using FuneralCRM.Domain.Outbox;

namespace FuneralCRM.Infrastructure.Telegram;

/// <summary>
/// Отправка очереди в Telegram. Токен бота берётся из настроек, которые читает
/// <see cref="TelegramCoordinator"/>.
/// </summary>
public sealed class TelegramOutboxSender : IOutboxSender
{
    private readonly HttpClient _httpClient;
    private readonly TelegramCoordinator _coordinator;

    public TelegramOutboxSender(HttpClient httpClient, TelegramCoordinator coordinator)
    {
        _httpClient = httpClient;
        _coordinator = coordinator;
        // These strings must match OutboxOperation.Type; SendAsync treats any type other than
        // "PDF" as a text message.
        SupportedTypes = new[] { "TELEGRAM_MESSAGE", "PDF" };
    }

    public IReadOnlyCollection<string> SupportedTypes { get; }

    public async Task SendAsync(AuthSession session, OutboxOperation operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(operation);

        // Settings are reloaded for every operation, so a changed token or mailing switch applies
        // to the next item sent.
        var view = await _coordinator.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        if (!Domain.Telegram.TelegramRules.CanSend(view.Settings))
        {
            throw new OutboxSendException(
                OutboxFailureKind.Permanent,
                "Рассылка выключена или не задан токен бота.");
        }

        // Disposing the request after sending also disposes its content, including the uploaded
        // file bytes.
        using var request = operation.Type == "PDF"
            ? Document(operation, view.Settings)
            : Message(operation, view.Settings);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any 2xx status counts as delivered, and the response body is not inspected.
        if (response.IsSuccessStatusCode) return;

        // A 4xx answer other than 429 (too many requests) means this same request will fail again,
        // so it is fatal; 429, 5xx and anything else can be retried.
        var kind = (int)response.StatusCode is >= 400 and < 500 and not 429
            ? OutboxFailureKind.Permanent
            : OutboxFailureKind.Transient;
        // For example, 400 and 403 give Permanent, while 429, 502 and even a 302 give Transient.
        throw new OutboxSendException(kind, $"Telegram ответил {(int)response.StatusCode}.");
    }

    private static HttpRequestMessage Message(OutboxOperation operation, Domain.Telegram.TelegramSettings settings)
    {
        // A payload that fails to deserialize can never succeed, so it is marked Permanent instead
        // of being retried as transient. The chat is chosen by the payload's audience.
        var payload = OutboxPayloadJson.TryDeserialize<TelegramMessagePayload>(operation.PayloadJson)
                      ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённое сообщение в очереди.");

        return new HttpRequestMessage(HttpMethod.Post, ApiUrl(settings, "sendMessage"))
        {
            Content = JsonContent.Create(new
            {
                chat_id = Domain.Telegram.TelegramRules.ChatOf(payload.Audience, settings),
                text = payload.Text,
            }),
        };
    }

    private static HttpRequestMessage Document(OutboxOperation operation, Domain.Telegram.TelegramSettings settings)
    {
        var payload = OutboxPayloadJson.TryDeserialize<TelegramDocumentPayload>(operation.PayloadJson)
                      ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённая операция в очереди.");

        // The file is read from local disk at send time, so a deleted file makes the operation
        // Permanent.
        if (!File.Exists(payload.FilePath))
        {
            throw new OutboxSendException(
                OutboxFailureKind.Permanent,
                $"Файл «{payload.FileName}» не найден — отправьте заново.");
        }

        // Telegram принимает документ только до 50 МБ, дальше ответит ошибкой.
        if (new FileInfo(payload.FilePath).Length > MaxDocumentBytes)
        {
            // The limit is 52,428,800 bytes: a file of exactly that size passes, and one byte more
            // is rejected.
            throw new OutboxSendException(
                OutboxFailureKind.Permanent,
                $"Файл больше 50 МБ — Telegram его не примет.");
        }

        var form = new MultipartFormDataContent
        {
            { new StringContent(Domain.Telegram.TelegramRules.ChatOf(payload.Audience, settings)), "chat_id" },
        };
        if (!string.IsNullOrWhiteSpace(payload.Caption))
            form.Add(new StringContent(payload.Caption), "caption");

        // The whole file is loaded into memory, which the size check above caps at 50 MiB.
        var file = new ByteArrayContent(File.ReadAllBytes(payload.FilePath));
        // An empty or whitespace Mime falls back to application/pdf.
        file.Headers.ContentType = new MediaTypeHeaderValue(
            string.IsNullOrWhiteSpace(payload.Mime) ? "application/pdf" : payload.Mime);
        // Telegram показывает имя файла из заголовка.
        form.Add(file, "document", payload.FileName);

        return new HttpRequestMessage(HttpMethod.Post, ApiUrl(settings, "sendDocument")) { Content = form };
    }

    /// <summary>
    /// The bot token goes directly into the URL path, as the Bot API expects.
    /// </summary>
    private static string ApiUrl(Domain.Telegram.TelegramSettings settings, string method) =>
        $"https://api.telegram.org/bot{settings.BotToken}/{method}";

    /// <summary>Потолок Telegram на отправляемый документ.</summary>
    private const long MaxDocumentBytes = 50L * 1024 * 1024;
}
