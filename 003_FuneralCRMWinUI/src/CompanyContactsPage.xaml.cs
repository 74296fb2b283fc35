/*
 * Shows and edits the company's contacts for a user whose session role passes
 * CompanyContactsRules.CanEdit. On navigation it takes the AuthSession from the navigation
 * parameter, builds the editor controls in code and loads the data through a coordinator. The
 * editor holds a name, a growing list of phone boxes, an address and a card toggle. Saving packs
 * all of them into a CompanyContacts value and reloads after success. Going back is raised as an
 * event for the host to handle.
 */
namespace FuneralCRM.WinUI;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Company;
using FuneralCRM.Domain.Company;

public sealed partial class CompanyContactsPage : Page
{
    /// <summary>
    /// Null until OnNavigatedTo runs; reload and save stop early while it is null.
    /// </summary>
    private AuthSession? _session;
    private readonly TextBox _name = new() { Header = "Название компании" };
    private readonly TextBox _address = new() { Header = "Адрес офиса" };
    private readonly ToggleSwitch _card = new() { Header = "Визитка-приглашение" };
    /// <summary>
    /// Holds the same boxes as _phonesPanel in the same order; both are cleared together on reload,
    /// so save reads exactly the boxes on screen.
    /// </summary>
    private readonly List<TextBox> _phones = new();
    private readonly StackPanel _phonesPanel = new() { Spacing = 8 };

    public CompanyContactsPage() => InitializeComponent();

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // With no session, the role falls back to its enum default, and CanEdit judges that value.
        if (!CompanyContactsRules.CanEdit(_session?.Role ?? default))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }

        // Editor controls are built only after the access check passes, so a denied user never
        // gets the save or add buttons.
        var save = new Button { Content = "Сохранить", Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButtonStyle"] };
        save.Click += SaveButton_Click;
        ToolsPanel.Children.Add(save);
        var add = new Button { Content = "Добавить телефон" };
        add.Click += AddPhoneButton_Click;
        ToolsPanel.Children.Add(add);
        RowsPanel.Children.Add(_name);
        RowsPanel.Children.Add(new TextBlock { Text = "Телефоны", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        RowsPanel.Children.Add(_phonesPanel);
        RowsPanel.Children.Add(_address);
        RowsPanel.Children.Add(_card);
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_session is null) { StateText.Text = "Сессия пользователя недоступна."; return; }
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var result = await Coordinator().LoadAsync(_session);
            _name.Text = result.Contacts.CompanyName;
            _address.Text = result.Contacts.Address ?? string.Empty;
            _card.IsOn = result.Contacts.CardEnabled;
            _phonesPanel.Children.Clear(); _phones.Clear();
            // DefaultIfEmpty keeps at least one phone box: zero stored phones give one blank box,
            // while three phones give three boxes.
            foreach (var phone in result.Contacts.Phones.DefaultIfEmpty(string.Empty)) AddPhone(phone);
            // A load that returns an ErrorMessage still fills the fields and shows that message
            // instead of the ready text.
            StateText.Text = result.ErrorMessage ?? "Готово";
        }
        catch (Exception exception)
        {
            StateText.Text = "Не удалось загрузить контакты.";
            // After a failed load the fields keep their earlier values.
            UiDiagnostics.Write($"CompanyContactsPage: {exception.Message}");
        }
        finally { RefreshButton.IsEnabled = true; }
    }

    private void AddPhone(string value)
    {
        var box = new TextBox { Text = value, PlaceholderText = "+375291234567" };
        _phones.Add(box);
        _phonesPanel.Children.Add(box);
    }

    private void AddPhoneButton_Click(object sender, RoutedEventArgs e) => AddPhone(string.Empty);

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        StateText.Text = "Сохранение...";
        // Every phone box's text is sent in display order, blank boxes included as empty strings.
        var result = await Coordinator().SaveAsync(_session, new CompanyContacts(_name.Text, [.. _phones.Select(box => box.Text)], _address.Text, _card.IsOn));
        StateText.Text = result.Success ? "Сохранено" : result.ErrorMessage ?? "Не удалось сохранить";
        if (result.Success) await ReloadAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Each call asks the App for a new coordinator.
    /// </summary>
    private static CompanyContactsCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateCompanyContactsCoordinator();
}
