/*
 * Checks whether the server has a release newer than the installed build, asks the user whether to
 * update, then downloads the installer and runs it. CheckAsync passes the installed semantic
 * version and build number to an update coordinator obtained from the App. When a release is
 * reported, it logs it and shows a confirmation dialog. Only if the user confirms does
 * DownloadAndRunAsync download the installer into a temp folder while a progress dialog is shown.
 * It then starts the installer and exits the app, or reports the failure in a separate dialog.
 */
using System.Diagnostics;
using System.IO;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Updates;
using FuneralCRM.Domain.Updates;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace FuneralCRM.WinUI;

/// <summary>
/// Проверка обновлений: если на сервере опубликована версия новее установленной,
/// предлагаем скачать и обновить.
/// </summary>
internal static class AppUpdatePrompt
{
    public static async Task CheckAsync(XamlRoot root, AuthSession session)
    {
        // Exits quietly without a root or session, since every dialog needs the XamlRoot and every
        // coordinator call takes the session.
        if (root is null || session is null) return;

        var coordinator = ((App)Microsoft.UI.Xaml.Application.Current).CreateAppUpdateCoordinator();
        string version = AppVersion.Semantic;
        int build = AppVersion.Build;

        var check = await coordinator.CheckAsync(session, version, build);
        // A release is offered only when the check reports one as available and actually returns
        // it.
        if (!check.Available || check.Release is null) return;

        var release = check.Release;
        UiDiagnostics.Write($"update available: {release.Version}.{release.Build} (installed {version}.{build})");

        var answer = await AskAsync(root, release);
        // Only the primary "download and update" button continues; "later" or dismissing the
        // dialog ends the check.
        if (answer != ContentDialogResult.Primary) return;

        await DownloadAndRunAsync(root, session, release);
    }

    private static async Task<ContentDialogResult> AskAsync(XamlRoot root, AppRelease release)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Установлена версия {AppVersion.Semantic} ({AppVersion.Build}), доступна {release.Version} ({release.Build}).",
            TextWrapping = TextWrapping.Wrap,
        });
        if (!string.IsNullOrWhiteSpace(release.Notes))
        {
            panel.Children.Add(new TextBlock
            {
                Text = release.Notes,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // Zero or unknown size hides this line. For example, 52,428,800 bytes / 1024 / 1024 = 50,
        // shown as "50 МБ"; N0 rounds to whole megabytes.
        if (release.SizeBytes > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"Размер загрузки: {(release.SizeBytes / 1024.0 / 1024.0).ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} МБ.",
                Foreground = Brush("MutedBrush"),
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = "Приложение закроется и откроется установщик. Несохранённые изменения лучше сохранить заранее.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("MutedBrush"),
        });

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Доступна новая версия",
            Content = panel,
            PrimaryButtonText = "Скачать и обновить",
            CloseButtonText = "Позже",
            DefaultButton = ContentDialogButton.Primary,
        };
        return await dialog.ShowAsync();
    }

    private static async Task DownloadAndRunAsync(XamlRoot root, AuthSession session, AppRelease release)
    {
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = 0, Width = 320 };
        var label = new TextBlock { Text = "Скачивание…" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(label);
        panel.Children.Add(bar);

        var progressDialog = new ContentDialog { XamlRoot = root, Title = "Обновление", Content = panel };
        // The ShowAsync task is kept rather than awaited, so the download runs while the dialog
        // stays open.
        var showing = progressDialog.ShowAsync();

        // The bar spans 0 to 1, so reported values are treated as fractions; 0.5 fills half the
        // bar.
        var progress = new Progress<double>(value => bar.Value = value);
        string tempDirectory = Path.Combine(Path.GetTempPath(), "FuneralCRM-updates");

        var download = await ((App)Microsoft.UI.Xaml.Application.Current).CreateAppUpdateCoordinator().DownloadAsync(session, release, tempDirectory, progress);

        progressDialog.Hide();
        // The hidden dialog's task is awaited before any other dialog opens, because WinUI allows
        // only one ContentDialog open at a time.
        await showing;

        if (!download.Success || download.InstallerPath is null)
        {
            // Uses the coordinator's own error text when it gives one, otherwise a generic
            // message.
            await ReportAsync(root, download.ErrorMessage ?? "Не удалось скачать обновление.");
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the installer file. If Start throws, Exit is
            // skipped and the user sees the path to run it by hand.
            Process.Start(new ProcessStartInfo(download.InstallerPath) { UseShellExecute = true });
            Microsoft.UI.Xaml.Application.Current.Exit();
        }
        catch (System.Exception ex)
        {
            await ReportAsync(root, "Установщик скачан, но не запустился: " + ex.Message + "\n\nФайл: " + download.InstallerPath);
        }
    }

    private static async Task ReportAsync(XamlRoot root, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Обновление",
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Закрыть",
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// The key must exist in the application resources as a SolidColorBrush, or the lookup or cast
    /// throws.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
