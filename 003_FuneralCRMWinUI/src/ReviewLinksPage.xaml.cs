/*
 * Lets a user whose role passes ReviewRules.CanEdit edit the SMS review request and each
 * district's review links. Navigation supplies an AuthSession; denied roles get an access panel,
 * while allowed ones get an extra save button and a first load. ReloadAsync fetches a
 * ReviewLinksView through a coordinator, copies its config into the long-lived toggle and template
 * box, and calls Render. Render rebuilds one config card plus one card per district, recording
 * each district's text boxes in _fields by slug. The two save handlers read those boxes back; only
 * a config save reloads afterwards.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Company;
using FuneralCRM.Domain.Company;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

/// <summary>
/// Настройка SMS-запроса отзывов и ссылок на отзывы по районам. Править
/// можно только ролям, которым это разрешает ReviewRules.
/// </summary>
public sealed partial class ReviewLinksPage : Page
{
    /// <summary>
    /// Stays null when the navigation parameter is not an AuthSession, and every load or save
    /// handler then returns early.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// The last loaded view: a config save takes ProviderConfigured from it, and a district save
    /// finds the stored district record in it by slug.
    /// </summary>
    private ReviewLinksView? _view;
    private readonly ToggleSwitch _enabled = new() { Header = "Запрашивать отзывы" };
    private readonly TextBox _template = new()
    {
        Header = "Текст сообщения",
        AcceptsReturn = true,
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        Height = 120,
    };
    /// <summary>
    /// Rebuilt on each Render, keyed by district slug; if two districts shared a slug, the indexer
    /// would keep only the later card's boxes.
    /// </summary>
    private readonly Dictionary<string, (TextBox Yandex, TextBox Google, TextBox Site, TextBox Page)> _fields = new();

    public ReviewLinksPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    /// <summary>
    /// ReloadAsync catches its own exceptions, so this async void override does not surface load
    /// failures.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // With no session the role check receives the role type's default value, so access then
        // depends on what CanEdit returns for that value.
        if (!FuneralCRM.Domain.Company.ReviewRules.CanEdit(_session?.Role ?? default))
        {
            AccessDeniedPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ContentPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }
        var save = new Button { Content = "Сохранить текст", Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButtonStyle"] };
        save.Click += SaveConfigButton_Click;
        ToolsPanel.Children.Add(save);
        // The save button goes into ToolsPanel before the load, so it is present even if loading
        // fails.
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_session is null) { StateText.Text = "Сессия пользователя недоступна."; return; }
        // Disabled during the load so Refresh cannot start an overlapping reload; the finally
        // block re-enables it on success or failure.
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            _view = await Coordinator().LoadAsync(_session);
            _enabled.IsOn = _view.Config.Enabled;
            _template.Text = _view.Config.MessageTemplate;
            // A server error message takes precedence over the count; with no error and 3
            // districts the text reads "Районов: 3".
            StateText.Text = _view.ErrorMessage ?? $"Районов: {_view.Districts.Count}";
            Render();
        }
        catch (Exception error)
        {
            StateText.Text = "Не удалось загрузить настройки отзывов.";
            UiDiagnostics.Write($"ReviewLinksPage: {error.Message}");
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    private void Render()
    {
        RowsPanel.Children.Clear();
        // Clearing here means a save button from a previous render cannot find its slug in the
        // dictionary anymore.
        _fields.Clear();
        // With no view loaded the page is left empty, not even the config card.
        if (_view is null) return;

        var config = new StackPanel { Spacing = 10 };
        // _enabled and _template are long-lived controls re-parented on each render;
        // they are detached from the previous config panel first, or adding them again would fail.
        (_enabled.Parent as Panel)?.Children.Remove(_enabled);
        (_template.Parent as Panel)?.Children.Remove(_template);
        config.Children.Add(_enabled);
        config.Children.Add(_template);
        config.Children.Add(new TextBlock
        {
            Text = _view.Config.ProviderConfigured
                ? "SMS-провайдер настроен на сервере."
                : "SMS-провайдер на сервере не настроен: сообщения не уйдут, пока его не подключат.",
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        });
        config.Children.Add(new TextBlock
        {
            Text = "Место для ссылок в тексте обозначается {links}.",
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
        });
        RowsPanel.Children.Add(Card("Запрос отзыва", config));

        // Without districts only the config card and a hint are shown, and _fields stays empty.
        if (_view.Districts.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "Районов нет: они берутся из справочника кладбищ.",
                FontSize = 16,
                Margin = new Microsoft.UI.Xaml.Thickness(8, 16, 8, 16),
            });
            return;
        }
        foreach (var district in _view.Districts)
            RowsPanel.Children.Add(DistrictCard(district));
    }

    private Microsoft.UI.Xaml.Controls.Border DistrictCard(ReviewLinks district)
    {
        var yandex = new TextBox { Header = "Яндекс", Text = district.Yandex ?? string.Empty };
        var google = new TextBox { Header = "Google", Text = district.Google ?? string.Empty };
        var site = new TextBox { Header = "Сайт", Text = district.Site ?? string.Empty };
        var page = new TextBox { Header = "Мини-страница района", Text = district.PageUrl ?? string.Empty, PlaceholderText = "необязательно" };
        // This entry is what SaveDistrictButton_Click reads; the button's Tag carries the same
        // slug to find it.
        _fields[district.Slug] = (yandex, google, site, page);
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(new TextBlock
        {
            Text = district.District,
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBrush"],
        });
        body.Children.Add(yandex); body.Children.Add(google); body.Children.Add(site); body.Children.Add(page);
        body.Children.Add(new TextBlock
        {
            Text = "Если мини-страница заполнена, в SMS уходит только она.",
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        });
        var save = new Button { Content = "Сохранить район", Tag = district.Slug };
        save.Click += SaveDistrictButton_Click;
        body.Children.Add(save);
        // Без заголовка: имя района уже стоит в body выше.
        return Card(null, body);
    }

    private async void SaveConfigButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_session is null) return;
        StateText.Text = "Сохранение...";
        var result = await Coordinator().SaveConfigAsync(
            _session,
            new ReviewRequestConfig(_enabled.IsOn, _view?.Config.ProviderConfigured ?? false, _template.Text));
        StateText.Text = result.Success ? "Сохранено" : result.ErrorMessage ?? "Не удалось сохранить";
        // Reloading replaces the toggle and template with the stored values and rebuilds all
        // district cards, discarding unsaved district edits.
        if (result.Success) await ReloadAsync();
    }

    private async void SaveDistrictButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Ignores clicks whose sender carries no string Tag, and slugs missing from _fields after
        // a re-render.
        if (sender is not Button { Tag: string slug } || _session is null
            || !_fields.TryGetValue(slug, out var fields))
        {
            return;
        }
        // Finds the stored record so the fields that are not edited here, such as Slug and
        // District, come from the loaded view.
        var current = _view?.Districts.FirstOrDefault(item => item.Slug == slug);
        if (current is null) return;
        StateText.Text = "Сохранение...";
        // The record copy swaps in the four box texts; an emptied box is sent as an empty string,
        // not null.
        var result = await Coordinator().SaveLinksAsync(
            _session,
            current with { Yandex = fields.Yandex.Text, Google = fields.Google.Text, Site = fields.Site.Text, PageUrl = fields.Page.Text });
        // No reload follows, so _view keeps the old links while the boxes show the saved text.
        StateText.Text = result.Success
            ? $"Ссылки района «{current.District}» сохранены"
            : result.ErrorMessage ?? "Не удалось сохранить";
    }

    /// <summary>
    /// Заголовок может быть null: у карточки района имя уже стоит в самом body.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Border Card(string? title, StackPanel body)
    {
        // Cards without a title contain only the body inside the bordered stack.
        var stack = new StackPanel { Spacing = 8 };
        if (title is not null)
            stack.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(body);
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Child = stack,
            Padding = new Microsoft.UI.Xaml.Thickness(16),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
        };
    }

    private async void RefreshButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private void BackButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private static ReviewLinksCoordinator Coordinator()
    {
        // Every load and save asks the App for a new coordinator, so the page keeps no coordinator
        // state between calls.
        return ((App)Microsoft.UI.Xaml.Application.Current).CreateReviewLinksCoordinator();
    }
}
