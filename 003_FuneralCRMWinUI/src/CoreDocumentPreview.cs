/*
 * Shows an HTML document in a dialog and loads it into a WebView2 through SafeHtmlPreview once the
 * dialog has opened. The primary button prints the view to a PDF file the user picks, and it keeps
 * the dialog open. When uploadPdf is given, an extra button prints the view to a PDF stream and
 * hands the bytes to that callback. The secondary button appears only when both orderId and
 * saveSignature are given; it closes the dialog and then opens the signature pad. Whichever way
 * the dialog ends, the preview is deleted in finally.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace FuneralCRM.WinUI;

/// <summary>
/// Shows a rendered document in the hardened in-app viewer (<see cref="SafeHtmlPreview"/>) with a
/// PDF export and, for an order document whose caller can store one, the client's signature or
/// the PDF sent to Telegram.
/// </summary>
internal static class CoreDocumentPreview
{
    public static async Task ShowAsync(
        XamlRoot root, string title, string html, string fileName, string? warning = null,
        string? orderId = null, Func<byte[], Task>? saveSignature = null, CancellationToken ct = default,
        Func<byte[], Task>? uploadPdf = null)
    {
        var view = new WebView2 { MinWidth = 720, MinHeight = 560 };
        var status = new TextBlock { Text = warning ?? "", TextWrapping = TextWrapping.Wrap };
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(status);
        content.Children.Add(view);
        // The Telegram button exists only when the caller supplies an upload callback.
        if (uploadPdf != null)
        {
            var send = new Button { Content = "Отправить в Telegram" };
            send.Click += async (_, _) =>
            {
                // The button is disabled during one upload so a second click cannot send the
                // document twice at once. The finally block re-enables it.
                send.IsEnabled = false;
                try
                {
                    // If the view has not been initialised yet, nothing is sent and the status
                    // text is left unchanged.
                    if (view.CoreWebView2 is null) return;
                    using var pdf = (await view.CoreWebView2.PrintToPdfStreamAsync(null)).AsStreamForRead();
                    using var bytes = new MemoryStream();
                    await pdf.CopyToAsync(bytes, ct);
                    await uploadPdf(bytes.ToArray());
                    status.Text = "Документ поставлен в очередь Telegram.";
                }
                catch (Exception error) { status.Text = "Документ не отправлен в Telegram."; UiDiagnostics.Write("CoreDocumentPreview telegram: " + error.GetType().Name); }
                finally { send.IsEnabled = true; }
            };
            // Inserting at index 1 places the button between the status line and the view.
            content.Children.Insert(1, send);
        }
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = content,
            PrimaryButtonText = "Сохранить PDF",
            SecondaryButtonText = orderId != null && saveSignature != null ? "Подпись заказчика" : "",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close,
        };
        var preview = new SafeHtmlPreview();
        // The HTML is loaded only after the dialog opens. A failure shows only in the status line,
        // and the dialog stays usable.
        dialog.Opened += async (_, _) =>
        {
            try { await preview.ShowAsync(view, html); }
            catch (Exception error) { status.Text = "Не удалось показать документ."; UiDiagnostics.Write("CoreDocumentPreview: " + error.GetType().Name); }
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The dialog stays open so the document can be saved more than once or signed after.
            args.Cancel = true;
            // The deferral keeps the button click pending until the PDF save finishes.
            var deferral = args.GetDeferral();
            // A cancelled picker returns false, and the status text stays as it was.
            try { status.Text = await SavePdfAsync(view, fileName) ? "PDF сохранён." : status.Text; }
            catch (Exception error) { status.Text = "PDF не сохранён."; UiDiagnostics.Write("CoreDocumentPreview pdf: " + error.GetType().Name); }
            finally { deferral.Complete(); }
        };
        try
        {
            // The signature is taken only after the dialog closed through the secondary button and
            // the token is not cancelled.
            if (await dialog.ShowAsync() == ContentDialogResult.Secondary && saveSignature != null && !ct.IsCancellationRequested)
            {
                var png = await CoreSignaturePad.ShowAsync(root);
                // A null result from the pad means no signature was given, so nothing is saved.
                if (png != null) await saveSignature(png);
            }
        }
        finally
        {
            // Runs even if the signature step throws, so the preview is always deleted.
            preview.Delete();
        }
    }

    private static async Task<bool> SavePdfAsync(WebView2 view, string fileName)
    {
        // In a desktop app the picker must be tied to a window handle, so without the main window
        // there is no save.
        var window = ((App)Microsoft.UI.Xaml.Application.Current).MainWindowInstance;
        if (window is null || view.CoreWebView2 is null) return false;
        var picker = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(fileName) };
        picker.FileTypeChoices.Add("PDF", [".pdf"]);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        var file = await picker.PickSaveFileAsync();
        // Returns false when the user cancels the picker or the print to PDF fails.
        return file != null && await view.CoreWebView2.PrintToPdfAsync(file.Path, null);
    }
}
