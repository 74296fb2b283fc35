/*
 * Shows a supplier application form that mirrors a CoreSupplierFormController. Render copies the
 * controller's State, or CoreSupplierFormState.Empty when there is no controller, into labels,
 * text boxes and button states. Text edits flow back through Edit, and button clicks call the
 * controller's submit and load methods. The controller's Changed event re-runs Render on the
 * dispatcher. Clear detaches and disposes the controller on navigation and unload, returning the
 * page to the empty state.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Infrastructure.CoreApi;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class CoreSupplierApplicationPage : Page
{
    private readonly StackPanel root;
    private readonly TextBlock organization = Label();
    private readonly TextBlock status = Label();
    private readonly TextBlock review = Label();
    private readonly TextBlock pending = Label();
    private readonly TextBlock error = Label();
    private readonly TextBox displayName = Input("Название поставщика", 200);
    private readonly TextBox contactName = Input("Контактное лицо", 200);
    private readonly TextBox email = Input("Электронная почта", 254);
    private readonly TextBox phone = Input("Телефон", 32);
    private readonly TextBox delivery = Input("Условия доставки", 2000);
    private readonly Button submit = new() { Content = "Отправить на модерацию" };
    private readonly Button retry = new() { Content = "Повторить сохранённую попытку без изменений" };
    private readonly Button refresh = new() { Content = "Обновить статус" };
    private readonly Button useServer = new() { Content = "Использовать актуальные данные сервера" };
    /// <summary>
    /// Held only while subscribed to Changed; Clear detaches and disposes it, and every button
    /// handler checks it for null before calling it.
    /// </summary>
    private CoreSupplierFormController? controller;
    private string organizationName = "";
    /// <summary>
    /// True while Render writes field text, so the TextChanged events that writing raises are not
    /// reported back to the controller as user edits.
    /// </summary>
    private bool rendering;

    public CoreSupplierApplicationPage()
    {
        root = new StackPanel { Spacing = 12, Padding = new Thickness(24), MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(new TextBlock { Text = "Заявка поставщика", FontSize = 24 });
        root.Children.Add(organization);
        root.Children.Add(new TextBlock { Text = "Размещение бесплатно, комиссия — 0. Поставщик выставляет покупателю счёт напрямую и организует доставку. Перед публикацией требуется модерация.", TextWrapping = TextWrapping.Wrap });
        root.Children.Add(status);
        root.Children.Add(review);
        root.Children.Add(pending);
        // Every text box sends a full snapshot of all five fields through Edit on each change, not
        // just its own value.
        foreach (TextBox field in Fields())
        {
            root.Children.Add(field);
            field.TextChanged += (_, _) => Edit();
        }
        root.Children.Add(error);
        foreach (Button button in new[] { submit, retry, refresh, useServer })
            root.Children.Add(button);
        submit.Click += async (_, _) => { if (controller is not null) await controller.SubmitAsync(false); };
        retry.Click += async (_, _) => { if (controller is not null) await controller.SubmitAsync(true); };
        refresh.Click += async (_, _) => { if (controller is not null) await controller.LoadAsync(false); };
        useServer.Click += async (_, _) =>
        {
            // The instance is captured before the dialog because the page may be cleared while the
            // dialog is open; the ReferenceEquals check afterwards stops a load into a controller
            // that was detached and disposed in the meantime.
            var controller = this.controller;
            if (controller is not { State.CanUseServer: true }) return;
            if (await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Загрузить данные сервера?",
                Content = "Введённые поля будут заменены актуальными данными заявки. После загрузки проверьте их перед отправкой.",
                PrimaryButtonText = "Загрузить",
                CloseButtonText = "Оставить введённое"
            }.ShowAsync() == ContentDialogResult.Primary && ReferenceEquals(this.controller, controller))
                await controller.LoadAsync(true);
        };
        Content = new ScrollViewer { Content = root };
        // Unloading also clears, so the controller is released even when the page leaves without a
        // navigation event.
        Unloaded += (_, _) => Clear();
        Render();
    }

    private static TextBlock Label() => new() { TextWrapping = TextWrapping.Wrap };
    private static TextBox Input(string title, int length) => new() { Header = title, MaxLength = length, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// This order must match the values array in Render and the CoreSupplierDetails arguments in
    /// Edit, since both map fields by position.
    /// </summary>
    private TextBox[] Fields() => [displayName, contactName, email, phone, delivery];

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Clear renders the empty state first; the status line is then overwritten with a fixed
        // message.
        Clear();
        status.Text = "Предварительный просмотр недоступен в этой сборке.";
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        Clear();
        base.OnNavigatedFrom(e);
    }

    private void Clear()
    {
        var oldController = controller;
        // Changed is unhooked and the field nulled before Dispose, so a late notification cannot
        // re-render from the disposed controller and the Render below sees the empty state.
        if (oldController is not null) { oldController.Changed -= Changed; controller = null; oldController.Dispose(); }
        organizationName = "";
        Render();
    }

    /// <summary>
    /// Render is queued on the page's dispatcher, so it runs on the UI thread whichever thread
    /// raises Changed.
    /// </summary>
    private void Changed() => DispatcherQueue.TryEnqueue(Render);
    private void Edit()
    {
        // Skipped during Render; otherwise each programmatic assignment would send a half-updated
        // snapshot back to the controller.
        if (!rendering) controller?.Edit(new CoreSupplierDetails(displayName.Text, contactName.Text, email.Text, phone.Text, delivery.Text));
    }

    private void Render()
    {
        var state = controller?.State ?? CoreSupplierFormState.Empty;
        rendering = true;
        try
        {
            string[] values = [state.Details.DisplayName, state.Details.ContactName, state.Details.Email, state.Details.Phone, state.Details.DeliveryTerms];
            organization.Text = state.Active ? "Организация: " + organizationName : "";
            TextBox[] fields = Fields();
            for (var i = 0; i < fields.Length; i++)
            {
                // Text is assigned only when it differs, which avoids extra TextChanged events and
                // leaves a box the user is typing in untouched.
                if (fields[i].Text != values[i]) fields[i].Text = values[i];
                fields[i].IsReadOnly = !state.CanEdit;
            }
            // Checks run in priority order: an inactive session wins over Busy, Busy wins over an
            // unconfirmed status, and only a checked state shows the server status text.
            status.Text = !state.Active ? "Сеанс завершён или раздел закрыт."
                : state.Busy ? "Проверяем заявку…"
                : !state.ServerChecked ? "Актуальный статус пока не подтверждён."
                : CoreSupplierPresentation.Status(state.Server?.Status);
            // The moderator note gets a different prefix when the status is unconfirmed, marking
            // it as the last value received rather than a current one.
            review.Text = state.Server?.ReviewNote is { Length: > 0 } note ? (state.ServerChecked ? "Комментарий модератора: " : "Последний полученный комментарий модератора: ") + note : "";
            // Only one notice is shown, chosen with Unresolved first, then VersionChanged, then
            // Dirty.
            pending.Text = state.Unresolved ? "Сохранена неподтверждённая попытка. Поля заблокированы. Повтор использует прежние данные и тот же номер команды."
                : state.VersionChanged ? "Версия заявки изменилась. Введённые поля сохранены на экране; перед новой отправкой загрузите актуальные данные сервера."
                : state.Dirty ? "Введённые изменения ещё не отправлены и сохраняются только на этом экране."
                : "";
            error.Text = CoreSupplierPresentation.Error(state.Error);
            submit.IsEnabled = state.CanSubmit;
            retry.IsEnabled = state.CanRetry;
            // Retry appears only while an unconfirmed attempt exists; useServer is likewise hidden
            // whenever it cannot be used.
            retry.Visibility = state.Unresolved ? Visibility.Visible : Visibility.Collapsed;
            refresh.IsEnabled = state.Active && !state.Busy;
            useServer.IsEnabled = state.CanUseServer;
            useServer.Visibility = state.CanUseServer ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { rendering = false; }
    }
}
