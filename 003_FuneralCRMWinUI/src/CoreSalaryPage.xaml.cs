/*
 * Shows a monthly payroll page built entirely in code: on navigation it fetches a session
 * snapshot, the salary records and, for privileged users, a staff name map, then renders per-staff
 * cards for the selected month. A generation counter plus a cancellation source let navigation,
 * reloads and unloading discard late results from earlier loads. Managers get dialogs for
 * penalties, agent rates, staff rates and marking records paid. Each write goes through one
 * guarded path that saves against the current snapshot and then reloads everything.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain.Time;
using FuneralCRM.Infrastructure.CoreApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Globalization;

namespace FuneralCRM.WinUI;

public sealed partial class CoreSalaryPage : Page
{
    private App App => (App)Microsoft.UI.Xaml.Application.Current;
    /// <summary>
    /// Root layout rebuilt by each Load; list holds only the month's cards and is cleared by every
    /// Render.
    /// </summary>
    private readonly StackPanel root = new() { Spacing = 12, Padding = new Thickness(24) };
    private readonly StackPanel list = new() { Spacing = 10 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock period = new() { FontSize = 16 };
    private PresentationContext? context;
    private IReadOnlyList<CoreSalaryRecord>? rows;
    /// <summary>
    /// Keys are staff ids lowercased with ToLowerInvariant, so lookups must lowercase the id the
    /// same way.
    /// </summary>
    private Dictionary<string, string> names = new(StringComparer.Ordinal);
    private CoreSnapshot? snapshot;
    /// <summary>
    /// busy is true while a write runs; it blocks new writes and disables pay buttons on re-render.
    /// </summary>
    private bool canManage, busy;
    private readonly CoreSalaryWrites writes;
    private CancellationTokenSource? stop;
    /// <summary>
    /// Incremented by Clear and each Load; a load applies its results only while the counter still
    /// equals the value it took.
    /// </summary>
    private long generation;
    private bool active;
    /// <summary>
    /// Start month for navigation; the arrow buttons shift it by whole months and OnNavigatedTo
    /// resets it.
    /// </summary>
    private DateTimeOffset month = BusinessTime.Now;

    public event EventHandler? BackRequested;

    public CoreSalaryPage()
    {
        // The UI has no XAML content; the scroll viewer wraps the root panel that Load fills.
        writes = new(App.CoreClient);
        Content = new ScrollViewer { Content = root };
        Unloaded += (_, _) => Clear();
    }

    /// <summary>
    /// Resets the page to an inert state: bumping generation and cancelling stop make any in-flight
    /// Load return without touching the UI.
    /// </summary>
    private void Clear()
    {
        active = false;
        generation++;
        stop?.Cancel();
        stop?.Dispose();
        stop = null;
        context = null;
        rows = null;
        snapshot = null;
        canManage = busy = false;
        names = new(StringComparer.Ordinal);
        root.Children.Clear();
        list.Children.Clear();
        status.Text = "";
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Clear();
        // A parameter that is not a PresentationContext leaves context null, and then nothing is
        // loaded.
        context = e.Parameter as PresentationContext;
        active = true;
        month = BusinessTime.Now;
        if (context is not null) _ = Load();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        Clear();
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// The signed-in user matches case-insensitively and gets a "you" label; unknown ids fall back
    /// to a generic staff label.
    /// </summary>
    private string StaffName(string id) =>
        string.Equals(id, context?.UserId, StringComparison.OrdinalIgnoreCase) ? "Вы" :
        names.TryGetValue(id.ToLowerInvariant(), out var n) ? n : "Сотрудник";

    private async Task Load()
    {
        // Cancels an earlier load before starting, so repeated refresh clicks leave only the
        // newest request live.
        stop?.Cancel(); stop?.Dispose();
        stop = new(); var ct = stop.Token;
        var version = generation + 1; generation = version;
        rows = null;
        list.Children.Clear(); root.Children.Clear();
        var back = new Button { Content = "Назад" };
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        root.Children.Add(back);
        root.Children.Add(new TextBlock { Text = "Зарплата", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"] });
        root.Children.Add(status);
        status.Text = "Загружаем начисления…";
        // Captured so that after the awaits the code can tell whether navigation replaced the
        // context meanwhile.
        var captured = context!;
        try
        {
            var snap = await App.CoreClient.Session.SnapshotAsync(ct);
            captured.Validate(snap);
            var data = await new CoreSalarySource(App.CoreClient, App.CoreIds).ReadAsync(snap, ct);
            // Names are fetched only for users who see all records or can manage; others get an
            // empty map, so cards show the generic label except for themselves.
            if (FuneralCRM.Application.CoreApi.CoreSalaryRules.SeesAll(captured.Permissions)
                || FuneralCRM.Application.CoreApi.CoreSalaryWriteRules.CanManage(snap.Context.Organization))
            {
                try
                {
                    // A failed staff fetch is ignored so salary data still shows; cancellation is
                    // rethrown to stop the whole load.
                    foreach (var member in await new CoreTasksWrites(App.CoreClient).StaffAsync(snap, ct))
                        names[member.Id.ToLowerInvariant()] = member.Name;
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
            ct.ThrowIfCancellationRequested();
            // Results are dropped if the page was left, a newer Load started, or the context
            // changed during the awaits.
            if (!active || generation != version || !ReferenceEquals(captured, context)) return;
            rows = data;
            snapshot = snap;
            // canManage controls both the extra nav buttons added below and the pay buttons drawn
            // by Render.
            canManage = FuneralCRM.Application.CoreApi.CoreSalaryWriteRules.CanManage(snap.Context.Organization);
            var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var prev = new Button { Content = "‹" };
            // Changing month only re-filters already loaded rows; no request is made.
            prev.Click += (_, _) => { month = month.AddMonths(-1); Render(); };
            var next = new Button { Content = "›" };
            next.Click += (_, _) => { month = month.AddMonths(1); Render(); };
            var refresh = new Button { Content = "Обновить" };
            refresh.Click += async (_, _) => await Load();
            nav.Children.Add(prev); nav.Children.Add(period);
            nav.Children.Add(next); nav.Children.Add(refresh);
            root.Children.Add(nav);
            root.Children.Add(list);
            status.Text = "";
            if (canManage)
            {
                var fine = new Button { Content = "Штраф" };
                fine.Click += async (_, _) => await Penalty();
                nav.Children.Add(fine);
                var rate = new Button { Content = "Ставка агента" };
                rate.Click += async (_, _) => await AgentRate();
                nav.Children.Add(rate);
                var staff = new Button { Content = "Ставки сотрудников" };
                staff.Click += async (_, _) => await StaffRate();
                nav.Children.Add(staff);
                // With sets opacity inline on the newly created TextBlock.
                root.Children.Add(new TextBlock()
                {
                    Text = "Премии и корректировки — в мобильном приложении.",
                    TextWrapping = TextWrapping.Wrap
                }.With(text => text.Opacity = .7));
            }
            Render();
        }
        catch (OperationCanceledException) { }
        catch
        {
            // A failure from a superseded or inactive load is ignored so it cannot overwrite a
            // newer page.
            if (!active || generation != version) return;
            rows = null;
            status.Text = "Не удалось загрузить зарплату. Проверьте подключение и доступ.";
            var again = new Button { Content = "Повторить" };
            again.Click += async (_, _) => await Load();
            root.Children.Add(again);
        }
    }
    /// <summary>
    /// Returns true only when the primary button is pressed; closing or cancelling gives false.
    /// </summary>
    private async Task<bool> Ask(string title, UIElement content, string primary)
    {
        ContentDialog dialog = new()
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "Отмена",
            XamlRoot = XamlRoot
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Runs one save against the current snapshot. busy is set and Render called first so pay
    /// buttons go disabled while the request runs.
    /// </summary>
    private async Task Write(Func<CoreSnapshot, Task> action)
    {
        if (busy || snapshot is null || !active) return;
        var captured = context;
        busy = true; Render(); status.Text = "Сохраняем…";
        try
        {
            await action(snapshot);
            // A successful write reloads data and snapshot so the next write uses fresh state;
            // skipped if the context changed.
            if (active && ReferenceEquals(captured, context)) await Load();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // WriteFailure maps the exception to an outcome and a user message.
            var (outcome, text) = CoreSalaryWriteRules.WriteFailure(exception);
            if (outcome == CoreMutationOutcome.Conflict && active && ReferenceEquals(captured, context))
            {
                // On a conflict busy is cleared before reloading so the rebuilt pay buttons come
                // back enabled; the message is set after Load because a successful Load blanks the
                // status.
                busy = false;
                await Load();
            }
            if (active) status.Text = text;
        }
        finally { busy = false; if (active) Render(); }
    }

    private async Task Penalty()
    {
        StackPanel panel = new() { Spacing = 8 };
        ComboBox staff = new() { PlaceholderText = "Сотрудник", HorizontalAlignment = HorizontalAlignment.Stretch, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        // Items are id/name pairs sorted by display name ignoring case; the combo shows Value and
        // selects Key.
        foreach (var item in names.OrderBy(n => n.Value, StringComparer.CurrentCultureIgnoreCase)) staff.Items.Add(item);
        TextBox amount = new() { PlaceholderText = "Сумма, руб." };
        TextBox reason = new() { PlaceholderText = "Причина", MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(staff); panel.Children.Add(amount); panel.Children.Add(reason);
        if (!await Ask("Штраф", panel, "Сохранить")) return;
        if (staff.SelectedItem is not KeyValuePair<string, string> who) { status.Text = "Выберите сотрудника."; return; }
        var parsed = CoreSalaryWriteRules.ParseMoney(amount.Text);
        // ParseMoney yields cents or null; null, zero and negative amounts are rejected with a
        // status message.
        if (parsed is not { } cents || cents <= 0) { status.Text = "Введите сумму больше нуля."; return; }
        var text = CoreSalaryWriteRules.PenaltyDescription(null, reason.Text);
        await Write(s => writes.CreatePenaltyAsync(s, who.Key, cents, text));
    }

    private async Task MarkPaid(CoreSalaryRecord r)
    {
        TextBox reference = new() { PlaceholderText = "Основание (ведомость, платёжка)", MaxLength = 256 };
        // The dialog title shows the record's amount formatted by CoreSalaryRules.Money.
        if (!await Ask($"Выплачено: {CoreSalaryRules.Money(r.AmountCents)}", reference, "Отметить")) return;
        await Write(s => writes.MarkPaidAsync(s, r, reference.Text));
    }

    /// <summary>
    /// Loads the current agent config before showing the dialog; a missing config becomes a default
    /// record.
    /// </summary>
    private async Task AgentRate()
    {
        if (snapshot is null || busy) return;
        CoreAgentConfig current;
        try { current = await writes.AgentConfigAsync(snapshot) ?? new(0, 0, true, 0); }
        catch { status.Text = "Не удалось загрузить ставку агента."; return; }
        // Cents are shown as rubles in ru-RU format, e.g. 150000 cents shows as "1500,00".
        TextBox fixedBox = new() { Header = "Фиксированная сумма, руб.", Text = ((decimal)current.FixedCents / 100).ToString("0.00", CultureInfo.GetCultureInfo("ru-RU")) };
        // The stored value is multiplied by 100 for display, e.g. 0.05 shows as "5".
        TextBox pct = new() { Header = "Процент от заказа, %", Text = (current.PercentOfOrder * 100).ToString("0.####", CultureInfo.GetCultureInfo("ru-RU")) };
        // Inside this method active names this checkbox, and the save below reads it rather than
        // the page field.
        CheckBox active = new() { Content = "Начислять агентам", IsChecked = current.IsActive };
        StackPanel fields = new() { Spacing = 8 };
        fields.Children.Add(fixedBox); fields.Children.Add(pct); fields.Children.Add(active);
        if (!await Ask("Ставка агента", fields, "Сохранить")) return;
        var moneyParsed = CoreSalaryWriteRules.ParseMoney(fixedBox.Text);
        var percentParsed = CoreSalaryWriteRules.ParsePercent(pct.Text);
        if (moneyParsed is not { } moneyCents || percentParsed is not { } share)
        { status.Text = "Проверьте сумму и процент (0–100)."; return; }
        // The with expression keeps every other field of the loaded config and replaces only the
        // three edited ones.
        await Write(s => writes.SaveAgentConfigAsync(s, current with { FixedCents = moneyCents, PercentOfOrder = share, IsActive = active.IsChecked == true }));
    }

    private async Task StaffRate()
    {
        if (snapshot is null || busy) return;
        IReadOnlyList<CoreStaffPayroll> payroll;
        try { payroll = await writes.StaffPayrollAsync(snapshot); }
        catch { status.Text = "Не удалось загрузить ставки сотрудников."; return; }
        // Without the name map there is no staff to pick, so the dialog is not shown.
        if (names.Count == 0)
        {
            status.Text = "Список сотрудников недоступен. Обновите страницу.";
            return;
        }
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        // Looks up a staff member's payroll by id ignoring case; with no match it builds a default
        // record of type "DEFAULT".
        CoreStaffPayroll Current(string id) => payroll.FirstOrDefault(p => string.Equals(p.StaffId, id, StringComparison.OrdinalIgnoreCase)) ?? new(id, "DEFAULT", 0, 0, 1, 0, null);
        ComboBox staff = new() { Header = "Сотрудник", HorizontalAlignment = HorizontalAlignment.Stretch, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        foreach (var item in names.OrderBy(n => n.Value, StringComparer.CurrentCultureIgnoreCase)) staff.Items.Add(item);
        ComboBox type = new() { Header = "Тип оплаты", HorizontalAlignment = HorizontalAlignment.Stretch, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        foreach (var value in CoreSalaryWriteRules.SalaryTypes) type.Items.Add(new KeyValuePair<string, string>(value, CoreSalaryWriteRules.SalaryTypeTitle(value)));
        TextBox fixedBox = new() { Header = "Фиксированная сумма, руб." };
        TextBox pct = new() { Header = "Процент от заказа, %" };
        TextBox coef = new() { Header = "Личный коэффициент" };
        // Local function that shadows the page's Load; it refills the fields from the chosen staff
        // member's current payroll whenever the selection changes.
        void Load()
        {
            if (staff.SelectedItem is not KeyValuePair<string, string> item) return;
            var value = Current(item.Key);
            // A salary type not in SalaryTypes gives IndexOf -1, which Math.Max turns into the
            // first option.
            type.SelectedIndex = Math.Max(0, Array.IndexOf(CoreSalaryWriteRules.SalaryTypes, value.SalaryType));
            fixedBox.Text = ((decimal)value.FixedCents / 100).ToString("0.00", ru);
            pct.Text = (value.PercentOfOrder * 100).ToString("0.####", ru);
            coef.Text = value.Coefficient.ToString("0.###", ru);
        }
        staff.SelectionChanged += (_, _) => Load();
        StackPanel fields = new() { Spacing = 8 };
        fields.Children.Add(staff); fields.Children.Add(type);
        fields.Children.Add(fixedBox); fields.Children.Add(pct); fields.Children.Add(coef);
        if (!await Ask("Ставка сотрудника", fields, "Сохранить")) return;
        if (staff.SelectedItem is not KeyValuePair<string, string> chosen || type.SelectedItem is not KeyValuePair<string, string> mode)
        { status.Text = "Выберите сотрудника и тип оплаты."; return; }
        var moneyParsed = CoreSalaryWriteRules.ParseMoney(fixedBox.Text);
        var percentParsed = CoreSalaryWriteRules.ParsePercent(pct.Text);
        var coefficientParsed = CoreSalaryWriteRules.ParseCoefficient(coef.Text);
        if (moneyParsed is not { } money || percentParsed is not { } percent || coefficientParsed is not { } highlight)
        { status.Text = "Проверьте сумму, процент (0–100) и коэффициент (0–1000)."; return; }
        // Starts from the chosen member's stored record, or the default one, so fields the dialog
        // does not edit are kept.
        var draft = Current(chosen.Key) with
        { SalaryType = mode.Key, FixedCents = money, PercentOfOrder = percent, Coefficient = highlight };
        await Write(s => writes.SaveStaffPayrollAsync(s, draft));
    }

    /// <summary>
    /// Wraps a card's content in a rounded border using the theme's card stroke brush.
    /// </summary>
    private static Border Card(UIElement child) => new()
    {
        Child = child,
        Padding = new Thickness(12),
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
        BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"]
    };

    private void Render()
    {
        list.Children.Clear();
        // Nothing is drawn until Load has stored rows and while the page is active with a context.
        if (!active || rows is null || context is null) return;
        var (from, to) = CoreSalaryRules.Month(month);
        period.Text = from.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("ru-RU"));
        // Rows are kept in the half-open range [from, to) and shown newest first; a row with a
        // null Date compares false and is left out.
        var slice = rows.Where(r => r.Date >= from && r.Date < to).OrderByDescending(r => r.Date).ToArray();
        if (slice.Length == 0) { list.Children.Add(new TextBlock { Text = "За период начислений нет" }); return; }
        // Summarize yields one summary per staff member; each card then lists that member's rows
        // from the same slice.
        foreach (var summary in CoreSalaryRules.Summarize(slice))
        {
            StackPanel card = new() { Spacing = 4 };
            card.Children.Add(new TextBlock { Text = StaffName(summary.StaffId), FontSize = 16 });
            card.Children.Add(new TextBlock { Text = "Начислено: " + CoreSalaryRules.Money(summary.AccruedCents) });
            if (summary.PenaltyCents != 0)
                card.Children.Add(new TextBlock { Text = "Штрафы: " + CoreSalaryRules.Money(summary.PenaltyCents) });
            card.Children.Add(new TextBlock { Text = "Выплачено: " + CoreSalaryRules.Money(summary.PaidCents) });
            card.Children.Add(new TextBlock { Text = "К выплате: " + CoreSalaryRules.Money(summary.UnpaidCents) });
            foreach (var row in slice.Where(r => r.StaffId == summary.StaffId))
            {
                // A pay button is offered only to managers, for unpaid rows with a positive
                // amount; it is disabled while a write is busy.
                if (canManage && !row.IsPaid && row.AmountCents > 0)
                {
                    // Copied to a local so each button's handler refers to its own row.
                    var record = row;
                    var pay = new Button
                    {
                        Content = "Выплачено",
                        IsEnabled = !busy,
                        Padding = new Thickness(8, 2, 8, 2)
                    };
                    pay.Click += async (_, _) => await MarkPaid(record);
                    card.Children.Add(pay);
                }
                // The line joins date, type title and amount, then adds a paid marker and the
                // trimmed description only when present.
                card.Children.Add(new TextBlock
                {
                    Text = $"{row.Date?.ToBusiness():dd.MM.yyyy} · {CoreSalaryRules.TypeTitle(row.Type)} · {CoreSalaryRules.Money(row.AmountCents)}{(row.IsPaid ? " · выплачено" : "")}{(string.IsNullOrWhiteSpace(row.Description) ? "" : " · " + row.Description.Trim())}",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = .85
                });
            }
            list.Children.Add(Card(card));
        }
    }
}

file static class SalaryPageExtensions
{
    /// <summary>
    /// Applies change to the same TextBlock and returns it, so a property can be set inside an
    /// object-creation expression.
    /// </summary>
    public static TextBlock With(this TextBlock value, Action<TextBlock> change) { change(value); return value; }
}
