/*
 * Shows the dispatch request list for a signed-in session. On navigation the page takes the
 * session and an optional phone from the parameter and denies access when the role is Unknown. It
 * then loads rows from the app's RequestsCoordinator and renders each one as a card with action
 * buttons. Search, refresh, take and create all go through ReloadAsync, which cancels any earlier
 * load through the shared _loadCancellation so that only the newest result reaches the screen.
 * Opening a request or starting an order is handed to the host through RequestRequested and
 * OrderRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Dispatch;
using FuneralCRM.Domain.Dispatch;
using FuneralCRM.Domain.Security;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Threading;

namespace FuneralCRM.WinUI;

/// <summary>
/// Navigation payload for DispatchPage: the session decides access and buttons, and a non-blank
/// phone makes the page open the creation dialog once, prefilled, after the first load.
/// </summary>
public sealed class DispatchParameter
{
    public DispatchParameter(AuthSession session, string? phone = null)
    {
        Session = session;
        Phone = phone;
    }

    public AuthSession Session { get; }

    public string? Phone { get; }
}

public sealed partial class DispatchPage : Page
{
    private readonly SolidColorBrush _white = new(Colors.White);
    private AuthSession? _session;
    /// <summary>
    /// Starts empty and is replaced on each load that is not cancelled; RenderRows and the status
    /// count both read it.
    /// </summary>
    private IReadOnlyList<RequestRow> _rows = [];
    private string? _prefilledPhone;

    public DispatchPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    /// <summary>
    /// Raised with the request id taken from an Open button's Tag.
    /// </summary>
    public event Action<long>? RequestRequested;

    /// <summary>
    /// Raised with the full record, and only after CanCreateOrder has been checked again at click
    /// time.
    /// </summary>
    public event Action<OrderRequestRecord>? OrderRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // With any other parameter the fields keep their earlier values, so on a first navigation
        // without a DispatchParameter the session stays null and access is denied.
        if (e.Parameter is DispatchParameter parameter)
        {
            _session = parameter.Session;
            _prefilledPhone = parameter.Phone;
        }

        var role = _session?.Role ?? UserRole.Unknown;
        if (role == UserRole.Unknown)
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            BottomBar.Visibility = Visibility.Collapsed;
            UiDiagnostics.Write("DispatchPage denied: role=Unknown");
            return;
        }

        // Admins get no Create button, and CreateAsync also returns early for them, so a prefilled
        // phone cannot open the dialog for an Admin either.
        CreateButton.Visibility = role == UserRole.Admin
            ? Visibility.Collapsed
            : Visibility.Visible;
        await ReloadAsync();
        if (!string.IsNullOrWhiteSpace(_prefilledPhone))
        {
            var phone = _prefilledPhone;
            // Cleared before the dialog opens, so a later navigation that does not pass a
            // DispatchParameter will not show the dialog again.
            _prefilledPhone = null;
            await CreateAsync(phone);
        }
    }

    /// <summary>
    /// Source for the load in progress; each ReloadAsync replaces it, and leaving the page cancels
    /// and clears it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling here makes any load still in flight return without touching the page's
        // controls.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        // Typing three letters quickly starts three loads; the first two tokens are cancelled
        // here, and only the third one renders.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка заявок...";
        try
        {
            var result = await Requests().ViewAsync(_session, SearchBox.Text, token);
            // Checked after the await as well, because ViewAsync may finish normally even though a
            // newer call has already cancelled this token.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _rows = result.Rows;
            // An error message takes precedence, but the returned rows are still stored and
            // rendered; for 5 rows with 2 active and no error the text reads "Активных: 2 · всего
            // 5".
            StateText.Text = result.ErrorMessage
                ?? $"Активных: {_rows.Count(static row => RequestStatuses.IsActive(row.Request.Status))} · всего {_rows.Count}";
            RenderRows();
        }
        catch (OperationCanceledException)
        {
            // A superseded load leaves the rows and the text to the call that cancelled it.
            return;
        }
        finally
        {
            // Только последний, не отменённый запрос снимает блокировку кнопки.
            if (_loadCancellation is { IsCancellationRequested: false })
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void RenderRows()
    {
        // Cards are rebuilt from scratch on every render, and the buttons' handlers go away with
        // the old cards.
        RowsPanel.Children.Clear();
        if (_rows.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "Заявок нет",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24)
            });
            return;
        }

        foreach (var row in _rows)
        {
            RowsPanel.Children.Add(CreateCard(row));
        }
    }

    /// <summary>
    /// Builds one card: the name, chips for status and sync state, the non-blank detail lines, and
    /// the buttons the role allows. Each button carries its data in Tag for the click handlers.
    /// </summary>
    private Border CreateCard(RequestRow row)
    {
        var request = row.Request;
        var content = new StackPanel { Spacing = 6 };
        // The same trimmed name is reused as the card's automation name.
        var name = string.IsNullOrWhiteSpace(request.ClientName) ? "Без имени" : request.ClientName.Trim();
        content.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("PrimaryBrush")
        });
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        chips.Children.Add(Chip(RequestRules.StatusTitle(request.Status), Brush("PrimaryBrush")));
        if (row.Pending)
        {
            chips.Children.Add(Chip("Ожидает отправки", Brush("MutedBrush")));
        }

        if (row.Failed)
        {
            chips.Children.Add(Chip("Не отправлено", Brush("ErrorBrush")));
        }

        content.Children.Add(chips);
        AddLine(content, "Телефон", request.ClientPhone);
        AddLine(content, "Адрес", request.Address);
        AddLine(content, "Источник", request.Source);
        AddLine(content, "Ответственный", RequestRules.AssigneeTitle(request));
        AddLine(content, "Создана", RequestRules.CreatedTitle(request));
        if (!string.IsNullOrWhiteSpace(request.Note))
        {
            AddLine(content, "Примечание", request.Note);
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var role = _session?.Role ?? UserRole.Unknown;
        // Whether the Take button appears depends on the request, the role and the current user's
        // id, all judged by RequestRules.
        if (RequestRules.CanTake(request, role, _session?.UserId))
        {
            var take = new Button { Content = "Принять", Tag = request };
            take.Click += TakeButton_Click;
            actions.Children.Add(take);
        }

        // An order button needs the request to allow ordering and a role other than Admin, the
        // same restriction CreateAsync applies.
        if (RequestRules.CanCreateOrder(request) && role != UserRole.Admin)
        {
            var order = new Button { Content = "Оформить заказ", Tag = request };
            order.Click += OrderButton_Click;
            actions.Children.Add(order);
        }

        // Open carries only the id, as a long, which is what OpenButton_Click pattern-matches on.
        var open = new Button { Content = "Открыть", Tag = request.Id };
        open.Click += OpenButton_Click;
        actions.Children.Add(open);
        content.Children.Add(actions);

        var border = new Border
        {
            Background = _white,
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Child = content
        };
        AutomationProperties.SetName(border, name);
        return border;
    }

    /// <summary>
    /// Blank or null values are skipped, so a card never shows a label without a value.
    /// </summary>
    private static void AddLine(StackPanel content, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        content.Children.Add(new TextBlock
        {
            Text = label + ": " + value,
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>
    /// White semibold text on the given background, used for the status and sync chips.
    /// </summary>
    private Border Chip(string text, SolidColorBrush background)
    {
        return new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 2, 8, 2),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = _white
            }
        };
    }

    private async void TakeButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose Tag is not a record, and clicks made while there is no session.
        if (sender is not Button { Tag: OrderRequestRecord row } || _session is null)
        {
            return;
        }

        // Not tied to _loadCancellation, so leaving the page does not cancel the take. The result
        // text shows only until ReloadAsync overwrites StateText.
        var result = await Requests().TakeAsync(_session, row, CancellationToken.None);
        StateText.Text = result.Success ? "Заявка принята." : result.ErrorMessage ?? "Не удалось принять заявку.";
        await ReloadAsync();
    }

    private void OrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: OrderRequestRecord row } || _session is null)
        {
            return;
        }

        // Rechecked at click time using the record stored in the Tag.
        if (!RequestRules.CanCreateOrder(row))
        {
            return;
        }

        OrderRequested?.Invoke(row);
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: long id })
        {
            RequestRequested?.Invoke(id);
        }
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        await CreateAsync();
    }

    /// <summary>
    /// Opens the new-request dialog, optionally with a prefilled phone. Blank fields are stored as
    /// null, and the list reloads only when creation succeeds; a failure leaves the list unchanged
    /// and shows the error.
    /// </summary>
    private async Task CreateAsync(string? phone = null)
    {
        if (_session is null || _session.Role == UserRole.Admin)
        {
            return;
        }

        var phoneBox = new TextBox
        {
            Header = "Телефон клиента",
            PlaceholderText = "+375291234567",
            Text = phone ?? string.Empty
        };
        var nameBox = new TextBox { Header = "Имя клиента", PlaceholderText = "Необязательно" };
        var addressBox = new TextBox { Header = "Адрес", PlaceholderText = "Необязательно" };
        var sourceBox = new TextBox { Header = "Источник", PlaceholderText = "Звонок, сайт, рекомендация" };
        var noteBox = new TextBox
        {
            Header = "Примечание",
            PlaceholderText = "Что сказать агенту",
            AcceptsReturn = true,
            MinHeight = 64
        };
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(phoneBox);
        content.Children.Add(nameBox);
        content.Children.Add(addressBox);
        content.Children.Add(sourceBox);
        content.Children.Add(noteBox);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Новая заявка",
            Content = new ScrollViewer { Content = content, MaxHeight = 460 },
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // A new record is sent with id 0 and status "NEW".
        var row = new OrderRequestRecord(
            0,
            Trimmed(nameBox.Text),
            Trimmed(phoneBox.Text),
            Trimmed(addressBox.Text),
            Trimmed(sourceBox.Text),
            Trimmed(noteBox.Text),
            "NEW");
        var result = await Requests().CreateAsync(_session, row, CancellationToken.None);
        StateText.Text = result.Success
            ? "Заявка создана и уйдёт на сервер при первой связи."
            : result.ErrorMessage ?? "Не удалось создать заявку.";
        if (result.Success)
        {
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Every keystroke starts a reload; the cancellation in ReloadAsync drops the earlier ones.
    /// </summary>
    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        await ReloadAsync();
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
    /// For example, "  Иван " becomes "Иван", while "   " and null both become null.
    /// </summary>
    private static string? Trimmed(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Assumes the running Application is App and reads its shared coordinator on each call.
    /// </summary>
    private static RequestsCoordinator Requests() => ((App)Microsoft.UI.Xaml.Application.Current).Requests;

    /// <summary>
    /// Looks up the key in the application resources and casts the entry to SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
