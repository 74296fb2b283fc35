/*
 * Shows the size groups and their size options as cards built in code, and lets the user add,
 * rename or delete groups and add or remove options. Only roles that SizeGroupRules.CanEdit
 * accepts get a load on navigation. Every load and edit goes through a coordinator that is created
 * from App on each call. ReloadAsync fetches a snapshot, stores it, and calls Render, which
 * rebuilds every card from that snapshot. Each successful edit calls ReloadAsync again, so the
 * cards always come from fresh data rather than from local changes.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class SizeGroupsPage : Page
{
    /// <summary>
    /// Taken from the navigation parameter. While it is null, every edit handler returns early and
    /// ReloadAsync only shows a message.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Latest loaded data. Render, Card and EditGroupAsync read it, and only ReloadAsync replaces
    /// it.
    /// </summary>
    private SizeGroupsSnapshot? _snapshot;
    /// <summary>
    /// Source for the load in progress. A new reload or navigating away cancels it, and it is null
    /// after leaving the page.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public SizeGroupsPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        var role = _session?.Role ?? UserRole.Admin;

        // When the role is denied, the content panel is hidden and refresh is disabled before any
        // load starts, so nothing is fetched.
        if (!SizeGroupRules.CanEdit(role))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            UiDiagnostics.Write($"SizeGroupsPage denied: role={role}");
            return;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Cancels and drops the load source before leaving. With the field set to null, the finally
    /// block in ReloadAsync will not re-enable the refresh button.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Starts a cancellable load. It shows a loading state, then either stores and renders the
    /// snapshot or leaves the page untouched when the load was cancelled.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        // A new reload cancels any load still running, so an older response cannot overwrite a
        // newer one.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";

        try
        {
            var view = await Coordinator().LoadAsync(_session, token);
            // LoadAsync may return normally after cancellation. This check stops such a stale
            // result from being stored or rendered.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _snapshot = view.Snapshot;
            // An error message from the coordinator takes the place of the group count, but the
            // returned snapshot is still stored and rendered.
            StateText.Text = view.ErrorMessage ?? $"Групп: {view.Snapshot.Groups.Count}";
            Render();
        }
        catch (OperationCanceledException)
        {
            // superseded or navigated away
        }
        finally
        {
            // The refresh button stays disabled when the page was left, because the field is then
            // null.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Clears and rebuilds all rows on each call. With no groups, or no snapshot, a single
    /// placeholder text is shown instead.
    /// </summary>
    private void Render()
    {
        RowsPanel.Children.Clear();
        var groups = _snapshot?.Groups ?? Array.Empty<SizeGroup>();
        if (groups.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "Групп размеров нет",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24),
            });
            return;
        }

        foreach (var group in groups)
        {
            RowsPanel.Children.Add(Card(group));
        }
    }

    /// <summary>
    /// Builds one card for a group: a title, one row per size option with a remove button, and a
    /// row of group actions. The buttons carry their target in Tag, and the click handlers read it
    /// back.
    /// </summary>
    private Border Card(SizeGroup group)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = group.Name,
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Brush("PrimaryBrush"),
        });

        // Options come from the whole snapshot, filtered by this group's Id through
        // SizeGroupRules.OptionsOf.
        var options = SizeGroupRules.OptionsOf(_snapshot?.Options ?? Array.Empty<SizeOption>(), group.Id);
        if (options.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Размеров нет",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            });
        }
        else
        {
            foreach (var option in options)
            {
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new TextBlock
                {
                    Text = $"{option.SizeName} — {SizeGroupRules.ExtraTitle(option.ExtraPriceCents)}",
                    VerticalAlignment = VerticalAlignment.Center,
                };
                row.Children.Add(label);

                // The tag packs the group Id and the size name, for example "5|42".
                // RemoveOptionButton_Click splits it back into those two parts.
                var remove = new Button { Content = "Удалить", Tag = $"{group.Id}|{option.SizeName}" };
                remove.Click += RemoveOptionButton_Click;
                Grid.SetColumn(remove, 1);
                row.Children.Add(remove);
                stack.Children.Add(row);
            }
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Tag holds group.Id, which the handlers match as a long.
        var add = new Button { Content = "Добавить размер", Tag = group.Id };
        add.Click += AddOptionButton_Click;
        actions.Children.Add(add);

        var rename = new Button { Content = "Переименовать", Tag = group.Id };
        rename.Click += RenameGroupButton_Click;
        actions.Children.Add(rename);

        var delete = new Button { Content = "Удалить группу", Tag = group.Id };
        delete.Click += DeleteGroupButton_Click;
        actions.Children.Add(delete);
        stack.Children.Add(actions);

        return new Border
        {
            Child = stack,
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
        };
    }

    private async void AddGroupButton_Click(object sender, RoutedEventArgs e)
    {
        await EditGroupAsync(null);
    }

    private async void RenameGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: long id })
        {
            await EditGroupAsync(id);
        }
    }

    /// <summary>
    /// A null groupId means a new group. Otherwise the existing name is prefilled and the Id is
    /// passed to the save call.
    /// </summary>
    private async Task EditGroupAsync(long? groupId)
    {
        if (_session is null)
        {
            return;
        }

        // When the Id is not in the current snapshot, the name box starts empty, but the save
        // still uses the given Id.
        var group = groupId is null
            ? null
            : _snapshot?.Groups.FirstOrDefault(g => g.Id == groupId.Value);

        var nameBox = new TextBox { Header = "Название группы", Text = group?.Name ?? string.Empty };
        var dialog = new ContentDialog
        {
            Title = groupId is null ? "Новая группа" : "Группа размеров",
            Content = nameBox,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            XamlRoot = XamlRoot,
        };
        // Closing or cancelling the dialog ends the method without calling the coordinator.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The raw text is sent as entered, so any checks on the name happen in the coordinator.
        var result = await Coordinator().SaveGroupAsync(_session, groupId, nameBox.Text);
        StateText.Text = result.Success ? "Сохранено" : result.ErrorMessage ?? "Не вышло";
        if (result.Success)
        {
            await ReloadAsync();
        }
    }

    private async void DeleteGroupButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns early if the sender's Tag is not a long group Id or there is no session.
        if (sender is not Button { Tag: long groupId } || _session is null)
        {
            return;
        }

        var confirm = new ContentDialog
        {
            Title = "Удалить группу?",
            Content = "Размеры этой группы перестанут предлагаться при оформлении заказа.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            XamlRoot = XamlRoot,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var result = await Coordinator().DeleteGroupAsync(_session, groupId);
        StateText.Text = result.Success ? "Группа удалена" : result.ErrorMessage ?? "Не вышло";
        if (result.Success)
        {
            await ReloadAsync();
        }
    }

    private async void AddOptionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long groupId } || _session is null)
        {
            return;
        }

        var sizeBox = new TextBox { Header = "Размер (например, 42)" };
        var extraBox = new TextBox { Header = "Наценка, руб.", Text = "0" };
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(sizeBox);
        content.Children.Add(extraBox);
        var dialog = new ContentDialog
        {
            Title = "Новый размер",
            Content = content,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // When ParseMoney returns null for the markup text, 0 is sent as the markup.
        var result = await Coordinator().SaveOptionAsync(
            _session, groupId, sizeBox.Text, CatalogEditRules.ParseMoney(extraBox.Text) ?? 0);
        StateText.Text = result.Success ? "Размер добавлен" : result.ErrorMessage ?? "Не вышло";
        if (result.Success)
        {
            await ReloadAsync();
        }
    }

    private async void RemoveOptionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || _session is null)
        {
            return;
        }

        // The split is limited to two parts, so a size name that itself holds a bar stays whole:
        // "5|42|A" gives Id "5" and name "42|A".
        var parts = tag.Split('|', 2);
        // A tag that has no separator or whose Id does not parse is ignored silently.
        if (parts.Length != 2 || !long.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out var groupId))
        {
            return;
        }

        // Removal happens at once, with no confirmation dialog, unlike group deletion.
        var result = await Coordinator().DeleteOptionAsync(_session, groupId, parts[1]);
        StateText.Text = result.Success ? "Размер удалён" : result.ErrorMessage ?? "Не вышло";
        if (result.Success)
        {
            await ReloadAsync();
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each call asks App for a new coordinator. No instance is kept on the page.
    /// </summary>
    private static SizeGroupsCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateSizeGroupsCoordinator();

    /// <summary>
    /// Looks up an app resource by key and casts it. A resource of another brush type would make
    /// the cast throw.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush Brush(string key) =>
        (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
