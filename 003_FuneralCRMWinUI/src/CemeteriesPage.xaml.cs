/*
 * A page that lists cemeteries with their districts, filters that list locally as the search box
 * changes, and lets allowed roles add a cemetery. Navigation delivers the session, and its role
 * decides two things: whether the page opens at all and whether the add button is shown. Only
 * after that check is the list loaded, through a coordinator taken from the running App.
 * ReloadAsync keeps the loaded list in _cemeteries, and Render rebuilds the rows from that kept
 * list, so typing a search never triggers a new load. A successful add reloads the list, so the
 * new entry appears with its pending-upload mark.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Cemeteries;
using FuneralCRM.Domain.Cemeteries;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

/// <summary>
/// Справочник кладбищ и районов: поиск по списку и добавление кладбища, которое уходит на сервер
/// при первой связи.
/// </summary>
public sealed partial class CemeteriesPage : Page
{
    /// <summary>
    /// Set from the navigation parameter. It stays null when the parameter is not an AuthSession,
    /// and then ReloadAsync only shows a message and the add handler does nothing.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// The last loaded list, starting empty. Render filters this copy on every search change
    /// instead of asking the coordinator again.
    /// </summary>
    private IReadOnlyList<CemeteryRecord> _cemeteries = [];

    public CemeteriesPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // A missing session falls back to the role enum's default value, and CanOpen judges that
        // value like any other role.
        var role = _session?.Role ?? default;
        // On refusal the content is hidden and refresh is disabled, and the method returns before
        // any load starts.
        if (!CemeteryRules.CanOpen(role))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }

        // Creating is a separate permission from opening, so a role may see the list without the
        // add button.
        AddButton.Visibility = CemeteryRules.CanCreate(role) ? Visibility.Visible : Visibility.Collapsed;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_session is null) { StateText.Text = "Сессия пользователя недоступна."; return; }
        // Refresh is disabled while loading so a click cannot start an overlapping reload. The
        // finally block re-enables it even when LoadAsync throws.
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var view = await Coordinator().LoadAsync(_session);
            _cemeteries = view.Cemeteries;
            // When the coordinator reports an error, its message replaces the count, but whatever
            // list came back with it is still stored and rendered.
            StateText.Text = view.ErrorMessage ?? $"Кладбищ: {_cemeteries.Count}";
            Render();
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    private void Render()
    {
        RowsPanel.Children.Clear();
        // A blank or whitespace search shows the whole list; anything else is passed to
        // CemeterySearch.
        var found = string.IsNullOrWhiteSpace(SearchBox.Text)
            ? _cemeteries
            : CemeterySearch.Search(_cemeteries, SearchBox.Text);
        // With no matches, a single message row is shown in place of the list.
        if (found.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock { Text = "Кладбищ не найдено.", FontSize = 16 });
            return;
        }

        foreach (var cemetery in found)
        {
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock
            {
                Text = CemeteryRules.WithDistrict(cemetery),
                FontSize = 16,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
            var details = cemetery.Address ?? string.Empty;
            // Example: an address with a pending upload becomes the address, then " · ", then the
            // pending text. With no address, only the pending text shows. With neither, no second
            // line is added.
            if (cemetery.PendingUpload) details = (details.Length > 0 ? details + " · " : string.Empty) + "ожидает отправки";
            if (details.Length > 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = details,
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            RowsPanel.Children.Add(new Border
            {
                Child = panel,
                Padding = new Thickness(16, 12, 16, 12),
                CornerRadius = new CornerRadius(8),
                BorderBrush = (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
                BorderThickness = new Thickness(1),
            });
        }
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        var name = new TextBox { Header = "Название" };
        var district = new TextBox { Header = "Район", PlaceholderText = "Необязательно" };
        var address = new TextBox { Header = "Адрес", PlaceholderText = "Необязательно" };
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(name);
        content.Children.Add(district);
        content.Children.Add(address);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Новое кладбище",
            Content = content,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Any result except the primary button, including closing the dialog, leaves the list
        // untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // The raw box texts are passed as they are. The coordinator's result decides whether the
        // entry was accepted.
        var result = await Coordinator().CreateAsync(_session, name.Text, district.Text, address.Text);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось добавить кладбище.";
            return;
        }

        // The reload comes before the confirmation text because ReloadAsync overwrites StateText
        // with the count.
        await ReloadAsync();
        StateText.Text = "Кладбище добавлено и уйдёт на сервер при первой связи.";
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Render();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Each call asks App for a new coordinator; none is kept on the page.
    /// </summary>
    private static CemeteriesCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateCemeteriesCoordinator();
}
