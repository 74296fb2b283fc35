using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application;
using FuneralCRM.Domain.Orders;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace FuneralCRM.WinUI;

public sealed partial class CoreDirectoriesPage : Page
{
    private readonly StackPanel root = new() { Spacing = 12, Padding = new(24) };
    private readonly StackPanel list = new() { Spacing = 10 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox search = new() { PlaceholderText = "Поиск" };
    private App App => (App)Microsoft.UI.Xaml.Application.Current;
    private FuneralCRM.Application.Presentation.PresentationContext context;
    private CoreDirectoriesSnapshot snapshot;
    private IReadOnlyList<OrderReadItem> orders = [];
    private CancellationTokenSource stop;
    private long generation;
    private bool active;
    private string section = "clients";
    public event Action<long> OrderRequested;
    private readonly DispatcherQueue uiQueue;

    public CoreDirectoriesPage()
    {
        var scroll = new ScrollViewer { Content = root }; Content = scroll;
        uiQueue = DispatcherQueue;
        Unloaded += (_, _) => Clear();
        search.TextChanged += (_, _) => Render();
    }

    private void OnSessionEnded() { var version = Volatile.Read(ref generation); try { stop?.Cancel(); } catch (ObjectDisposedException) { } uiQueue.TryEnqueue(() => { if (version == generation) Clear(); }); }

    private void Clear()
    {
        App.CoreClient.Session.SessionEnded -= OnSessionEnded;
        active = false; generation++; stop?.Cancel(); stop?.Dispose(); stop = null; context = null; snapshot = null; orders = []; root.Children.Clear(); list.Children.Clear(); status.Text = ""; search.Text = "";
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Clear();
        context = e.Parameter is CoreDirectoriesNavigation navigation ? navigation.Context : e.Parameter as FuneralCRM.Application.Presentation.PresentationContext;
        section = e.Parameter is CoreDirectoriesNavigation selected ? selected.Section : "clients";
        active = true;
        App.CoreClient.Session.SessionEnded += OnSessionEnded;
        if (context is not null) _ = Load();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) { Clear(); base.OnNavigatedFrom(e); }

    private async Task Load()
    {
        stop?.Cancel();
        stop?.Dispose();
        stop = new();
        var ct = stop.Token;
        var version = ++generation;
        snapshot = null;
        orders = [];
        list.Children.Clear();
        root.Children.Clear();
        root.Children.Add(status);
        status.Text = "Загрузка…";
        var captured = context;
        try
        {
            var loaded = await App.CoreOrders.Directories.RefreshAsync(captured, ct);
            ct.ThrowIfCancellationRequested();
            if (!active || generation != version) return;
            IReadOnlyList<OrderReadItem> linked = [];
            try { linked = (await App.CoreReads.OrdersAsync(captured, ct)).Orders; } catch (OperationCanceledException) { throw; } catch { }
            captured.Validate(await App.CoreClient.Session.SnapshotAsync(ct));
            if (!active || generation != version || captured != context) return;
            snapshot = loaded;
            orders = linked;
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            foreach (var (name, title) in new[] { ("clients", "Клиенты"), ("deceased", "Покойные"), ("cemeteries", "Кладбища") })
            { var tab = new Button { Content = title }; tab.Click += (_, _) => { section = name; search.Text = ""; Render(); }; tabs.Children.Add(tab); }
            var refresh = new Button { Content = "Обновить" }; refresh.Click += async (_, _) => await Load(); tabs.Children.Add(refresh);
            root.Children.Add(tabs);
            root.Children.Add(search);
            root.Children.Add(list);
            status.Text = "";
            Render();
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (active && generation == version)
            {
                snapshot = null;
                list.Children.Clear();
                status.Text = "Не удалось загрузить справочники. Проверьте подключение и доступ.";
                var repeat = new Button { Content = "Повторить загрузку" }; repeat.Click += async (_, _) => await Load(); root.Children.Add(repeat);
            }
        }
    }

    private void Text(string text) => list.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
    private void Link(string title, Action show)
    {
        var version = generation;
        var button = new Button { Content = title, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => { if (active && version == generation && snapshot is not null) show(); };
        list.Children.Add(button);
    }
    private void CemeteryLink(CoreDirectoryCemetery c)
    {
        var version = generation;
        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new TextBlock { Text = c.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var detail = string.Join(" · ", new[] { c.District is null ? null : $"{c.District} район".Replace("район район", "район"), c.City, c.Address }.Where(s => !string.IsNullOrWhiteSpace(s)));
        content.Children.Add(new TextBlock { Text = detail.Length == 0 ? "Адрес не указан" : detail, FontSize = 12, Opacity = .72, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });
        var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        button.Click += (_, _) => { if (active && version == generation && snapshot is not null) Cemetery(c); };
        list.Children.Add(button);
    }

    private void Render()
    {
        list.Children.Clear();
        if (!active || snapshot is not { } s || context is null) return;
        var q = search.Text;
        search.PlaceholderText = section == "clients" ? "Поиск по ФИО, телефону или адресу" : section == "deceased" ? "Поиск по ФИО" : "Поиск по названию, району или адресу";
        if (CoreDirectoryRules.CanCreate(section, CoreDirectoryRules.CanWriteCemetery(context.ServerRole, context.Service.CanWrite)) && CoreDirectoryRules.EditorAvailable(section, DebugBuild))
            Link("Добавить кладбище", () => Frame.Navigate(typeof(CoreDirectoryEditorPage), new CoreDirectoryNavigation(context, section, null)));
        if (section == "clients")
        {
            foreach (var c in s.Clients.Where(c => CoreDirectoryRules.Matches(q, [c.FullName, c.Address, CoreDirectoryRules.ClientPhone(c, context.ServerRole, context.Permissions)])).OrderBy(c => c.FullName, StringComparer.CurrentCultureIgnoreCase))
                Link(c.FullName, () => Client(c));
        }
        else if (section == "deceased")
        {
            foreach (var d in s.Deceased.Where(d => CoreDirectoryRules.Matches(q, [d.FullName])).OrderBy(d => d.FullName, StringComparer.CurrentCultureIgnoreCase))
                Link(d.FullName, () => Deceased(d));
        }
        else
        {
            foreach (var c in s.Cemeteries.Where(c => CoreDirectoryRules.Matches(q, [c.Name, c.District, c.City, c.Address])).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
                CemeteryLink(c);
        }
        if (list.Children.OfType<Button>().All(b => b.Content as string == "Добавить кладбище")) Text(s.Clients.Count == 0 && section == "clients" && q.Length == 0 ? "Клиентов пока нет. Они появятся из оформленных заказов." : "Записи не найдены.");
    }

    private void Orders(IReadOnlyList<CoreDirectoryLinkedOrder> linked)
    {
        Text("Заказы");
        if (linked.Count == 0) { Text("Нет заказов"); return; }
        var version = generation;
        foreach (var row in linked)
        {
            var content = new Grid { ColumnSpacing = 12 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = row.Title, FontWeight = FontWeights.SemiBold });
            texts.Children.Add(new TextBlock { Text = row.BurialLine, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            content.Children.Add(texts);
            var badge = new Border { Background = Hex(row.StatusBackground), CornerRadius = new(12), Padding = new(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = row.StatusTitle, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Hex(row.StatusForeground) } };
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);
            var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            var id = row.Id;
            button.Click += (_, _) => { if (active && version == generation) OrderRequested?.Invoke(id); };
            list.Children.Add(button);
        }
    }
    private void Client(CoreDirectoryClient c)
    {
        list.Children.Clear(); Link("Назад к списку", Render);
        Edit("clients", c.Record.ServerId);
        Text(c.FullName);
        var phone = CoreDirectoryRules.ClientPhone(c, context.ServerRole, context.Permissions); if (phone is not null) Text($"Телефон: {phone}");
        if (c.Address is { } address) Text($"Адрес: {address}");
        if (c.Note is { } note) Text(note);
        var deceased = snapshot.Deceased.Where(d => d.ClientId == c.Record.ServerId).ToArray();
        if (deceased.Length != 0)
        {
            Text("Покойные");
            foreach (var d in deceased) Link(d.FullName, () => Deceased(d));
        }
        Orders(CoreDirectoryRules.LinkedOrders(orders, c.FullName, null, c.Record.ServerId, null));
    }

    private void Deceased(CoreDirectoryDeceased d)
    {
        list.Children.Clear(); Link("Назад к списку", Render);
        Edit("deceased", d.Record.ServerId);
        Text(d.FullName);
        if (d.BirthDate is { } birth) Text($"Дата рождения: {BusinessDate(birth)}");
        if (d.DeathDate is { } death) Text($"Дата смерти: {BusinessDate(death)}");
        if (d.Religion is { } religion) Text(religion);
        if (d.RitualNotes is { } notes) Text(notes);
        if (d.Notes is { } extra) Text(extra);
        var cemetery = CoreDirectoryRules.DeceasedCemetery(orders, d.FullName, d.Record.ServerId);
        if (cemetery is not null) Text($"Кладбище: {cemetery}");
        if (d.ClientId is { } id && snapshot.Clients.SingleOrDefault(c => c.Record.ServerId == id) is { } client) { Text($"Клиент: {client.FullName}"); Link("Открыть карточку клиента", () => Client(client)); }
        Orders(CoreDirectoryRules.LinkedOrders(orders, null, d.FullName, null, d.Record.ServerId));
    }
    private static bool DebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif

    private void Edit(string family, string id)
    {
        if (CoreDirectoryRules.EditorAvailable(family, DebugBuild) && CoreDirectoryRules.CanWriteCemetery(context.ServerRole, context.Service.CanWrite))
            Link("Редактировать", () => Frame.Navigate(typeof(CoreDirectoryEditorPage), new CoreDirectoryNavigation(context, family, id)));
    }

    private string BusinessDate(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, TimeZoneInfo.FindSystemTimeZoneById(context.Country.Timezone)).ToString("dd.MM.yyyy");

    private void Cemetery(CoreDirectoryCemetery c)
    {
        list.Children.Clear(); Link("Назад к списку", Render);
        Edit("cemeteries", c.Record.ServerId);
        Text(c.Name);
        if (c.City is { } city) Text($"Населённый пункт: {city}");
        if (c.District is { } district) Text($"Район: {district}");
        if (c.Address is { } address) Text($"Адрес: {address}");
        if (c.Latitude is { } lat && c.Longitude is { } lon) Text($"Координаты: {lat}, {lon}");
    }

    private static SolidColorBrush Hex(string hex)
    {
        var value = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return new(Microsoft.UI.ColorHelper.FromArgb(255, (byte)(value >> 16), (byte)(value >> 8), (byte)value));
    }
}
