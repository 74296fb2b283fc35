/*
 * Checks the telephony and messaging coordinators against stubbed Firestore documents and HTTP
 * endpoints. They cover exchange settings and server health, the call log with transcripts and
 * recordings, whisper triggers and alerts, and Telegram settings and sending. Each coordinator is
 * built over the fixture's shared HTTP client and Firestore options. The Telegram coordinator also
 * takes a protected token file, the outbox and the id watermark. Role refusals, validation
 * messages, and the results of offline reads (an error, null or a fixed tile text instead of an
 * exception) are asserted alongside the requests actually sent.
 */
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Telegram;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Telegram;
using FuneralCRM.Infrastructure.Ats;
using FuneralCRM.Infrastructure.Telegram;
using FuneralCRM.Persistence.Outbox;
using FuneralCRM.Persistence.Telegram;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.Telephony;

public class TelephonyTests
{
    private const string Tenant = FirebaseFixture.TenantDocuments;

    private static Dictionary<string, object?> F(params (string Key, object? Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    /// <summary>
    /// The settings source and the health probe use the same HTTP client, so both answer from the
    /// test server and both fail when it is offline.
    /// </summary>
    private static AtsSettingsCoordinator Ats(FirebaseFixture f) => new(new FirestoreAtsSettingsSource(f.Http, f.Options), new HttpAtsHealthProbe(f.Http));

    [Fact]
    public async Task Exchange_settings_are_read_checked_saved_and_the_server_health_read()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // The stored config routes unknown callers to a number, and its base URL keeps a trailing
        // slash.
        f.Server.On("GET", Tenant + "/ats_settings/config", FirebaseFixture.Doc("tenants/tenant-1/ats_settings/config",
            F(("enabled", true), ("adminPhone", "+375291112233"), ("unknownCallerRoute", "NUMBER"), ("unknownCallerPhone", "+375331112233"), ("asteriskBaseUrl", "https://ats.test/"))));
        f.Server.On("PATCH", Tenant + "/ats_settings/config", new { });
        // The health answer lists goip before asterisk and reports goip as disconnected.
        f.Server.On("GET", "/api/health", new { ok = false, status = "degraded", components = new { goip = new { ok = false, status = "disconnected" }, asterisk = new { ok = true, status = "connected" } } });

        var view = await Ats(f).LoadAsync(session);
        // The route string NUMBER is read as RouteTarget.Number.
        Assert.Equal((RouteTarget.Number, "https://ats.test/"), (view.Settings.UnknownCallerRoute, view.Settings.AsteriskBaseUrl));
        // Blanking the phone while the route is Number is rejected with a validation message.
        Assert.Equal("Для незнакомых номеров выбран «Указанный номер» — впишите его.",
            (await Ats(f).SaveAsync(session, view.Settings with { UnknownCallerPhone = " " })).ErrorMessage);
        // A manager's save is refused.
        Assert.False((await Ats(f).SaveAsync(f.SignedIn(UserRole.Manager), view.Settings)).Success);
        Assert.True((await Ats(f).SaveAsync(session, view.Settings with { NoAnswerTimeout = 30 })).Success);
        // Only the last save reached the server: there is exactly one PATCH, with noAnswerTimeout
        // written as the Firestore integerValue string "30".
        Assert.Equal("30", Assert.Single(f.Server.To("PATCH", "/ats_settings/")).Json.GetProperty("fields").GetProperty("noAnswerTimeout").GetProperty("integerValue").GetString());

        var health = await Ats(f).CheckHealthAsync(view.Settings.AsteriskBaseUrl!);
        // Components come back sorted by name, asterisk before goip, though the answer listed goip
        // first; the tile then shows a failure text.
        Assert.Equal(["asterisk", "goip"], health.Components.Select(component => component.Name));
        Assert.Equal("Сбой: линия 1", AtsHealthRules.Tile(health));
        f.Server.Offline = true;
        // With the server offline, the probe yields the not-responding tile rather than an
        // exception.
        Assert.Equal("Сервер не отвечает", AtsHealthRules.Tile(await Ats(f).CheckHealthAsync("https://ats.test")));
    }

    [Fact]
    public async Task The_call_log_is_loaded_filtered_by_phone_and_direction_and_opened_by_order()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // The runQuery responder branches on the request body. A query mentioning orderId gets
        // only c2, with a transcript id; any other query gets both c1 and c2.
        f.Server.On("POST", Tenant + ":runQuery", request => (200, request.Body!.Contains("orderId")
            ? new object[] { new { document = FirebaseFixture.Doc("calls/c2", F(("callerPhone", "+375291112233"), ("direction", "OUTGOING"), ("status", "ANSWERED"), ("orderId", "40"), ("transcriptId", "t1"))) } }
            : new object[]
            {
                new { document = FirebaseFixture.Doc("calls/c1", F(("callerPhone", "+375331234567"), ("direction", "INCOMING"), ("status", "NOANSWER"))) },
                new { document = FirebaseFixture.Doc("calls/c2", F(("callerPhone", "+375291112233"), ("direction", "OUTGOING"), ("status", "ANSWERED"), ("orderId", "40"))) },
            }));
        f.Server.On("GET", Tenant + "/call_transcripts/t1", FirebaseFixture.Doc("tenants/tenant-1/call_transcripts/t1", F(("text", "Добрый день"), ("rude", true), ("riskFlags", new[] { "Обещание скидки" }))));
        var calls = new CallLogCoordinator(new FirestoreCallLogSource(f.Http, f.Options));

        var all = await calls.LoadAsync(session, null, null);
        Assert.Equal(2, all.Calls.Count);
        // The first request, the full load, mentions createdAt in its query body.
        Assert.Contains("\"createdAt\"", f.Server.Requests[0].Body);
        // Filtering runs on the loaded calls without a request. The digits 1234567 match only c1,
        // and only c1, the incoming unanswered call, counts as missed.
        Assert.Equal(["c1"], calls.Filter("1234567", null).Calls.Select(call => call.DocId));
        Assert.Equal(["c1"], calls.Filter(null, CallDirection.Missed).Calls.Select(call => call.DocId));
        var ofOrder = await calls.OfOrderAsync(session, 40);
        Assert.Equal("c2", Assert.Single(ofOrder.Calls).DocId);
        var transcript = await calls.TranscriptAsync(session, "t1");
        // The rude flag yields the first label, followed by the transcript's own risk flags.
        Assert.Equal(["Грубость", "Обещание скидки"], CallLogRules.Flags(transcript!));
        // The base URL's trailing slash is not doubled and the file name is percent-escaped, so a
        // b.wav becomes a%20b.wav.
        Assert.Equal("https://ats.test/api/recordings/a%20b.wav", CallLogRules.RecordingUrl("https://ats.test/", "a b.wav"));

        f.Server.Offline = true;
        // Offline, loading the log returns an error message and reading a transcript returns null.
        Assert.NotNull((await calls.LoadAsync(session, null, null)).ErrorMessage);
        Assert.Null(await calls.TranscriptAsync(session, "t1"));
    }

    [Fact]
    public async Task A_recording_is_downloaded_with_the_session_token()
    {
        using var f = new FirebaseFixture();
        // A string payload goes out unserialized, so the body is the raw text.
        f.Server.On("GET", "/api/recordings/a.wav", "RIFFdata");
        using var target = new MemoryStream();

        await new HttpRecordingDownloader(f.Http).DownloadAsync(f.Session(), "https://ats.test/api/recordings/a.wav", target, default);

        Assert.Equal("RIFFdata", System.Text.Encoding.UTF8.GetString(target.ToArray()));
        // The download carries the session's id token as a bearer header.
        Assert.Equal("Bearer id-token", f.Server.Requests[0].Authorization);
    }

    [Fact]
    public async Task Whisper_triggers_are_checked_and_alerts_filtered_by_severity()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // The whisper switch is read from a project-wide app_config document, outside the tenant.
        f.Server.On("GET", FirebaseFixture.Documents + "/app_config/whisper", FirebaseFixture.Doc("app_config/whisper", F(("enabled", true))));
        f.Server.On("GET", Tenant + "/transcription_triggers", new { documents = new[] { FirebaseFixture.Doc("transcription_triggers/w1", F(("word", "скидка"), ("severity", "high"))) } });
        // The stub returns both alerts for every query, so the differing results below come from
        // filtering after the query.
        f.Server.On("POST", Tenant + ":runQuery", new object[]
        {
            new { document = FirebaseFixture.Doc("trigger_alerts/a1", F(("triggerWord", "скидка"), ("severity", "high"))) },
            new { document = FirebaseFixture.Doc("trigger_alerts/a2", F(("triggerWord", "дорого"), ("severity", "low"))) },
        });
        var whisper = new WhisperCoordinator(new FirestoreWhisperSource(f.Http, f.Options));

        var view = await whisper.LoadAsync(session);
        Assert.True(view.Settings.Enabled);
        // A trigger counts as a duplicate when it matches an existing word after trimming and
        // ignoring case, whatever its severity.
        Assert.Equal("Такая фраза уже есть.", (await whisper.AddTriggerAsync(session, " Скидка ", TriggerSeverity.Low, view.Triggers)).ErrorMessage);
        Assert.Equal(["a1"], (await whisper.AlertsAsync(session, TriggerSeverity.High)).Select(alert => alert.Id));
        Assert.Equal(2, (await whisper.AlertsAsync(session, null)).Count);
    }

    /// <summary>
    /// The bot token is kept in a protected local file, and ids for queued messages share the
    /// watermark file in the outbox folder.
    /// </summary>
    private static TelegramCoordinator Telegram(FirebaseFixture f) => new(
        new FirestoreTelegramSettingsSource(f.Http, f.Options),
        new ProtectedTelegramTokenStore(f.Folder["telegram-token.v1"], f.Protector),
        f.Outbox,
        new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["outbox/id-watermark.txt"])));

    [Fact]
    public async Task Telegram_settings_keep_the_token_on_this_machine_and_a_queued_message_is_sent()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        f.Server.On("GET", Tenant + "/settings/1", FirebaseFixture.Doc("tenants/tenant-1/settings/1", F(("chatAdmins", "-100"), ("mailingEnabled", true))));
        // No project-wide Telegram config exists, so the token can only come from the local file.
        f.Server.On("GET", FirebaseFixture.Documents + "/app_config/telegram", new { error = new { status = "NOT_FOUND" } }, 404);
        f.Server.On("PATCH", "/v1/projects/*", new { });
        // The send route embeds the saved bot token in its path after bot, as Telegram Bot API
        // URLs do; any other token would get the unrouted 599.
        f.Server.On("POST", "/botsecret-token/sendMessage", new { ok = true });

        // A manager's save is refused.
        Assert.False((await Telegram(f).SaveAsync(f.SignedIn(UserRole.Manager), new TelegramSettings(BotToken: "x"))).Success);
        var saved = await Telegram(f).SaveAsync(session, new TelegramSettings(ChatAdmins: "-100", BotToken: "secret-token"));
        Assert.True(saved.Success);
        // The token file on disk does not contain the token in plain text.
        Assert.DoesNotContain("secret-token", File.ReadAllText(f.Folder["telegram-token.v1"]));
        var view = await Telegram(f).LoadAsync(session);
        // Loading reads the token back from the local file and reports that it did not come from
        // the server.
        Assert.Equal(("secret-token", false), (view.Settings.BotToken, view.TokenFromServer));

        Assert.True((await Telegram(f).EnqueueAsync(session, TelegramAudience.Admins, "Тест")).Success);
        var item = Assert.Single(await Telegram(f).PendingAsync(session));
        Assert.Equal(("Тест", false), (item.Text, item.IsDocument));
        // The sender posts chat_id taken from the admins chat setting, together with the queued
        // text.
        await new TelegramOutboxSender(f.Http, Telegram(f)).SendAsync(session, item.Operation, default);
        var sent = Assert.Single(f.Server.To("POST", "/sendMessage")).Json;
        Assert.Equal(("-100", "Тест"), (sent.GetProperty("chat_id").GetString(), sent.GetProperty("text").GetString()));

        // A rate limit is answered with 429; the message is kept for a later retry.
        f.Server.On("POST", "/botsecret-token/sendMessage", new { ok = false }, 429);
        // The newer 429 route replaces the earlier success, and the rate limit surfaces as a
        // transient send failure.
        var limited = await Assert.ThrowsAsync<OutboxSendException>(() => new TelegramOutboxSender(f.Http, Telegram(f)).SendAsync(session, item.Operation, default));
        Assert.Equal(OutboxFailureKind.Transient, limited.Kind);
    }

    [Fact]
    public async Task The_telegram_sender_refuses_without_a_token_and_a_missing_file_is_not_queued()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // Every project GET answers 404, so there are no settings and no server token, and this
        // fresh folder holds no local token.
        f.Server.On("GET", "/v1/projects/*", new { error = new { status = "NOT_FOUND" } }, 404);
        await Telegram(f).EnqueueAsync(session, TelegramAudience.Crew, "План");

        var queued = (await Telegram(f).PendingAsync(session))[0].Operation;
        // Sending without any token fails as permanent, not transient.
        var failure = await Assert.ThrowsAsync<OutboxSendException>(() => new TelegramOutboxSender(f.Http, Telegram(f)).SendAsync(session, queued, default));
        Assert.Equal(OutboxFailureKind.Permanent, failure.Kind);
        // A document whose file does not exist is refused when it is enqueued.
        Assert.False((await Telegram(f).EnqueueDocumentAsync(session, TelegramAudience.Admins, f.Folder["missing.pdf"], "a.pdf", null)).Success);
    }
}
