/*
 * Builds a report sheet for a period, shows it in WebView2, and prints it, saves it as an A4 PDF
 * or queues that PDF for sending to a chosen recipient list. On navigation the HTML is rendered
 * from the parameter's metrics and handed to the preview helper once the WebView2 core exists. The
 * navigation-completed handler enables print, save and send only when the sheet loaded
 * successfully. Save and send both go through PrintAsync: save writes into a folder under
 * Documents, while send writes to a reserved file and enqueues it with the Telegram coordinator.
 * The parameter and the last saved path are shared between handlers.
 */
using System.Diagnostics;
using FuneralCRM.Domain.Documents;
using FuneralCRM.Domain.Telegram;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;

namespace FuneralCRM.WinUI;

/// <summary>
/// Отчётный лист за период: рендер в WebView2, печать, сохранение в PDF (A4) и постановка PDF
/// в очередь отправки по выбранному списку получателей.
/// </summary>
public sealed partial class ReportPreviewPage : Page
{
    /// <summary>Списки получателей отправки.</summary>
    private static readonly string[] Audiences =
        ["ADMINS", "MANAGERS", "CREW", "WAREHOUSE"];

    /// <summary>
    /// Holds the content shown in the WebView2; it is deleted each time the page is left.
    /// </summary>
    private readonly SafeHtmlPreview _preview = new();

    private ReportPreviewParameter? _parameter;
    /// <summary>
    /// Set only after a successful save and cleared after a failed one. The open-folder action
    /// reads it.
    /// </summary>
    private string? _savedPath;
    /// <summary>
    /// Shown when the print dialog cannot open or printing to PDF returns false.
    /// </summary>
    private const string PrinterHint =
        "Проверьте: в Windows должен быть хотя бы один принтер (Параметры → Bluetooth и устройства → "
        + "Принтеры и сканеры — годится и «Microsoft Print to PDF»), а служба «Диспетчер печати» — запущена.";

    // Поля страницы — треть дюйма со всех сторон.
    private const double PageMarginInches = 0.3333333333333333;

    public ReportPreviewPage() => InitializeComponent();

    /// <summary>Вернуться в журнал звонков.</summary>
    public event EventHandler? BackRequested;

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _preview.Delete();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _parameter = e.Parameter as ReportPreviewParameter;

        if (_parameter is null)
        {
            StateText.Text = "Отчёт недоступен.";
            return;
        }

        // Items are added in the same order as Audiences, so the box's selected index maps back to
        // a list name when sending.
        foreach (var audience in Audiences)
        {
            AudienceBox.Items.Add(TelegramAudience.Title(audience));
        }
        AudienceBox.SelectedIndex = 0;
        StateText.Text = "Готовим отчёт...";

        try
        {
            // The current time is passed as the generation moment shown in the report.
            var content = ReportDocument.Render(
                _parameter.Metrics,
                _parameter.From,
                _parameter.To,
                _parameter.LeadsNote,
                DateTimeOffset.Now);
            // The core must exist before the handler is attached and content is shown. Print and
            // PDF actions read Preview.CoreWebView2 and treat null as not ready.
            await Preview.EnsureCoreWebView2Async();
            Preview.NavigationCompleted += Preview_NavigationCompleted;
            await _preview.ShowAsync(Preview, content);
        }
        catch (Exception exception)
        {
            ShowFailure("Не удалось подготовить отчёт", exception);
        }
    }

    private void Preview_NavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (args.IsSuccess)
        {
            FailureBar.IsOpen = false;
            // The `!` holds because the handler is attached only after the null check on the
            // parameter in OnNavigatedTo.
            StateText.Text = "Период: " + ReportDocument.PeriodTitle(
                _parameter!.From,
                _parameter.To);
        }
        else
        {
            ShowFailure("Отчёт отрисован с ошибкой", "Повторите через «Обновить» или откройте отчёт заново.");
        }

        // Действия с документом доступны только для полностью загруженного листа: печатать или сохранять
        // недогруженный лист — значит отдать пользователю пустую страницу.
        PrintButton.IsEnabled = args.IsSuccess;
        SaveButton.IsEnabled = args.IsSuccess;
        SendButton.IsEnabled = args.IsSuccess;
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var core = Preview.CoreWebView2;
        if (core is null)
        {
            ShowFailure("Отчёт ещё не готов", "Подождите, пока лист отрисуется, и повторите.");
            return;
        }

        try
        {
            // The browser-style print dialog lets the user pick any installed printer; exceptions
            // here usually mean no printer or no print spooler.
            core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            FailureBar.IsOpen = false;
            StateText.Text = "Окно печати открыто — выберите принтер и нажмите «Печать».";
        }
        catch (Exception exception)
        {
            ShowFailure("Не удалось открыть окно печати", $"{PrinterHint} ({exception.GetType().Name}: {exception.Message})");
        }
    }

    private void ShowFailure(string title, Exception exception) =>
        ShowFailure(title, exception.GetType().Name + ": " + exception.Message);

    private void ShowFailure(string title, string detail)
    {
        FailureBar.Title = title;
        // A blank detail leaves the message empty; the title still appears in the bar and the
        // state line and is written to diagnostics.
        FailureBar.Message = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail;
        FailureBar.IsOpen = true;
        StateText.Text = title + ".";
        UiDiagnostics.Write("ReportPreviewPage failure: " + title + ": " + detail);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_parameter is null)
        {
            return;
        }

        SaveButton.IsEnabled = false;
        try
        {
            // For example, a report ends up at Documents\FuneralCRM\Отчёты\ followed by the period
            // file name; CreateDirectory does nothing if the folder already exists.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FuneralCRM", "Отчёты");
            Directory.CreateDirectory(folder);

            var path = Path.Combine(folder, ReportDocument.FileName(_parameter.From, _parameter.To));

            var saved = await PrintAsync(path);
            // A failed save clears the remembered path and disables opening the folder, so the
            // button never points at a missing file.
            _savedPath = saved ? path : null;
            OpenFolderButton.IsEnabled = saved;

            if (saved)
            {
                FailureBar.IsOpen = false;
                StateText.Text = "Сохранено: " + path;
            }
            else
            {
                ShowFailure("Не удалось сохранить PDF", PrinterHint);
            }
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

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_parameter is null)
        {
            return;
        }

        SendButton.IsEnabled = false;
        try
        {
            // The reserved file is deleted when the PDF cannot be produced or the enqueue fails.
            // After a successful enqueue it is left in place for the queued entry that refers to
            // it.
            var path = TelegramFiles.Reserve(".pdf");
            if (!await PrintAsync(path))
            {
                TryDelete(path);
                ShowFailure("Не удалось подготовить файл для отправки", PrinterHint);
                return;
            }

            // Clamp keeps the index inside the array; for example, SelectedIndex -1 (nothing
            // selected) becomes 0 and sends to ADMINS.
            var index = Math.Clamp(AudienceBox.SelectedIndex, 0, Audiences.Length - 1);
            var audience = Audiences[index];
            // The display file name and caption come from the period, just as for the saved PDF.
            var result = await ((App)Microsoft.UI.Xaml.Application.Current).CreateTelegramCoordinator()
                .EnqueueDocumentAsync(
                    _parameter.Session,
                    audience,
                    path,
                    ReportDocument.FileName(_parameter.From, _parameter.To),
                    ReportDocument.Caption(_parameter.From, _parameter.To),
                    null);
            if (!result.Success)
            {
                TryDelete(path);
                ShowFailure("Не удалось поставить отчёт в очередь", result.ErrorMessage);
                return;
            }

            ((App)Microsoft.UI.Xaml.Application.Current).OutboxDispatcher.Kick();
            FailureBar.IsOpen = false;
            StateText.Text = "Отчёт отправляется: " + TelegramAudience.Title(audience);
            UiDiagnostics.Write("ReportPreviewPage queued report for " + audience);
        }
        catch (Exception exception)
        {
            ShowFailure("Не удалось отправить отчёт", exception);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Сохраняет лист в PDF формата A4. Возвращает false, если лист ещё не готов или печать в PDF не удалась.
    /// </summary>
    private async Task<bool> PrintAsync(string path)
    {
        var core = Preview.CoreWebView2;
        if (core is null)
        {
            return false;
        }

        // All sizes are in inches. Width 8.27 by height 11.69 is A4 portrait, and each margin is a
        // third of an inch.
        var settings = core.Environment.CreatePrintSettings();
        settings.PageWidth = 8.27; // A4 в дюймах, книжная ориентация.
        settings.PageHeight = 11.69;
        settings.MarginTop = PageMarginInches;
        settings.MarginBottom = PageMarginInches;
        settings.MarginLeft = PageMarginInches;
        settings.MarginRight = PageMarginInches;
        // No scaling, backgrounds printed so colored blocks survive, and no browser header or
        // footer on the page.
        settings.ScaleFactor = 1.0;
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;

        // A false result means the PDF was not written; exceptions from here reach the callers'
        // catch blocks.
        return await core.PrintToPdfAsync(path, settings);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Any failure is only logged with the exception type, so cleanup never hides the error
            // already shown to the user.
            File.Delete(path);
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write($"ReportPreviewPage cleanup failed: {exception.GetType().Name}");
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_savedPath is null)
        {
            return;
        }

        // Explorer's /select switch opens the folder with the file highlighted; the path is quoted
        // so spaces in it survive.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_savedPath}\"") { UseShellExecute = true });
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
}
