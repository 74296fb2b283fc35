/*
 * Shows a modal dialog where the user picks a cemetery location on a map hosted in WebView2, and
 * returns the confirmed point or null. When the dialog opens, a browser environment is created in
 * a per-user data folder and the browser is locked down. The map HTML from CoreCemeteryMap is then
 * loaded; its web messages update the selection and enable the primary button. A shared alive flag
 * and the cancellation token stop late callbacks from touching the UI after the dialog closes.
 */
using FuneralCRM.Application.CoreApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;

namespace FuneralCRM.WinUI;

internal static class CoreCemeteryMapDialog
{
    public static async Task<CoreCemeteryPoint?> ShowAsync(
        XamlRoot root,
        CoreCemeteryPoint? initial,
        CancellationToken ct,
        string? browserDataRoot = null)
    {
        var browser = new WebView2 { Height = 420, MinWidth = 240 };
        var note = new TextBlock
        {
            Text = "Выберите точку карты. При отсутствии карты координаты можно ввести в форме.",
            TextWrapping = TextWrapping.Wrap,
        };
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(note);
        content.Children.Add(browser);
        content.Children.Add(new HyperlinkButton
        {
            Content = "© OpenStreetMap contributors — условия использования",
            NavigateUri = new Uri("https://www.openstreetmap.org/copyright"),
        });
        var dialog = new ContentDialog
        {
            Title = "Точка кладбища",
            Content = content,
            PrimaryButtonText = "Использовать точку",
            CloseButtonText = "Назад",
            IsPrimaryButtonEnabled = initial is not null,
            XamlRoot = root,
        };
        // Starting from the initial point lets the user confirm it without clicking the map.
        CoreCemeteryPoint? selected = initial;
        var alive = true;
        var dispatcher = browser.DispatcherQueue;
        // Cancellation can fire on any thread, so it is marshalled onto the UI dispatcher, and the
        // registration is disposed when the method exits.
        using var registration = ct.Register(() => dispatcher.TryEnqueue(() => { alive = false; dialog.Hide(); }));
        dialog.Opened += async (_, _) =>
        {
            try
            {
                var dataRoot = browserDataRoot ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalneNia", "map-webview2");
                Directory.CreateDirectory(dataRoot);
                var env = await CoreWebView2Environment.CreateWithOptionsAsync(null, Path.GetFullPath(dataRoot), new CoreWebView2EnvironmentOptions());
                // The await can finish after the dialog has closed or been cancelled, so the flag
                // and token are checked again before the browser is used.
                if (!alive || ct.IsCancellationRequested)
                {
                    return;
                }
                await browser.EnsureCoreWebView2Async(env);
                if (!alive || ct.IsCancellationRequested)
                {
                    return;
                }
                var core = browser.CoreWebView2;
                var html = CoreCemeteryMap.Html(initial);
                var localDocument = CoreCemeteryMap.LocalDocumentUri(html);
                core.Settings.UserAgent = "TalneNia (+https://memorial-desk.example; contact: support@memorial-desk.example) " + core.Settings.UserAgent;
                core.Settings.IsWebMessageEnabled = true;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
                core.NewWindowRequested += (_, e) => e.Handled = true;
                core.NavigationStarting += (_, e) =>
                {
                    // Only the local map document built above may load; any other navigation is
                    // cancelled.
                    if (!CoreCemeteryMap.IsLocalDocumentUri(e.Uri, localDocument))
                    {
                        e.Cancel = true;
                    }
                };
                core.WebMessageReceived += (_, e) =>
                {
                    // Messages that arrive once the dialog is closing, or that come from any other
                    // page, are ignored.
                    if (!alive || ct.IsCancellationRequested || !CoreCemeteryMap.IsLocalDocumentUri(e.Source, localDocument))
                    {
                        return;
                    }
                    try
                    {
                        selected = CoreCemeteryMap.ParseMessage(e.WebMessageAsJson);
                        note.Text = $"Выбрана точка: {selected.Value.Latitude:F6}, {selected.Value.Longitude:F6}";
                        dialog.IsPrimaryButtonEnabled = true;
                    }
                    catch (CoreApiException)
                    {
                        // A malformed message keeps the previous selection and button state; only
                        // the note changes.
                        note.Text = "Не удалось прочитать точку карты.";
                    }
                };
                core.NavigateToString(html);
            }
            catch (Exception)
            {
                // A failure to create the environment or to navigate is reported only while the
                // dialog is still open.
                if (alive)
                {
                    note.Text = "Карта недоступна. Закройте окно и введите координаты вручную.";
                }
            }
        };
        try
        {
            var result = await dialog.ShowAsync();
            // If the token was cancelled, the Hide call made by the registration ends in an
            // OperationCanceledException rather than a null result.
            ct.ThrowIfCancellationRequested();
            return result == ContentDialogResult.Primary ? selected : null;
        }
        finally
        {
            // Clearing the flag before Close makes any pending callback return instead of using
            // the closed browser.
            alive = false;
            browser.Close();
        }
    }
}
