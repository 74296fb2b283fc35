using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Dispatch;
using FuneralCRM.Domain.Dispatch;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// One order request from the dispatch list: its fields and what the user's role may do with it
/// (take it, put it into work, decline it, make an order of it, open the order made of it).
/// </summary>
public sealed partial class RequestDetailsPage : Page
{
    private AuthSession? _session;
    private long _requestId;
    private RequestRow? _row;

    public RequestDetailsPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    public event Action<OrderRequestRecord>? OrderRequested;

    public event Action<long>? LinkedOrderRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter leaves the previous session and id in place.
        if (e.Parameter is RequestDetailsParameter parameter)
        {
            _session = parameter.Session;
            _requestId = parameter.RequestId;
        }

        // The same rule as the dispatch list: an unknown role sees nothing.
        if ((_session?.Role ?? UserRole.Unknown) == UserRole.Unknown)
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            return;
        }

        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка заявки...";
        try
        {
            // Loads the whole dispatch view, then picks this request by id from its rows.
            var view = await Requests().ViewAsync(_session, null, CancellationToken.None);
            _row = view.Rows.FirstOrDefault(row => row.Request.Id == _requestId);
            // A missing row outranks the view's own error message.
            StateText.Text = _row is null ? "Заявка не найдена или недоступна." : view.ErrorMessage ?? string.Empty;
            Render();
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    private void Render()
    {
        DetailsPanel.Children.Clear();
        ActionsPanel.Children.Clear();
        // Without a row, only the title with the requested id is shown, and no actions.
        if (_row is not { Request: var request })
        {
            TitleText.Text = $"Заявка №{_requestId}";
            return;
        }

        TitleText.Text = string.IsNullOrWhiteSpace(request.ClientName) ? "Без имени" : request.ClientName.Trim();
        AddLine("Статус", RequestRules.StatusTitle(request.Status)
            + (_row.Pending ? " · ожидает отправки" : string.Empty)
            + (_row.Failed ? " · не отправлено" : string.Empty));
        AddLine("Телефон", request.ClientPhone);
        AddLine("Адрес", request.Address);
        AddLine("Источник", request.Source);
        AddLine("Ответственный", RequestRules.AssigneeTitle(request));
        AddLine("Назначение", string.IsNullOrWhiteSpace(request.AssignmentStatus) ? null : RequestRules.AssignmentTitle(request.AssignmentStatus));
        AddLine("Комментарий", request.AssignmentComment);
        AddLine("Создана", RequestRules.CreatedTitle(request));
        AddLine("Примечание", request.Note);

        // Each action is offered only when the rules allow it for this role and user.
        var role = _session?.Role ?? UserRole.Unknown;
        var userId = _session?.UserId;
        if (RequestRules.CanTake(request, role, userId)) AddAction("Принять", TakeButton_Click);
        if (RequestRules.CanStartWork(request, role, userId)) AddAction("В работу", StartButton_Click);
        if (RequestRules.CanDecline(request, role, userId)) AddAction("Отказаться", DeclineButton_Click);
        // Administrators never make orders from requests, as in the dispatch list.
        if (RequestRules.CanCreateOrder(request) && role != UserRole.Admin) AddAction("Оформить заказ", OrderButton_Click);
        // Only a positive order id counts as a linked order.
        if (request.OrderId is > 0) AddAction($"Заказ №{request.OrderId}", LinkedOrderButton_Click);
    }

    private void AddLine(string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        DetailsPanel.Children.Add(new TextBlock { Text = label + ": " + value, TextWrapping = TextWrapping.Wrap });
    }

    private void AddAction(string caption, RoutedEventHandler handler)
    {
        var button = new Button { Content = caption };
        button.Click += handler;
        ActionsPanel.Children.Add(button);
    }

    private async void TakeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _row is null) return;
        await ApplyAsync(await Requests().TakeAsync(_session, _row.Request, CancellationToken.None), "Заявка принята.");
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _row is null) return;
        await ApplyAsync(await Requests().StartWorkAsync(_session, _row.Request, CancellationToken.None), "Заявка в работе.");
    }

    private async void DeclineButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _row is null) return;
        var comment = new TextBox { Header = "Причина", PlaceholderText = "Необязательно", AcceptsReturn = true };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Отказаться от заявки?",
            Content = comment,
            PrimaryButtonText = "Отказаться",
            CloseButtonText = "Отмена",
        };
        // Cancelling writes nothing. An empty reason is still sent as given.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await ApplyAsync(await Requests().DeclineAsync(_session, _row.Request, comment.Text, CancellationToken.None), "Вы отказались от заявки.");
    }

    private async Task ApplyAsync(RequestCommandResult result, string done)
    {
        // Reload first, because ReloadAsync overwrites StateText. The command's outcome is written
        // after it.
        await ReloadAsync();
        StateText.Text = result.Success ? done : result.ErrorMessage ?? "Не удалось изменить заявку.";
    }

    private void OrderButton_Click(object sender, RoutedEventArgs e)
    {
        // The rule is checked again at click time against the row then shown.
        if (_row is { Request: var request } && RequestRules.CanCreateOrder(request)) OrderRequested?.Invoke(request);
    }

    private void LinkedOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_row?.Request.OrderId is long orderId and > 0) LinkedOrderRequested?.Invoke(orderId);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    private static RequestsCoordinator Requests() => ((App)Microsoft.UI.Xaml.Application.Current).Requests;
}
