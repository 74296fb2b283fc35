/*
 * Shows a journal of outgoing Telegram messages loaded through the core client. It offers a status
 * filter, a toggle between recent history and a separately kept queue of older unfinished items, a
 * retry for failed items and a way to resume a pending PDF relay. Navigating to the page sets the
 * context and a cancellation source, subscribes to window activation and starts a 30-second timer.
 * Leaving the page undoes each of those and clears the UI. Refresh, Retry and ContinuePdf share
 * one busy flag, so only one runs at a time, and each writes to the UI only while its captured
 * context is still current and its token is uncancelled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>Core-backed delivery journal.</summary>
public sealed partial class CoreTelegramOutboxPage : Page
{
    /// <summary>
    /// Container for the rebuilt cards; Refresh clears it before adding the new set, and leaving
    /// the page empties it.
    /// </summary>
    readonly StackPanel rows = new() { Spacing = 10 };
    readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Refresh casts SelectedIndex straight to CoreTelegramFilter, so these four entries must stay
    /// in the same order as that enum's values.
    /// </summary>
    readonly ComboBox filter = new(){ItemsSource=new[]{"Все","Не отправлены","Отправлены","С ошибкой"},SelectedIndex=0};
    readonly Button savedQueue = new(){Content="Сохранённая очередь старше недели"};
    /// <summary>
    /// When true, the list shows the old saved queue instead of the filtered history, and the
    /// filter is disabled.
    /// </summary>
    bool showSavedQueue;
    /// <summary>
    /// Ticks every 30 seconds, but the handler only refreshes while the window is in the
    /// foreground.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Held in a field so OnNavigatedFrom can hide a dialog that Retry or ContinuePdf still has
    /// open.
    /// </summary>
    ContentDialog? retryDialog;
    private PresentationContext? context;
    private CancellationTokenSource? lifetime;
    /// <summary>
    /// Not a queue: a tick, click or activation that arrives while an operation runs is dropped,
    /// not deferred.
    /// </summary>
    private bool busy;
    bool foreground = true;
    private static App Host => (App)Microsoft.UI.Xaml.Application.Current;
    public event System.EventHandler? BackRequested;

    public CoreTelegramOutboxPage()
    {
        InitializeComponent();
        var panel = new StackPanel { Spacing = 14, Padding = new Thickness(24), MaxWidth = 1100 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var back = new Button { Content = "Назад" };
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        var refresh = new Button { Content = "Обновить" };
        refresh.Click += async (_, _) => await Refresh();
        // Resetting SelectedIndex in OnNavigatedTo also raises this when the index was not already
        // 0, so a refresh may start before the explicit one there, which then returns on the busy
        // guard.
        filter.SelectionChanged += async (_, _) => await Refresh();
        savedQueue.Click += async (_, _) =>
        {
            showSavedQueue = !showSavedQueue;
            savedQueue.Content = showSavedQueue ? "Вернуться к истории за 7 суток"
                                                : "Сохранённая очередь старше недели";
            await Refresh();
        };
        head.Children.Add(back);
        head.Children.Add(new TextBlock { Text = "Исходящие", FontSize = 26 });
        head.Children.Add(refresh);
        head.Children.Add(filter);
        head.Children.Add(savedQueue);
        panel.Children.Add(head);
        panel.Children.Add(new TextBlock
        {
            Text = "Сообщения этого устройства и аккаунта за последние 7 суток. Старые неотправленные записи остаются в очереди доставки.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(state);
        panel.Children.Add(rows);
        Content = new ScrollViewer { Content = panel };
        timer.Tick += async (_, _) => { if (foreground) await Refresh(); };
    }

    /// <summary>
    /// Context and lifetime must be set before the filter reset and the refresh, because Refresh
    /// returns at once while either is null.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        this.context = e.Parameter as PresentationContext;
        lifetime = new CancellationTokenSource();
        showSavedQueue = false;
        filter.SelectedIndex = 0;
        // Matched by the unsubscribe in OnNavigatedFrom, so the window stops calling into this
        // page once it is left.
        if (Host.MainWindowInstance is { } window) window.Activated += Activated;
        timer.Start();
        await Refresh();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        timer.Stop();
        retryDialog?.Hide();
        retryDialog = null;
        if (Host.MainWindowInstance is { } window) window.Activated -= Activated;
        // Cancelling makes pending awaits end with OperationCanceledException, which the
        // operations swallow; clearing context also makes their later context checks fail.
        lifetime?.Cancel();
        lifetime?.Dispose();
        lifetime = null;
        this.context = null;
        rows.Children.Clear();
        state.Text = "";
        base.OnNavigatedFrom(e);
    }

    async void Activated(object sender, WindowActivatedEventArgs args)
    {
        // Every state except Deactivated counts as foreground, so regaining focus triggers an
        // immediate refresh.
        foreground = args.WindowActivationState != WindowActivationState.Deactivated;
        if (foreground) await Refresh();
    }

    async Task Refresh()
    {
        if (busy || this.context is null || lifetime is null) return;
        busy = true;
        // Captured before any await so that results arriving after navigation away or re-entry
        // with a new context are discarded.
        var expected = this.context;
        var ct = lifetime.Token;
        try
        {
            var snapshot = await Host.CoreClient.Session.SnapshotAsync(ct);
            expected.Validate(snapshot);
            if (!CoreTelegramOutbox.CanOpen(snapshot))
            {
                rows.Children.Clear();
                state.Text = "Нет доступа к исходящим.";
                return;
            }
            var journal = await Host.CoreOrders.Telegram.LoadAsync(snapshot, ct);
            CoreTelegramCapabilities? capabilities = null;
            var offline = false;
            // A failure here, other than cancellation, only marks the page offline, so the locally
            // loaded journal is still displayed.
            try { capabilities = await Host.CoreOrders.Telegram.CapabilitiesAsync(snapshot, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { offline = true; }
            // Rechecked after the awaits because the page may have been left while they ran.
            if (ct.IsCancellationRequested || this.context != expected) return;
            rows.Children.Clear();
            state.Text = offline
                ? "Нет связи с сервером. Показана сохранённая локальная история."
                : capabilities is { Configured: true, Enabled: true }
                ? "Локальная история. Статус «Отправлено» подтверждён сервером."
                : "Рассылка организации не настроена или выключена. Очередь сохранена; отправка не выполняется.";
            // Counts unsent items created before the cutoff for the current UTC time; for example,
            // three such items append a note with the number 3 and keep the saved-queue button
            // visible.
            var retained = journal.Items.Count(i => i.Status != CoreTelegramStatus.Sent && i.CreatedAt < CoreTelegramOutbox.Cutoff(DateTimeOffset.UtcNow));
            if (retained > 0) state.Text += $" Старых незавершённых записей: {retained}. Они сохранены отдельно от видимого периода.";
            // Stays visible in saved-queue mode even when the count is zero, so the user can
            // always switch back.
            savedQueue.Visibility = retained > 0 || showSavedQueue ? Visibility.Visible : Visibility.Collapsed;
            filter.IsEnabled = !showSavedQueue;
            // Math.Max maps a SelectedIndex of -1 (no selection) to the first filter value.
            var visible = showSavedQueue ? CoreTelegramOutbox.SavedOldQueue(journal, DateTimeOffset.UtcNow)
                : CoreTelegramOutbox.Visible(journal, DateTimeOffset.UtcNow, (CoreTelegramFilter)Math.Max(0, filter.SelectedIndex));
            // Replaces the whole status text built above while in saved-queue mode.
            if (showSavedQueue) state.Text = "Сохранённые незавершённые записи старше недели. Это отдельная очередь, основной журнал по-прежнему ограничен 7 сутками. Для повтора выберите конкретное сообщение.";
            try
            {
                // A pending PDF relay is shown as a card ahead of the message cards; an API error
                // here is ignored so the journal still renders.
                var pending = await Host.CoreOrders.PdfRelay.PendingAsync(snapshot,ct);
                if(pending is not null)
                {
                    var unit=new StackPanel{Spacing=6};
                    unit.Children.Add(new TextBlock{Text="Подготовка PDF: "+pending.Filename,TextWrapping=TextWrapping.Wrap});
                    var resume=new Button{Content=pending.RevisionConflict?"Добавить подготовленную копию":"Продолжить подготовку отправки"};
                    // The conflict flag captured here picks between the confirm-and-refresh path
                    // and a plain resume in ContinuePdf.
                    resume.Click+=async(_,_)=>await ContinuePdf(pending.RevisionConflict);
                    unit.Children.Add(resume);rows.Children.Add(unit);
                }
            }
            catch(CoreApiException){}
            if (visible.Count == 0) rows.Children.Add(new TextBlock { Text = "За этот период сообщений нет." });
            foreach (var item in visible)
            {
                var details = new StackPanel { Spacing = 6 };
                // Items without text show a title derived from their event name.
                details.Children.Add(new TextBlock { Text = item.Text ?? EventTitle(item.Event), TextWrapping = TextWrapping.Wrap });
                details.Children.Add(new TextBlock { Text = item.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + " · " + Status(item.Status) });
                if (item.Document is { } document) details.Children.Add(new TextBlock { Text = "Файл: " + document.Filename, TextWrapping = TextWrapping.Wrap });
                if (item.ErrorCode is not null) details.Children.Add(new TextBlock { Text = Error(item.ErrorCode), TextWrapping = TextWrapping.Wrap });
                // Only items in the error status get a retry button; queued and sending items do
                // not.
                if (item.Status == CoreTelegramStatus.Error)
                {
                    var retry = new Button { Content = "Повторить" };
                    retry.Click += async (_, _) => await Retry(item);
                    details.Children.Add(retry);
                }
                rows.Children.Add(new Border { Child = details, Padding = new Thickness(16), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) });
            }
        }
        catch (OperationCanceledException) { return; }
        catch (CoreApiException error)
        {
            // An API error clears the list and shows the mapped message; other exceptions below
            // keep the rows already shown.
            if (!ct.IsCancellationRequested && this.context == expected)
            {
                rows.Children.Clear();
                state.Text = Error(error.Code);
            }
        }
        catch (Exception)
        {
            if (!ct.IsCancellationRequested && this.context == expected)
                state.Text = "Не удалось загрузить исходящие. Попробуйте обновить список.";
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Asks for confirmation, then takes a fresh snapshot, validates it against the context and
    /// retries the item by its id.
    /// </summary>
    async Task Retry(CoreTelegramItem item)
    {
        if (busy || this.context is null || lifetime is null || XamlRoot is null) return;
        busy = true;
        var expected = this.context; var ct = lifetime.Token;
        try
        {
            retryDialog = new() { XamlRoot = XamlRoot, Title = "Повторить отправку?",
                Content = "Если Telegram получил сообщение, но ответ потерялся, повтор может создать дубликат. Продолжить?",
                PrimaryButtonText = "Повторить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close };
            // Close is the default button; any result other than Primary returns from inside the
            // try, so finally still clears busy but the refresh at the end is skipped.
            if (await retryDialog.ShowAsync() != ContentDialogResult.Primary) return;
            var snapshot = await Host.CoreClient.Session.SnapshotAsync(ct);
            expected.Validate(snapshot);
            await Host.CoreOrders.Telegram.RetryAsync(snapshot, item.Id, true, ct);
        }
        catch (OperationCanceledException) { }
        catch (CoreApiException error)
        {
            if (this.context == expected && !ct.IsCancellationRequested) state.Text = Error(error.Code);
        }
        catch (Exception)
        {
            // An empty code falls through to the generic message in Error.
            if (this.context == expected && !ct.IsCancellationRequested) state.Text = Error(string.Empty);
        }
        finally { retryDialog = null; busy = false; }
        if (!ct.IsCancellationRequested && this.context == expected) await Refresh();
    }

    /// <summary>
    /// With a revision conflict the user confirms first and the revision is refreshed; otherwise
    /// the relay resumes without a dialog.
    /// </summary>
    async Task ContinuePdf(bool refreshRevision)
    {
        if(busy||this.context is null||lifetime is null)return;busy=true;
        var expected=this.context;var ct=lifetime.Token;
        try
        {
            if(refreshRevision)
            {
                retryDialog=new(){XamlRoot=this.XamlRoot,Title="Добавить подготовленный PDF?",
                    Content="В заказ уже добавлены другие документы. Будет добавлена эта подготовленная копия; её содержимое не изменится.",
                    PrimaryButtonText="Добавить и продолжить",CloseButtonText="Отмена",DefaultButton=ContentDialogButton.Close};
                if(await retryDialog.ShowAsync()!=ContentDialogResult.Primary)return;
            }
            var snapshot=await Host.CoreClient.Session.SnapshotAsync(ct);expected.Validate(snapshot);
            if(refreshRevision)await Host.CoreOrders.PdfRelay.RefreshRevisionAsync(snapshot,ct);
            else await Host.CoreOrders.PdfRelay.ResumeAsync(snapshot,ct);
        }
        catch(OperationCanceledException){}
        catch(Exception exception)
        {
            // Every non-cancellation failure, not only API errors, is turned into text by
            // CorePdfRelay.Message.
            if(this.context==expected&&!ct.IsCancellationRequested)
                state.Text=FuneralCRM.Application.CoreApi.CorePdfRelay.Message(exception);
        }
        finally{retryDialog=null;busy=false;}
        if(this.context==expected&&!ct.IsCancellationRequested)await Refresh();
    }

    /// <summary>
    /// Any event name outside the three listed gets the default label.
    /// </summary>
    static string EventTitle(string e)=>e switch
    {
        "order_confirmed" => "Заказ подтверждён",
        "order_completed" => "Заказ завершён",
        "document_issued" => "Документ заказа",
        _ => "Заказ сохранён"
    };
    /// <summary>
    /// Any status other than the three listed, including the error status, is shown with the error
    /// label.
    /// </summary>
    static string Status(CoreTelegramStatus s)=>s switch
    {
        CoreTelegramStatus.Queued=>"Ожидает отправки",
        CoreTelegramStatus.Sending=>"Проверяется результат отправки",
        CoreTelegramStatus.Sent=>"Отправлено",
        _=>"С ошибкой"
    };
    /// <summary>
    /// Unknown codes, including the empty string, get the generic message that the entry is kept
    /// and can be refreshed or retried; the read-only and forbidden codes share the rights message.
    /// </summary>
    static string Error(string code)=>code switch
    {
        "telegram_delivery_unknown"=>"Результат доставки неизвестен. Явный повтор может создать дубликат.",
        "telegram_not_configured"=>"Рассылка не настроена. Очередь сохранена.",
        "telegram_source_unavailable"=>"Сервер не подтвердил исходную команду заказа.",
        "telegram_rejected"=>"Telegram отклонил отправку.",
        "telegram_source_already_queued"=>"Для этой команды сообщение уже поставлено в очередь другого устройства.",
        "service_read_only" or "forbidden"=>"Отправка недоступна с текущими правами.",
        _=>"Не удалось подтвердить отправку. Запись сохранена; обновите список или повторите явно."
    };
}
