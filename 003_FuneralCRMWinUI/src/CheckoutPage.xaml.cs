/*
 * Collects the checkout form for the current cart and sends it as an OrderDraft, either as a new
 * order or as an edit of an existing one. OnNavigatedTo reads the session and edit snapshot from
 * CheckoutParameter and checks the UseCart permission. In edit mode it opens the edit and fills
 * the controls, then loads reference data and the cart totals, one step after another.
 * SubmitButton_Click builds the draft by overlaying the control values onto _base, validates it,
 * and hands it to either the Checkout or the OrderEdit service. Card visibility follows the
 * order-type index (1 means cremation), the urn-burial switch and the hall switch, and the date
 * checks in MalformedDateFields depend on that visibility.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Orders;
using FuneralCRM.Domain.Cart;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class CheckoutPage : Page
{
    private static readonly string[] DateFormats = ["dd.MM.yyyy"];
    private static readonly string[] DateTimeFormats = ["dd.MM.yyyy HH:mm"];

    private AuthSession? _session;
    private OrderDetailsSnapshot? _editing;
    /// <summary>
    /// Starting record for BuildDraft's with-expression. In edit mode it is replaced by the draft
    /// returned from BeginAsync, so any draft members that BuildDraft does not assign keep the
    /// values held here.
    /// </summary>
    private OrderDraft _base = new(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, null, null, null, null, false, null, null, null, null, false, null);
    /// <summary>
    /// Contact rows in the same order as their cards in ContactsPanel. AddContact caps the list at
    /// 3, and each row's remove handler deletes it from both places.
    /// </summary>
    private readonly List<ContactRow> _contacts = new();

    public event EventHandler? BackRequested;
    /// <summary>
    /// Raised with the order id after a successful submit, for both new orders and edits.
    /// </summary>
    public event Action<long>? OrderCreated;

    public CheckoutPage()
    {
        InitializeComponent();
        // The combo box shows only titles. BuildDraft and Populate map its SelectedIndex back into
        // GraveTypes, so the item order must match that list.
        GraveTypeBox.ItemsSource = CheckoutFormRules.GraveTypes.Select(option => option.Title).ToArray();
        GraveTypeBox.SelectedIndex = 0;
        // The flag is false for the two fields that are later read with ParseDate and true for the
        // four read with ParseDateTime.
        DateFieldPicker.Attach(DeceasedBirthBoxPick, DeceasedBirthBox, false, "Дата рождения");
        DateFieldPicker.Attach(DeceasedDeathBoxPick, DeceasedDeathBox, false, "Дата смерти");
        DateFieldPicker.Attach(CeremonyBoxPick, CeremonyBox, true, "Время выноса");
        DateFieldPicker.Attach(HallTimeBoxPick, HallTimeBox, true, "Время зала");
        DateFieldPicker.Attach(CrematoriumStartBoxPick, CrematoriumStartBox, true, "Прибытие в крематорий");
        DateFieldPicker.Attach(CrematoriumEndBoxPick, CrematoriumEndBox, true, "Окончание окна прибытия");
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var param = e.Parameter as CheckoutParameter;
        _session = param?.Session;
        _editing = param?.Editing;
        // With no session the permission check falls back to the Manager role. Each loader below
        // then returns early because _session is null.
        var role = _session?.Role ?? UserRole.Manager;
        if (!AccessPolicy.Allows(role, Permission.UseCart))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            BottomBar.Visibility = Visibility.Collapsed;
            UiDiagnostics.Write($"CheckoutPage denied: role={role}");
            return;
        }
        if (_editing is not null)
        {
            TitleText.Text = $"Правка заказа №{_editing.Order.Id}";
            SubmitButton.Content = "Сохранить изменения";
            // The edit is started and the controls filled before the hall options load, so
            // LoadHallOptionsAsync finds a hall name already in the box and keeps it.
            var started = await ((App)App.Current).OrderEdit.BeginAsync(_session, _editing);
            if (started is not null && started.Success && started.Draft is not null)
            {
                _base = started.Draft;
                Populate(started.Draft);
            }
            else
            {
                // When the edit cannot be opened, _base stays all-empty and the form stays blank,
                // but _editing is still set, so a later submit still goes through OrderEdit.
                ErrorBar.Message = started?.ErrorMessage ?? "Не удалось открыть заказ на правку.";
                ErrorBar.IsOpen = true;
            }
        }
        await RememberBackendAddressAsync();
        await LoadCemeteriesAsync();
        await LoadHallOptionsAsync();
        // For a new order this sets the initial card layout. In edit mode Populate has already
        // called it, and calling it again does no harm.
        ApplyVisibility();
        await RefreshTotalsAsync();
    }

    private async Task LoadHallOptionsAsync()
    {
        if (_session is null) return;
        try
        {
            var coordinator = ((App)App.Current).CreateCatalogCoordinator();
            var reference = await coordinator.LoadAsync(_session);
            var halls = CheckoutFormRules.HallOptions(reference.Snapshot);
            // The typed or populated hall name is saved and written back after ItemsSource is
            // replaced.
            var previous = HallNameBox.Text;
            HallNameBox.ItemsSource = halls;
            if (!string.IsNullOrWhiteSpace(previous))
            {
                HallNameBox.Text = previous;
            }
        }
        catch (Exception exception)
        {
            // Failures are only logged, and the page stays usable without hall suggestions.
            UiDiagnostics.Write($"CheckoutPage halls: {exception.Message}");
        }
    }

    private void ApplyVisibility()
    {
        // Guards against handlers raised while the XAML is still loading, before the named
        // elements have been assigned.
        if (BurialPlaceCard is null)
        {
            return;
        }
        var cremation = OrderTypeBox.SelectedIndex == 1;
        // The burial-place and guide cards show for burial orders, or for cremation with urn
        // burial. For example, cremation with the urn switch off hides both and shows only the
        // crematorium card.
        var funeral = !cremation || UrnBurialSwitch.IsOn;
        UrnBurialSwitch.Visibility = cremation ? Visibility.Visible : Visibility.Collapsed;
        BurialPlaceCard.Visibility = funeral ? Visibility.Visible : Visibility.Collapsed;
        GuideCard.Visibility = funeral ? Visibility.Visible : Visibility.Collapsed;
        CeremonyCard.Visibility = cremation ? Visibility.Collapsed : Visibility.Visible;
        CrematoriumCard.Visibility = cremation ? Visibility.Visible : Visibility.Collapsed;
        CoffinSizeBox.Visibility = cremation ? Visibility.Collapsed : Visibility.Visible;
        UpdateCrematoriumFields();
    }

    private async Task RememberBackendAddressAsync()
    {
        if (_session is null)
        {
            return;
        }
        try
        {
            var coordinator = ((App)App.Current).CreateAtsSettingsCoordinator();
            // The base URL from the ATS settings is stored on App. A failure here is logged and
            // does not stop the page from loading.
            var view = await coordinator.LoadAsync(_session);
            ((App)App.Current).RememberAtsBaseUrl(view.Settings.AsteriskBaseUrl);
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write($"CheckoutPage backend address: {exception.Message}");
        }
    }

    private async void AddressBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing triggers a lookup. Text set by code, such as a chosen suggestion, is ignored
        // here.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }
        if (_session is null)
        {
            return;
        }
        var query = sender.Text;
        var coordinator = ((App)App.Current).CreateAddressSuggestCoordinator();
        var suggestions = await coordinator.SuggestAsync(_session, query);
        // If the text changed while the lookup was running, the result is stale and is dropped, so
        // older replies cannot overwrite newer suggestions.
        if (!string.Equals(sender.Text, query, StringComparison.Ordinal))
        {
            return;
        }
        sender.ItemsSource = suggestions.Select(item => item.Address).ToArray();
    }

    private void AddressBox_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is string chosen)
        {
            sender.Text = chosen;
        }
    }

    private IReadOnlyList<FuneralCRM.Domain.Cemeteries.CemeteryRecord> _cemeteries =
        Array.Empty<FuneralCRM.Domain.Cemeteries.CemeteryRecord>();

    private async Task LoadCemeteriesAsync()
    {
        if (_session is null)
        {
            return;
        }
        try
        {
            var coordinator = ((App)App.Current).CreateCemeteriesCoordinator();
            // The cached list is tried first, and the server is asked only when the cache is
            // empty.
            _cemeteries = await coordinator.CachedAsync(_session);
            if (_cemeteries.Count == 0)
            {
                var view = await coordinator.LoadAsync(_session);
                _cemeteries = view.Cemeteries;
            }
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write($"CheckoutPage cemeteries: {exception.Message}");
        }
    }

    private void CemeteryBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }
        var query = sender.Text;
        // Searches the in-memory list, showing at most 20 matches, each rendered with its
        // district.
        var suggestions = FuneralCRM.Domain.Cemeteries.CemeterySearch.Search(_cemeteries, query, 20);
        sender.ItemsSource = suggestions.Select(FuneralCRM.Domain.Cemeteries.CemeteryRules.WithDistrict).ToArray();
        var alreadyListed = suggestions.Any(cemetery => FuneralCRM.Domain.Cemeteries.CemeterySearch.MatchesInput(cemetery, query));
        // The add button appears only for a trimmed query of at least 3 characters that no
        // suggestion matches. For example, "Но" never shows it.
        AddCemeteryButton.Visibility = query.Trim().Length >= 3 && !alreadyListed
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void CemeteryBox_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        // SelectedItem is one of the WithDistrict strings set as the items source, so the box
        // takes that text.
        sender.Text = args.SelectedItem?.ToString() ?? sender.Text;
        AddCemeteryButton.Visibility = Visibility.Collapsed;
    }

    private async void AddCemeteryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }
        // The name is prefilled from the trimmed text the user typed into the cemetery box.
        var nameBox = new TextBox { Header = "Название", Text = CemeteryBox.Text.Trim() };
        var districtBox = new TextBox { Header = "Район" };
        var addressBox = new TextBox { Header = "Адрес" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(nameBox);
        panel.Children.Add(districtBox);
        panel.Children.Add(addressBox);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Новое кладбище",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        var coordinator = ((App)App.Current).CreateCemeteriesCoordinator();
        var result = await coordinator.CreateAsync(
            _session,
            nameBox.Text,
            districtBox.Text,
            addressBox.Text);
        if (result is { Success: true, Cemetery: not null })
        {
            // The new cemetery is appended to the local list so that later searches find it
            // without reloading.
            _cemeteries = _cemeteries.Append(result.Cemetery).ToArray();
            CemeteryBox.Text = FuneralCRM.Domain.Cemeteries.CemeteryRules.WithDistrict(result.Cemetery);
            AddCemeteryButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            ErrorBar.Message = result?.ErrorMessage ?? "Не удалось добавить кладбище.";
            ErrorBar.IsOpen = true;
        }
    }

    private void Populate(OrderDraft draft)
    {
        // Index 1 is cremation. Setting it raises OrderTypeBox_SelectionChanged, which may reset
        // the urn switch, and the switch is then set from the draft further down.
        OrderTypeBox.SelectedIndex = OrderDraftRules.IsCremation(draft) ? 1 : 0;
        ClientNameBox.Text = draft.ClientName ?? string.Empty;
        ClientPhoneBox.Text = draft.ClientPhone ?? string.Empty;
        AddressBox.Text = draft.Address ?? string.Empty;
        ApartmentBox.Text = draft.Apartment ?? string.Empty;
        CommentBox.Text = draft.Comment ?? string.Empty;
        PassportBox.Text = draft.PassportData ?? string.Empty;
        DeceasedNameBox.Text = draft.DeceasedName ?? string.Empty;
        DeceasedBirthBox.Text = FormatDate(draft.DeceasedBirth);
        DeceasedDeathBox.Text = FormatDate(draft.DeceasedDeath);
        CemeteryBox.Text = draft.Cemetery ?? string.Empty;
        GravePlotBox.Text = draft.GravePlot ?? string.Empty;
        GraveRowBox.Text = draft.GraveRow ?? string.Empty;
        GravePlaceBox.Text = draft.GravePlace ?? string.Empty;
        CeremonyBox.Text = FormatDateTime(draft.CeremonyAt);
        PriestSwitch.IsOn = draft.PriestRequired;
        PriestNameBox.Text = draft.PriestName ?? string.Empty;
        WishesBox.Text = draft.Wishes ?? string.Empty;
        FarewellAddressBox.Text = draft.FarewellAddress ?? string.Empty;
        MorgueBox.Text = draft.Morgue ?? string.Empty;
        GuideNameBox.Text = draft.GuideName ?? string.Empty;
        GuidePhoneBox.Text = draft.GuidePhone ?? string.Empty;
        PickupAddressBox.Text = draft.PickupAddress ?? string.Empty;
        HallSwitch.IsOn = draft.HallNeeded;
        HallNameBox.Text = draft.HallName ?? string.Empty;
        HallTimeBox.Text = FormatDateTime(draft.HallTime);
        CrematoriumStartBox.Text = FormatDateTime(draft.CrematoriumTime);
        CrematoriumEndBox.Text = FormatDateTime(draft.CrematoriumTimeEnd);
        CoffinSizeBox.Text = draft.CoffinSizeText ?? string.Empty;
        RouteBox.Text = draft.RouteText ?? string.Empty;
        UrnBurialSwitch.IsOn = draft.UrnBurial;
        var selected = CheckoutFormRules.GraveTypes
            .Select((option, index) => (option, index))
            .FirstOrDefault(pair => string.Equals(pair.option.Code, draft.GraveType, StringComparison.OrdinalIgnoreCase));
        // The grave type code is matched case-insensitively. A null or unknown code leaves the
        // default tuple with a null option, so index 0 is selected.
        GraveTypeBox.SelectedIndex = selected.option is null ? 0 : selected.index;
        // Contacts are appended to any rows already present. Only the first 3 are kept, because
        // AddContact ignores the rest.
        foreach (var contact in draft.Contacts ?? Array.Empty<OrderContactDraft>())
        {
            AddContact(contact);
        }
        UpdateContactsState();
        ApplyVisibility();
    }

    private async Task RefreshTotalsAsync()
    {
        if (_session is null)
        {
            return;
        }
        var cart = await ((App)App.Current).Cart.LoadAsync(_session);
        SubtitleText.Text = $"Позиций: {cart.Items.Count}";
        TotalText.Text = "Итого: " + CartFormat.Money(CartProjection.Total(cart.Items));
        // Submitting is possible only while the cart has at least one item.
        SubmitButton.IsEnabled = cart.Items.Count > 0;
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        // The role is checked again here, because the submit button is the step that actually
        // sends data.
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.UseCart))
        {
            return;
        }
        // BuildDraft runs before the date check. The draft is sent only if no visible date field
        // is malformed.
        var draft = BuildDraft();
        if (!CheckoutFormRules.HasMinimumIdentity(draft))
        {
            ErrorBar.Message = "Укажите имя клиента или ФИО покойного.";
            ErrorBar.IsOpen = true;
            return;
        }
        var dateErrors = MalformedDateFields();
        if (dateErrors.Count > 0)
        {
            ErrorBar.Message = "Проверьте формат даты: " + string.Join(", ", dateErrors)
                + ". Ожидается ДД.ММ.ГГГГ, время — ЧЧ:ММ.";
            ErrorBar.IsOpen = true;
            return;
        }
        // The button is disabled while the submit runs. The finally block re-enables it through
        // RefreshTotalsAsync, depending on how many items the cart holds.
        SubmitButton.IsEnabled = false;
        ErrorBar.IsOpen = false;
        try
        {
            var app = (App)App.Current;
            // A new order goes through Checkout with no edit snapshot. An edit goes through
            // OrderEdit with the snapshot that BeginAsync was given.
            var result = _editing is null
                ? await app.Checkout.SubmitAsync(_session, draft, null)
                : await app.OrderEdit.SubmitAsync(_session, draft, _editing);
            if (!result.Success)
            {
                // All validation errors from the service are joined into one message, separated by
                // spaces.
                ErrorBar.Message = string.Join(" ", result.Errors);
                ErrorBar.IsOpen = true;
                return;
            }
            UiDiagnostics.Write($"CheckoutPage submitted order {result.OrderId} (edit={_editing is not null})");
            OrderCreated?.Invoke(result.OrderId);
        }
        finally
        {
            await RefreshTotalsAsync();
        }
    }

    /// <summary>
    /// Overlays the control values onto _base. The two names are normalised by FormatPersonName.
    /// Other text is taken as typed, including empty strings, and dates go through the
    /// business-time parsers.
    /// </summary>
    private OrderDraft BuildDraft() => _base with
    {
        OrderType = OrderTypeBox.SelectedIndex == 1 ? "CREMATION" : "FUNERAL",
        ClientName = CheckoutFormRules.FormatPersonName(ClientNameBox.Text),
        ClientPhone = ClientPhoneBox.Text,
        Address = AddressBox.Text,
        Apartment = ApartmentBox.Text,
        Comment = CommentBox.Text,
        PassportData = PassportBox.Text,
        DeceasedName = CheckoutFormRules.FormatPersonName(DeceasedNameBox.Text),
        DeceasedBirth = ParseDate(DeceasedBirthBox.Text),
        DeceasedDeath = ParseDate(DeceasedDeathBox.Text),
        Cemetery = CemeteryBox.Text,
        GravePlot = GravePlotBox.Text,
        GraveRow = GraveRowBox.Text,
        GravePlace = GravePlaceBox.Text,
        CeremonyAt = ParseDateTime(CeremonyBox.Text),
        PriestRequired = PriestSwitch.IsOn,
        PriestName = PriestNameBox.Text,
        Wishes = WishesBox.Text,
        FarewellAddress = FarewellAddressBox.Text,
        Morgue = MorgueBox.Text,
        GuideName = GuideNameBox.Text,
        GuidePhone = GuidePhoneBox.Text,
        PickupAddress = PickupAddressBox.Text,
        HallNeeded = HallSwitch.IsOn,
        HallName = HallNameBox.Text,
        HallTime = ParseDateTime(HallTimeBox.Text),
        CrematoriumTime = ParseDateTime(CrematoriumStartBox.Text),
        CrematoriumTimeEnd = ParseDateTime(CrematoriumEndBox.Text),
        CoffinSizeText = CoffinSizeBox.Text,
        RouteText = RouteBox.Text,
        GraveType = CheckoutFormRules.GraveTypes[Math.Max(0, GraveTypeBox.SelectedIndex)].Code,
        UrnBurial = UrnBurialSwitch.IsOn,
        Contacts = ReadContacts(),
    };

    /// <summary>
    /// The null guard skips events raised during XAML loading.
    /// </summary>
    private void OrderTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (UrnBurialSwitch is null)
        {
            return;
        }
        // Leaving cremation turns the urn switch off, so a hidden switch cannot put UrnBurial =
        // true into a burial order's draft.
        if (OrderTypeBox.SelectedIndex != 1)
        {
            UrnBurialSwitch.IsOn = false;
        }
        ApplyVisibility();
    }

    private void UrnBurialSwitch_Toggled(object sender, RoutedEventArgs e) => ApplyVisibility();

    private void PhoneBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }
        // Keeps only digits, spaces, parentheses, plus and hyphen.
        var sanitized = new string(box.Text.Where(c => char.IsDigit(c) || c is ' ' or '(' or ')' or '+' or '-').ToArray());
        // Assigning Text raises this handler again. The equality check ends that second pass.
        if (sanitized == box.Text)
        {
            return;
        }
        // Moves the caret back by the number of removed characters. For example, "12a3" with the
        // caret at 3 becomes "123" with the caret at 2.
        var caret = Math.Max(0, box.SelectionStart - (box.Text.Length - sanitized.Length));
        box.Text = sanitized;
        box.SelectionStart = Math.Min(caret, sanitized.Length);
    }

    private void AddContactButton_Click(object sender, RoutedEventArgs e) =>
        AddContact(new OrderContactDraft(null, null, null));

    private void AddContact(OrderContactDraft contact)
    {
        // Extra contacts beyond 3 are ignored silently. UpdateContactsState also disables the add
        // button at that count.
        if (_contacts.Count >= 3)
        {
            return;
        }
        var nameBox = new TextBox { Header = "ФИО", Text = contact.Name ?? string.Empty };
        var phoneBox = new TextBox { Header = "Телефон", Text = contact.Phone ?? string.Empty };
        phoneBox.TextChanged += PhoneBox_TextChanged;
        var relationBox = new ComboBox { Header = "Кем приходится", HorizontalAlignment = HorizontalAlignment.Stretch }
            ;
        relationBox.ItemsSource = CheckoutFormRules.Relations.Select(option => option.Title).ToArray();
        var relationIndex = CheckoutFormRules.Relations
            .Select((option, position) => (option, position))
            .FirstOrDefault(pair => string.Equals(pair.option.Code, contact.Relation, StringComparison.OrdinalIgnoreCase)).position;
        var otherIndex = CheckoutFormRules.Relations
            .Select((option, position) => (option, position))
            .First(pair => string.Equals(pair.option.Code, "OTHER", StringComparison.Ordinal)).position;
        // A blank relation selects OTHER, while a non-blank unknown code falls to index 0.
        relationBox.SelectedIndex = string.IsNullOrWhiteSpace(contact.Relation) ? otherIndex : relationIndex;
        var remove = new Button
        {
            Content = "Удалить",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var row = new StackPanel { Spacing = 8 };
        row.Children.Add(nameBox);
        row.Children.Add(phoneBox);
        row.Children.Add(relationBox);
        row.Children.Add(remove);
        var card = new Border
        {
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = row,
        };
        var item = new ContactRow(card, nameBox, phoneBox, relationBox);
        // The handler captures this row's item and card, so each remove button deletes only its
        // own row.
        remove.Click += (_, _) =>
        {
            _contacts.Remove(item);
            ContactsPanel.Children.Remove(card);
            UpdateContactsState();
        };
        _contacts.Add(item);
        ContactsPanel.Children.Add(card);
        UpdateContactsState();
    }

    private void UpdateContactsState()
    {
        AddContactButton.IsEnabled = _contacts.Count < 3;
        // The hint shows only while there are no contacts.
        ContactsHintText.Visibility = _contacts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private IReadOnlyList<OrderContactDraft> ReadContacts() => _contacts
        .Select(row => new OrderContactDraft(
            row.Name.Text,
            row.Phone.Text,
            CheckoutFormRules.Relations[Math.Max(0, row.Relation.SelectedIndex)].Code))
        .ToArray();

    private void HallSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (HallPanel is null)
        {
            return;
        }
        // The null guard covers toggles raised during XAML loading.
        HallPanel.Visibility = HallSwitch.IsOn ? Visibility.Visible : Visibility.Collapsed;
        UpdateCrematoriumFields();
    }

    private void UpdateCrematoriumFields()
    {
        if (CrematoriumEndBox is null)
        {
            return;
        }
        // With a hall booked, only a single arrival time is asked for. Without one, the start and
        // end boxes form an arrival window.
        CrematoriumEndBox.Visibility = HallSwitch.IsOn ? Visibility.Collapsed : Visibility.Visible;
        CrematoriumStartBox.Header = HallSwitch.IsOn ? "Время прибытия (ДД.ММ.ГГГГ ЧЧ:ММ)" : "Прибытие с (ДД.ММ.ГГГГ ЧЧ:ММ)";
    }

    private void PriestSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (PriestNameBox is null)
        {
            return;
        }
        PriestNameBox.Visibility = PriestSwitch.IsOn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) =>
        BackRequested?.Invoke(this, EventArgs.Empty);

    private static string FormatDate(long? value) => Format(value, "dd.MM.yyyy");

    private static string FormatDateTime(long? value) => Format(value, "dd.MM.yyyy HH:mm");

    /// <summary>
    /// A null value gives empty text. Otherwise the Unix milliseconds are shifted to business time
    /// and formatted with the invariant culture.
    /// </summary>
    private static string Format(long? value, string format) => value is null
        ? string.Empty
        : FuneralCRM.Domain.Time.BusinessTime.ToBusiness(
            DateTimeOffset.FromUnixTimeMilliseconds(value.Value)).ToString(format, System.Globalization.CultureInfo.InvariantCulture);

    private static long? ParseDate(string text) =>
        CheckoutDateRules.ParseDate(text, ToBusinessMilliseconds).Value;

    private static long? ParseDateTime(string text) =>
        CheckoutDateRules.ParseDateTime(text, ToBusinessMilliseconds).Value;

    /// <summary>
    /// The inverse of Format: a parsed business-local DateTime is turned into Unix milliseconds
    /// through BusinessTime.FromBusiness.
    /// </summary>
    private static long ToBusinessMilliseconds(DateTime value) =>
        FuneralCRM.Domain.Time.BusinessTime.FromBusiness(value).ToUnixTimeMilliseconds();

    private IReadOnlyList<string> MalformedDateFields()
    {
        // Birth and death dates are always checked. Each other field is checked only while its
        // card or box is visible, so bad text in a hidden field is not reported, yet BuildDraft
        // still parses it.
        var checks = new[]
        {
            (Visible: true, Label: "Дата рождения", Field: CheckoutDateRules.ParseDate(DeceasedBirthBox.Text, ToBusinessMilliseconds)),
            (Visible: true, Label: "Дата смерти", Field: CheckoutDateRules.ParseDate(DeceasedDeathBox.Text, ToBusinessMilliseconds)),
            (Visible: CeremonyCard.Visibility == Visibility.Visible, Label: "Время выноса", Field: CheckoutDateRules.ParseDateTime(CeremonyBox.Text, ToBusinessMilliseconds)),
            (Visible: HallPanel.Visibility == Visibility.Visible, Label: "Время зала", Field: CheckoutDateRules.ParseDateTime(HallTimeBox.Text, ToBusinessMilliseconds)),
            (Visible: CrematoriumCard.Visibility == Visibility.Visible, Label: "Прибытие в крематорий", Field: CheckoutDateRules.ParseDateTime(CrematoriumStartBox.Text, ToBusinessMilliseconds)),
            (Visible: CrematoriumCard.Visibility == Visibility.Visible && CrematoriumEndBox.Visibility == Visibility.Visible, Label: "Окончание окна прибытия", Field: CheckoutDateRules.ParseDateTime(CrematoriumEndBox.Text, ToBusinessMilliseconds)),
        };
        // Returns the labels of visible malformed fields, in the order declared above.
        return checks.Where(c => c.Visible && c.Field.IsMalformed).Select(c => c.Label).ToArray();
    }

    /// <summary>
    /// Keeps the card so the row can be removed from ContactsPanel, and keeps the controls so
    /// ReadContacts can read their values.
    /// </summary>
    private sealed record ContactRow(Border Card, TextBox Name, TextBox Phone, ComboBox Relation);
}
