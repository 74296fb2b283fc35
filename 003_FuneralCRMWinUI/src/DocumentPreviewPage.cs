/*
 * Renders one business document for an order as HTML in a WebView2 control, then lets the user
 * print it, save it as a PDF or queue the PDF for Telegram. On navigation the page reads its
 * parameter and starts the WebView2 core. It then builds the HTML from a template plus stamp,
 * director signature, cached client signature and catalog service ids, and shows it through
 * _preview. Images are served from local folders through virtual host mappings on that same core,
 * so the core must exist before the HTML is built. Save and Send both print the page currently
 * displayed, and ShowFailure keeps the status text, failure bar and diagnostics log in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Documents;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Telegram;
using App = Microsoft.UI.Xaml.Application;

namespace FuneralCRM.WinUI;

/// <summary>
/// Screen form of a business document (PRD §4.4 and §17 — "предпросмотр").
///
/// The same HTML renderer produces the sheet a manager sees, the printout and
/// the file which is queued for Telegram, so the paper copy never has to
/// be rebuilt from memory.
/// </summary>
public sealed partial class DocumentPreviewPage : Page
{
    /// <summary>
    /// Set in OnNavigatedTo; the Save and Send handlers return early while it is null.
    /// </summary>
    private DocumentPreviewParameter? _parameter;
    /// <summary>
    /// Path of the last successful PDF save, read by the open-folder button; a failed save resets
    /// it to null and disables that button.
    /// </summary>
    private string? _savedPath;
    /// <summary>
    /// Maps a local folder to its virtual host name, ignoring case as Windows paths do, so each
    /// folder is mapped only once per page instance; the current count also numbers the next host.
    /// </summary>
    private readonly Dictionary<string, string> _imageHosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly SafeHtmlPreview _preview = new();
    /// <summary>
    /// Applied to all four sides by PrintAsync, so with the 8.27 by 11.69 inch page the printable
    /// area is about 7.6 by 11.02 inches.
    /// </summary>
    private const double PageMarginInches = 1.0 / 3.0;
    /// <summary>
    /// Shown when PrintToPdfAsync reports false or the print dialog throws, because those failures
    /// point at the Windows printing setup rather than at the document.
    /// </summary>
    private const string PrinterHint =
        "Проверьте: в Windows должен быть хотя бы один принтер "
            + "(Параметры → Bluetooth и устройства → Принтеры и сканеры — годится и «Microsoft Print to PDF»), "
            + "а служба «Диспетчер печати» — запущена.";
    /// <summary>
    /// Order matters: AudienceBox items are added in this order, so a selected index maps back to
    /// the same audience code in SendButton_Click.
    /// </summary>
    private static readonly string[] Audiences = { "ADMINS", "MANAGERS", "CREW", "WAREHOUSE" };

    public DocumentPreviewPage() => InitializeComponent();

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing or wrongly typed parameter leaves only the status message; nothing is rendered
        // and the action buttons are not enabled here.
        _parameter = e.Parameter as DocumentPreviewParameter;
        if (_parameter == null)
        {
            StateText.Text = "Документ недоступен.";
            return;
        }
        TitleText.Text = DocumentRenderer.Title(_parameter.Kind);
        StateText.Text = "Готовим документ...";

        foreach (var audience in Audiences)
        {
            AudienceBox.Items.Add(TelegramAudience.Title(audience));
        }
        // Preselecting index 0 means Send always has an audience unless the selection is cleared
        // later.
        AudienceBox.SelectedIndex = 0;

        try
        {
            // Must finish before BuildHtmlAsync, because LocalImageUrl returns null while
            // CoreWebView2 is null and the stamp and signatures would quietly drop out of the
            // sheet.
            await Preview.EnsureCoreWebView2Async();
            var html = await BuildHtmlAsync(_parameter);
            // Subscribed after the HTML is built and before it is shown, so the completion of this
            // very navigation reaches the handler.
            Preview.NavigationCompleted += Preview_NavigationCompleted;
            await _preview.ShowAsync(Preview, html);
        }
        catch (Exception exception)
        {
            // This is an async void override, so any failure in preparation is caught here and
            // shown rather than left to escape to the caller.
            ShowFailure("Не удалось подготовить документ", exception);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Preview HTML contains a client signature with order PII; the file only
        // exists while this screen is open so none of it lingers on disk.
        _preview.Delete();
    }

    private void Preview_NavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // The result of each completed navigation decides the page state, so a later failed
        // navigation turns the actions off again.
        if (args.IsSuccess)
        {
            FailureBar.IsOpen = false;
            StateText.Text = "Документ готов. Проверьте лист перед печатью.";
        }
        else
        {
            ShowFailure(
                "Документ отрисован с ошибкой",
                "Повторите через «Обновить» или откройте заказ заново.");
        }
        // Print, Save and Send stay usable only while the last navigation succeeded, which keeps
        // them from printing an empty or broken sheet.
        PrintButton.IsEnabled = args.IsSuccess;
        SaveButton.IsEnabled = args.IsSuccess;
        SendButton.IsEnabled = args.IsSuccess;
    }

    private async Task<string> BuildHtmlAsync(DocumentPreviewParameter parameter)
    {
        // Templates ship next to the application binaries; TemplateName picks the file for the
        // document kind.
        var templatesDirectory = Path.Combine(AppContext.BaseDirectory, "Assets", "Templates");
        var template = await File.ReadAllTextAsync(
            Path.Combine(templatesDirectory, DocumentRenderer.TemplateName(parameter.Kind)));
        var assets = await CompanyAssetsAsync(parameter, templatesDirectory);
        var serviceProductIds = await ServiceProductIdsAsync(parameter);

        // Every input is fixed before rendering, and the current time is passed in rather than
        // read by the renderer.
        return DocumentRenderer.Render(
            parameter.Kind,
            template,
            parameter.Snapshot.Order,
            parameter.Snapshot.Items,
            parameter.Snapshot.Contacts,
            serviceProductIds,
            assets,
            DateTimeOffset.Now);
    }

    private async Task<DocumentAssets> CompanyAssetsAsync(
        DocumentPreviewParameter parameter, string templatesDirectory)
    {
        var printing = ((FuneralCRM.WinUI.App)App.Current)
            .CreateDocumentSettingsCoordinator().Current();
        // Blank print settings drop every image, the client signature included, and start no asset
        // sync.
        if (printing.IsBlank) return new DocumentAssets(null, null, null);

        var coordinator = ((FuneralCRM.WinUI.App)App.Current).CreateCompanyAssetsCoordinator();
        // The cached files are used right away so the PDF, Telegram copy and
        // paper match; a refresh runs in the background (PRD §14.6, R1).
        var assets = coordinator.Cached();
        // With nothing cached the render waits for a sync so the first document still gets its
        // images; otherwise the cached files are used at once.
        if (assets.StampPath == null && assets.SignaturePath == null)
        {
            assets = await coordinator.SyncAsync(parameter.Session, CancellationToken.None);
        }
        else
        {
            // Not awaited: the result is discarded and this render keeps the cached paths.
            _ = coordinator.SyncAsync(parameter.Session, CancellationToken.None);
        }
        // The bundled stamp.png in the templates folder is only a fallback for when the synced
        // assets carry no stamp path.
        var bundledStamp = Path.Combine(templatesDirectory, "stamp.png");
        var stampFile = assets.StampPath
            ?? (File.Exists(bundledStamp) ? bundledStamp : null);
        // Each setting gates its own image: for example Stamp off and DirectorSignature on yields
        // a null stamp URL and a signature URL.
        string? stamp = printing.Stamp ? stampFile : null;
        string? signature = printing.DirectorSignature ? assets.SignaturePath : null;
        var stampUrl = LocalImageUrl(stamp);
        var signatureUrl = LocalImageUrl(signature);
        // Client's signature from CRM; cached to disk so a paper reprint later
        // can still use it (PRD §14.6).
        var clientFile = await CachedClientSignatureAsync(parameter);
        return new DocumentAssets(stampUrl, signatureUrl, LocalImageUrl(clientFile));
    }

    /// <summary>Downloads the CRM signature once and keeps it under the user's
    /// data folder, keyed by order, so later prints stay consistent.</summary>
    private static async Task<string?> CachedClientSignatureAsync(DocumentPreviewParameter parameter)
    {
        var url = parameter.Snapshot.Order.ClientSignatureUrl;
        // No URL means no client image, and nothing is downloaded or written.
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FuneralCRM",
                "signatures");
            Directory.CreateDirectory(folder);
            // One file per order id, for example order 42 becomes signatures\42.png, so every
            // later print of that order reuses it.
            var path = Path.Combine(
                folder,
                parameter.Snapshot.Order.Id.ToString(CultureInfo.InvariantCulture) + ".png");
            // A zero-length file counts as missing and is downloaded again.
            if (File.Exists(path) && new FileInfo(path).Length > 0)
            {
                return path;
            }
            // The download lands in a side file first, so an interrupted transfer never leaves a
            // partial .png that the size check above would accept.
            var temporary = path + ".download";
            try
            {
                // The using block closes the stream before File.Move, since the file has to be
                // closed before it is moved.
                await using (var destination = File.Create(temporary))
                {
                    await ((FuneralCRM.WinUI.App)App.Current).CreateRecordingDownloader()
                        .DownloadAsync(
                            parameter.Session, url, destination, CancellationToken.None);
                }
                File.Move(temporary, path, overwrite: true);
                return path;
            }
            catch
            {
                // Removes the partial download, then rethrows to the outer catch, which logs it
                // and returns null.
                if (File.Exists(temporary)) File.Delete(temporary);
                throw;
            }
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write(
                "DocumentPreviewPage client signature: " + exception.GetType().Name + ": " + exception.Message);
            return null; // keep the visual signature field rather than stopping
        }
    }

    /// <summary>
    /// Exposes a local folder to the preview. WebView2 may block file:// image
    /// access, so a virtual host mapping keeps the sheet identical to the file.
    /// </summary>
    private string? LocalImageUrl(string? path)
    {
        if (path == null)
        {
            return null;
        }
        // The folder becomes the root served by the virtual host and the file name becomes the URL
        // path.
        var folder = Path.GetDirectoryName(path);
        var name = Path.GetFileName(path);
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(name))
        {
            return null;
        }
        var core = Preview.CoreWebView2;
        if (core == null)
        {
            return null;
        }
        // Repeated paths in the same folder reuse one host: the first folder becomes
        // assets0.funeralcrm.local, the next assets1.funeralcrm.local.
        if (!_imageHosts.TryGetValue(folder, out var host))
        {
            host = "assets" + _imageHosts.Count + ".funeralcrm.local";
            core.SetVirtualHostNameToFolderMapping(
                host, folder, CoreWebView2HostResourceAccessKind.Allow);
            _imageHosts[folder] = host;
        }
        // EscapeDataString encodes spaces and non-ASCII characters, so "my stamp.png" becomes
        // my%20stamp.png in the URL.
        return "https://" + host + "/" + Uri.EscapeDataString(name);
    }

    private static async Task<IReadOnlySet<long>> ServiceProductIdsAsync(DocumentPreviewParameter parameter)
    {
        try
        {
            // Loads the whole catalog on every render and keeps only the ids whose category the
            // catalog rules call services.
            var products = await ((FuneralCRM.WinUI.App)App.Current)
                .CreateCatalogCoordinator().LoadAsync(parameter.Session);
            // Resolved through the catalog rules rather than a fixed category id.
            return products.Snapshot.Products
                .Where(product => CatalogRules.IsServices(product.CategoryId))
                .Select(product => product.Id)
                .ToHashSet();
        }
        catch (Exception lookupFailure)
        {
            // An unknown section is still a valid render: no line is treated
            // as a service.
            UiDiagnostics.Write(
                "DocumentPreviewPage catalog lookup failed: " + lookupFailure.GetType().Name);
            return new HashSet<long>();
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_parameter == null)
        {
            return;
        }
        // Disabled while saving so clicks cannot overlap; the finally block turns it back on
        // whatever the outcome.
        SaveButton.IsEnabled = false;
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "FuneralCRM",
                "Документы");
            // Each save gets a fresh GUID folder under the order's storage key, so saving twice
            // never overwrites an earlier PDF with the same file name.
            folder = Path.Combine(
                folder,
                OrderDisplayLabel.StorageKey(_parameter.Snapshot.Order.Id.ToString(CultureInfo.InvariantCulture)),
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, DocumentRenderer.FileName(_parameter.Kind, _parameter.Snapshot.Order));
            // Prints the page as currently shown, so the file matches the screen.
            var saved = await PrintAsync(path);
            _savedPath = saved ? path : null;
            OpenFolderButton.IsEnabled = saved;
            if (saved)
            {
                FailureBar.IsOpen = false;
                StateText.Text = "Сохранено: " + path;
            }
            else
            {
                // A false result from PrintAsync is treated as a printing-setup problem, while a
                // thrown exception shows its own message below.
                ShowFailure("Не удалось сохранить PDF", PrinterHint);
            }
            UiDiagnostics.Write($"DocumentPreviewPage saved={saved} kind={_parameter.Kind}");
        }
        catch (Exception exception)
        {
            ShowFailure("Не удалось сохранить PDF", exception);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// PRD §17 — «Передача в Telegram: печать». The rendered PDF is reserved
    /// as a file and queued; nothing lands in Telegram until the outbox
    /// dispatches it.
    /// </summary>
    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_parameter == null)
        {
            return;
        }

        SendButton.IsEnabled = false;
        try
        {
            // The reserved file is deleted on every failure before queueing; once queued it is
            // left for the outbox.
            var path = TelegramFiles.Reserve(".pdf");
            var rendered = await PrintAsync(path);
            if (!rendered)
            {
                TryDelete(path);
                ShowFailure("Не удалось подготовить файл для отправки", PrinterHint);
                return;
            }
            // Clamp turns SelectedIndex -1 (nothing selected) into 0, so the first audience is
            // used rather than an out-of-range index.
            var audience = Audiences[Math.Clamp(AudienceBox.SelectedIndex, 0, Audiences.Length - 1)];
            var coordinator = ((FuneralCRM.WinUI.App)App.Current).CreateTelegramCoordinator();
            var order = _parameter.Snapshot.Order;
            var queued = await coordinator.EnqueueDocumentAsync(
                _parameter.Session,
                audience,
                path,
                DocumentRenderer.FileName(_parameter.Kind, order),
                DocumentRenderer.Title(_parameter.Kind) + " " + OrderDisplayLabel.Format(order.CreatedAt, order.DeceasedName));
            // A failed enqueue removes the PDF so no orphan file stays behind.
            if (!queued.Success)
            {
                TryDelete(path);
                ShowFailure("Не удалось поставить документ в очередь", queued.ErrorMessage);
                return;
            }
            // Best effort right away.
            ((FuneralCRM.WinUI.App)App.Current).OutboxDispatcher.Kick();
            FailureBar.IsOpen = false;
            // The status says the document is being sent, since delivery happens later through the
            // outbox dispatcher.
            StateText.Text = "Документ отправляется: " + TelegramAudience.Title(audience);
            UiDiagnostics.Write($"DocumentPreviewPage queued {_parameter.Kind} for {audience}");
        }
        catch (Exception exception)
        {
            ShowFailure("Не удалось отправить документ", exception);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private async Task<bool> PrintAsync(string path)
    {
        // A missing core returns false, which callers report with the printer hint.
        if (Preview.CoreWebView2 == null)
        {
            return false;
        }
        // Page size and margins are in inches; scale 1.0 keeps the sheet at its on-screen layout.
        var settings = Preview.CoreWebView2.Environment.CreatePrintSettings();
        settings.PageWidth = 8.27;
        settings.PageHeight = 11.69;
        settings.MarginTop = PageMarginInches;
        settings.MarginBottom = PageMarginInches;
        settings.MarginLeft = PageMarginInches;
        settings.MarginRight = PageMarginInches;
        settings.ScaleFactor = 1.0;
        // Backgrounds are printed so shaded parts of the template survive, and the browser's own
        // header and footer are left out.
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        return await Preview.CoreWebView2.PrintToPdfAsync(path, settings);
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var core = Preview.CoreWebView2;
        if (core == null)
        {
            ShowFailure("Документ ещё не готов", "Подождите, пока лист отрисуется, и повторите.");
            return;
        }
        try
        {
            // The Browser kind opens WebView2's own print preview dialog with the rendered sheet.
            core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            FailureBar.IsOpen = false;
            StateText.Text = "Окно печати открыто — выберите принтер и нажмите «Печать».";
        }
        catch (Exception exception)
        {
            ShowFailure("Не удалось открыть окно печати", PrinterHint + " (" + exception.GetType().Name + ": " + exception.Message + ")");
        }
    }

    private void ShowFailure(string title, Exception exception)
    {
        // Shows the exception type and message only.
        ShowFailure(title, exception.GetType().Name + ": " + exception.Message);
    }

    private void ShowFailure(string title, string? detail)
    {
        FailureBar.Title = title;
        // A null or blank detail shows an empty message while the title still appears.
        FailureBar.Message = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail;
        FailureBar.IsOpen = true;
        StateText.Text = title + ".";
        UiDiagnostics.Write("DocumentPreviewPage failure: " + title + ": " + detail);
    }

    /// <summary>
    /// Cleanup failures are only logged, so they never replace the failure message the user is
    /// already seeing.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write("DocumentPreviewPage cleanup failed: " + exception.GetType().Name);
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_savedPath == null)
        {
            return;
        }
        // "/select," with the quoted path opens Explorer with the saved file highlighted; the
        // quotes keep paths with spaces intact.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _savedPath + "\"")
        {
            UseShellExecute = true,
        });
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // The page does not navigate back itself; whoever hosts it handles BackRequested.
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>What the user picked, sent to the preview screen.</summary>
public sealed class DocumentPreviewParameter
{
    public DocumentPreviewParameter(
        FuneralCRM.Application.Authentication.AuthSession session,
        OrderDetailsSnapshot snapshot,
        DocumentKind kind)
    {
        Session = session;
        Snapshot = snapshot;
        Kind = kind;
    }

    public FuneralCRM.Application.Authentication.AuthSession Session { get; }
    public OrderDetailsSnapshot Snapshot { get; }
    public DocumentKind Kind { get; }

    /// <summary>
    /// Combines the document title with the order number, for example title + " №42" for order 42.
    /// </summary>
    public string DisplayName => DocumentRenderer.Title(Kind) + " №"
        + Snapshot.Order.Id.ToString(CultureInfo.InvariantCulture);
}
