/*
 * Builds the WinUI card for one call in the call log: a bordered panel with a title, a muted
 * detail line, an optional caller phone, an optional quality-analysis block and an optional
 * recording player. Build assembles the card and hands off to Analysis and Recording, whose click
 * handlers fetch data only when the user asks for it. A transcript is requested through the
 * coordinator and kept in the card once loaded. A recording is downloaded into a per-user cache
 * folder and reused while the cached file is non-empty.
 */
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Time;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace FuneralCRM.WinUI;

internal static class CallRowFactory
{
    /// <summary>
    /// Throws on a null call, session or coordinator; recordingsBaseUrl is not checked here but
    /// passed on to CallLogRules.RecordingUrl, and a null result there gives a notice instead of a
    /// player.
    /// </summary>
    public static Border Build(CallRecord call, AuthSession session, string recordingsBaseUrl, CallLogCoordinator coordinator)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(coordinator);
        var direction = CallLogRules.DirectionOf(call);
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = CallLogRules.Title(call), FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        // The parts are joined with " · ", so a call of 0 seconds with no AnsweredBy shows just
        // direction, status and business-time timestamp, for example "… · … · 05.03.2024 14:30".
        var details = new List<string>
        {
            CallLogRules.DirectionLabel(direction),
            CallLogRules.StatusLabel(call.RawStatus),
            BusinessTime.ToBusiness(call.CreatedAt).ToString("dd.MM.yyyy HH:mm")
        };
        if (call.DurationSec > 0) details.Add("длительность " + CallLogRules.Duration(call.DurationSec));
        if (!string.IsNullOrWhiteSpace(call.AnsweredBy)) details.Add("ответил: " + call.AnsweredBy);
        // Missed calls get ErrorBrush on this line; every other direction gets MutedBrush.
        panel.Children.Add(new TextBlock { Text = string.Join(" · ", details), Style = Style("BodyMutedTextStyle"),
            TextWrapping = TextWrapping.Wrap, Foreground = direction is CallDirection.Missed ? Brush("ErrorBrush") : Brush("MutedBrush") });
        // The phone gets its own line only when both the phone and the client name are present.
        if (!string.IsNullOrWhiteSpace(call.CallerPhone) && !string.IsNullOrWhiteSpace(call.ClientName))
            panel.Children.Add(new TextBlock { Text = call.CallerPhone, Style = Style("BodyMutedTextStyle") });
        if (CallLogRules.HasAnalysis(call)) panel.Children.Add(Analysis(call, session, coordinator));
        var recording = Recording(call, session, recordingsBaseUrl);
        if (recording is not null) panel.Children.Add(recording);
        return new Border
        {
            Child = panel, Padding = new Thickness(16), CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Colors.White), BorderBrush = Brush("BorderBrush"), BorderThickness = new Thickness(1)
        };
    }

    private static StackPanel Analysis(CallRecord call, AuthSession session, CallLogCoordinator coordinator)
    {
        var panel = new StackPanel { Spacing = 6 };
        // The grade turns red when NeedsReview is set or the grade is 2 or lower: 4/5 without
        // review uses PrimaryBrush, 2/5 or 5/5 with review uses ErrorBrush.
        if (call.QualityScore is { } grade)
            panel.Children.Add(new TextBlock
            {
                Text = $"Оценка разговора: {grade}/5" + (call.NeedsReview ? " · нужен разбор" : string.Empty),
                FontWeight = FontWeights.SemiBold, Foreground = call.NeedsReview || grade <= 2 ? Brush("ErrorBrush") : Brush("PrimaryBrush")
            });
        if (!string.IsNullOrWhiteSpace(call.QualitySummary))
            panel.Children.Add(new TextBlock { Text = call.QualitySummary, TextWrapping = TextWrapping.Wrap, Style = Style("BodyMutedTextStyle") });
        // Without a transcript id the block holds only the score and summary, with no toggle.
        if (string.IsNullOrWhiteSpace(call.TranscriptId)) return panel;
        var details = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
        var toggle = new Button { Content = "Показать расшифровку" };
        // Captured by the click handler and shared across clicks, so after one completed load,
        // later clicks only show or hide the already-filled panel.
        var loaded = false;
        toggle.Click += async (_, _) =>
        {
            if (details.Visibility == Visibility.Visible)
            {
                details.Visibility = Visibility.Collapsed;
                toggle.Content = "Показать расшифровку";
                return;
            }
            details.Visibility = Visibility.Visible;
            toggle.Content = "Скрыть расшифровку";
            if (loaded) return;
            // Disabling the button while the request runs keeps a second click from starting
            // another load or hiding the panel mid-load.
            toggle.IsEnabled = false;
            details.Children.Add(new TextBlock { Text = "Загружаю разбор...", Style = Style("BodyMutedTextStyle") });
            // A null transcript falls back to the stored preview or a fixed notice, and loaded is
            // still set, so that outcome is not requested again.
            var transcript = await coordinator.TranscriptAsync(session, call.TranscriptId!);
            details.Children.Clear();
            loaded = true;
            toggle.IsEnabled = true;
            if (transcript is null)
                details.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(call.TranscriptPreview) ? "Расшифровка пока недоступна." : call.TranscriptPreview,
                    TextWrapping = TextWrapping.Wrap,
                    Style = Style("BodyMutedTextStyle")
                });
            else
                Fill(details, transcript);
        };
        panel.Children.Add(toggle);
        panel.Children.Add(details);
        return panel;
    }

    /// <summary>
    /// Adds the quality label, the flags in ErrorBrush, the three list sections and finally the
    /// full transcript text as selectable text, each part only when it has content.
    /// </summary>
    private static void Fill(StackPanel details, CallTranscript transcript)
    {
        if (!string.IsNullOrWhiteSpace(transcript.QualityLabel))
            details.Children.Add(new TextBlock
            {
                Text = transcript.QualityLabel, FontWeight = FontWeights.SemiBold
            });
        var flags = CallLogRules.Flags(transcript);
        if (flags is not null && flags.Count > 0)
            details.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", flags), Foreground = Brush("ErrorBrush"), TextWrapping = TextWrapping.Wrap
            });
        Section(details, "Проблемные фразы", transcript.BadPhrases);
        Section(details, "Ошибки менеджера", transcript.ManagerMistakes);
        Section(details, "Рекомендации", transcript.Recommendations);
        if (!string.IsNullOrWhiteSpace(transcript.Text))
        {
            details.Children.Add(new TextBlock { Text = "Расшифровка", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
            details.Children.Add(new TextBlock { Text = transcript.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        }
    }

    /// <summary>
    /// A null or empty list adds nothing, not even the heading; otherwise each item becomes its own
    /// bulleted line.
    /// </summary>
    private static void Section(StackPanel details, string title, IReadOnlyList<string>? items)
    {
        if (items is null || items.Count == 0) return;
        details.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        foreach (var item in items)
            details.Children.Add(new TextBlock { Text = "• " + item, TextWrapping = TextWrapping.Wrap, Style = Style("BodyMutedTextStyle") });
    }

    /// <summary>
    /// Returns null when the call has no recording file, so Build adds nothing; returns a notice
    /// when no URL can be built from the base address; otherwise returns a play button with a
    /// status line.
    /// </summary>
    private static UIElement? Recording(CallRecord call, AuthSession session, string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(call.RecordingFile)) return null;
        var url = CallLogRules.RecordingUrl(baseUrl, call.RecordingFile);
        if (url is null)
            return new TextBlock
            {
                Text = "Запись есть, но адрес сервера АТС не задан — открыть её нечем.",
                Style = Style("BodyMutedTextStyle"), TextWrapping = TextWrapping.Wrap
            };
        var panel = new StackPanel { Spacing = 6 };
        var play = new Button { Content = "Прослушать запись" };
        var state = new TextBlock { Style = Style("BodyMutedTextStyle"), TextWrapping = TextWrapping.Wrap };
        play.Click += async (_, _) =>
        {
            play.IsEnabled = false;
            state.Text = "Загрузка записи...";
            try
            {
                // On success the button is hidden and a player with transport controls is
                // appended, autoplaying from the local cached file. On any exception the button is
                // re-enabled so the user can retry, and the exception type and message go to
                // diagnostics.
                var cached = await CachedRecordingAsync(session, url, call.RecordingFile!);
                play.Visibility = Visibility.Collapsed;
                state.Text = string.Empty;
                panel.Children.Add(new MediaPlayerElement
                {
                    Source = MediaSource.CreateFromUri(new Uri(cached)),
                    AreTransportControlsEnabled = true,
                    AutoPlay = true,
                    Height = 60
                });
            }
            catch (Exception exception)
            {
                state.Text = "Не удалось получить запись. Возможно, она уже удалена по сроку хранения.";
                play.IsEnabled = true;
                UiDiagnostics.Write("recording download failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        };
        panel.Children.Add(play);
        panel.Children.Add(state);
        return panel;
    }

    /// <summary>
    /// Cached files live under LocalApplicationData\FuneralCRM\recordings, named by
    /// CallLogRules.CacheFileName. An existing file longer than zero bytes is returned without any
    /// download; a zero-length file counts as missing.
    /// </summary>
    private static async Task<string> CachedRecordingAsync(AuthSession session, string url, string file)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FuneralCRM", "recordings");
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, CallLogRules.CacheFileName(file));
        if (File.Exists(destination) && new FileInfo(destination).Length > 0) return destination;
        // The download is written to a ".download" side file and moved over the destination only
        // after it completes, so a partial download never sits under the cached name.
        var temporary = destination + ".download";
        try
        {
            // The using block closes the stream before File.Move runs, so the finished file is no
            // longer held open when it is moved.
            await using (var local = File.Create(temporary))
            {
                var downloader = ((App)Microsoft.UI.Xaml.Application.Current).CreateRecordingDownloader();
                await downloader.DownloadAsync(session, url, local, CancellationToken.None);
            }
            File.Move(temporary, destination, true);
            return destination;
        }
        catch
        {
            // Any failure removes the partial file and rethrows, which leaves the caller's catch
            // to show the retry message.
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
    }

    /// <summary>
    /// Resources are looked up by key in the application resources, and the cast fails if the entry
    /// is not of the expected type.
    /// </summary>
    private static Style Style(string key) => (Style)Microsoft.UI.Xaml.Application.Current.Resources[key];
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
