/*
 * Shows the company's stamp and signature images and lets permitted users refresh, replace or
 * delete them. Every change goes through a coordinator that the App creates fresh on each call,
 * and each result comes back as a view that Render turns into images, status text and button
 * states. On arrival the page shows the cached view at once and then syncs with the cloud. A
 * cancellation source is shared between syncs and navigation so that leaving the page or starting
 * a new sync cancels the sync already running.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Company;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace FuneralCRM.WinUI;

public sealed partial class CompanyAssetsPage : Page
{
    AuthSession? _session;
    CancellationTokenSource? _work;
    public CompanyAssetsPage() => InitializeComponent();
    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // A missing session falls back to the Employee role, so without a session access is
        // decided as it would be for an employee.
        if (!CompanyAssetRules.CanManage(_session?.Role ?? UserRole.Employee))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible; ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false; StateText.Text = string.Empty; return;
        }
        // The cached view is drawn before the network call, so the user sees the last known assets
        // while the sync runs.
        Render(Coordinator().Cached());
        await SyncAsync();
    }
    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    { _work?.Cancel(); _work?.Dispose(); _work = null; base.OnNavigatedFrom(e); }
    async Task SyncAsync()
    {
        if (_session is null) { StateText.Text = "Сессия пользователя недоступна."; return; }
        // Any sync already running is cancelled before a new token is made, so only the newest
        // sync can finish normally.
        _work?.Cancel(); _work?.Dispose(); _work = new(); var token = _work.Token;
        StateText.Text = "Обновление из облака..."; Busy(true);
        try { Render(await Coordinator().SyncAsync(_session, token)); }
        catch (OperationCanceledException) { } finally { if (_work is not null && !_work.IsCancellationRequested) Busy(false); }
    }
    void Render(Application.Company.CompanyAssetsView view)
    {
        Show(view.StampPath, StampImage, StampStateText, StampDeleteButton, "Печати нет");
        Show(view.SignaturePath, SignatureImage, SignatureStateText, SignatureDeleteButton, "Подписи нет");
        StateText.Text = view.ErrorMessage ?? "Готово";
    }
    static void Show(string? path, Image image, TextBlock state, Button deleteButton, string emptyTitle)
    {
        // With no file, the image is hidden and delete is disabled, since there is nothing to
        // remove.
        if (path is null) { image.Source = null; image.Visibility = Visibility.Collapsed; state.Text = emptyTitle; deleteButton.IsEnabled = false; return; }
        var bitmap = new BitmapImage();
        // The stream is disposed once SetSource has run.
        using (var stream = File.OpenRead(path)) bitmap.SetSource(stream.AsRandomAccessStream());
        image.Source = bitmap; image.Visibility = Visibility.Visible;
        state.Text = $"Обновлено: {File.GetLastWriteTime(path):dd.MM.yyyy HH:mm}"; deleteButton.IsEnabled = true;
    }
    async Task ReplaceAsync(CompanyAsset asset)
    {
        if (_session is null) return;
        // A cancelled picker returns null and leaves the page unchanged without entering the busy
        // state.
        var path = await PickPngAsync(); if (path is null) return;
        Busy(true); StateText.Text = "Отправка файла...";
        // CancellationToken.None means an upload started here keeps running even if the user
        // leaves the page.
        try { var bytes = await File.ReadAllBytesAsync(path); Render(await Coordinator().ReplaceAsync(asset, bytes, _session, CancellationToken.None)); }
        catch (Exception exception) { StateText.Text = "Не удалось прочитать файл."; UiDiagnostics.Write("CompanyAssetsPage replace: " + exception.Message); }
        finally { Busy(false); }
    }
    static async Task<string?> PickPngAsync()
    {
        if (((App)Microsoft.UI.Xaml.Application.Current).MainWindowInstance is not { } window) return null;
        var picker = new FileOpenPicker();
        // The picker must be bound to the main window's handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        picker.FileTypeFilter.Add(".png");
        return (await picker.PickSingleFileAsync())?.Path;
    }
    async Task RemoveAsync(CompanyAsset asset)
    {
        if (_session is null) return;
        var confirm = new ContentDialog { XamlRoot = XamlRoot, Title = "Удалить?", Content = $"{CompanyAssetRules.Title(asset)} исчезнет из документов на всех устройствах.", PrimaryButtonText = "Удалить", CloseButtonText = "Отмена" };
        // Only the primary button continues; closing the dialog or choosing cancel leaves the
        // asset as it is.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        Busy(true); StateText.Text = "Удаление...";
        try { Render(await Coordinator().RemoveAsync(asset, _session, CancellationToken.None)); } finally { Busy(false); }
    }
    void Busy(bool busy)
    {
        RefreshButton.IsEnabled = !busy; StampReplaceButton.IsEnabled = !busy; SignatureReplaceButton.IsEnabled = !busy;
        // Delete buttons are only turned off here; Render turns them back on, depending on whether
        // each file exists.
        if (busy) { StampDeleteButton.IsEnabled = false; SignatureDeleteButton.IsEnabled = false; }
    }
    async void RefreshButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await SyncAsync();
    async void StampReplaceButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await ReplaceAsync(CompanyAsset.Stamp);
    async void StampDeleteButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await RemoveAsync(CompanyAsset.Stamp);
    async void SignatureReplaceButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await ReplaceAsync(CompanyAsset.Signature);
    async void SignatureDeleteButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await RemoveAsync(CompanyAsset.Signature);
    void BackButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    static Application.Company.CompanyAssetsCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateCompanyAssetsCoordinator();
}
