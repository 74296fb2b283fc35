/*
 * Renders a checkout form in code for one order draft, saves edits to the draft, and submits it as
 * an order. LoadAsync finds the draft and builds a snapshot of its form, and RenderForm turns that
 * snapshot into controls. Each edit goes through Capture into a new form value and an edit buffer,
 * which writes it back under a revision check. Directory pickers also replace that form value.
 * SubmitAsync validates locally, saves the form, freezes the draft under a new command id and
 * hands it to DriveAsync, which polls the command until it is done, failed or out of retries.
 * Every async path captures `generation` when it starts, and Current/Guard drop its results once
 * Stop or a reload has moved the counter on.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace FuneralCRM.WinUI;

/// <summary>
/// The full mandatory checkout form, its directory fills, and the per-order submit with the
/// exact dead-network classification. Domain decisions live in the Core: this page edits
/// one immutable form and re-renders from the server.
/// </summary>
public sealed partial class CoreCheckoutPage : Page
{
    /// <summary>
    /// BackRequested is raised only while no submit is running. OrderOpened carries the local
    /// numeric order id that SucceededAsync resolves.
    /// </summary>
    public event EventHandler? BackRequested;
    public event Action<long>? OrderOpened;

    private static App App => (App)Microsoft.UI.Xaml.Application.Current;
    private static CoreOrderWorkspace Services => App.CoreOrders;

    /// <summary>
    /// Set on each navigation. Context dereferences it with `!`, so every member that reads Context
    /// assumes a valid navigation parameter arrived.
    /// </summary>
    private CoreCheckoutNavigation? route;
    private PresentationContext Context => route!.Context;
    /// <summary>
    /// Builds a new scope from the current context on every access.
    /// </summary>
    private CoreDataScope Scope => new(Context.UserId, Context.TenantId);
    /// <summary>
    /// Returns false instead of throwing when route is null. Writing needs the service write flag
    /// and one of the five listed server roles.
    /// </summary>
    private bool CanWrite => route is not null && route.Context.Service.CanWrite
        && route.Context.ServerRole is "OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE";
    private bool CanSeePhones => CoreCheckoutSchema.CanSeeProtected(Context.ServerRole, Context.Permissions);
    private string Timezone => Context.Country.Timezone;

    /// <summary>
    /// `form` is never mutated. Each edit replaces it with a copy from With, so the buffer and the
    /// submit code can keep a form value they were given.
    /// </summary>
    private CoreOrderDraft? draft;
    private CoreCheckoutRawForm form = new(new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>());
    /// <summary>
    /// Null when the page is read-only, when the draft is frozen, and after a successful freeze.
    /// Capture then stops queuing saves.
    /// </summary>
    private CoreCheckoutEditBuffer? buffer;
    /// <summary>
    /// Read and written through Interlocked because the buffer's save callback compares it with the
    /// stored draft revision and replaces it after each successful write.
    /// </summary>
    private long draftRevision;
    /// <summary>
    /// Set from the draft's frozen command or from a new freeze. The check-again button re-drives
    /// this id.
    /// </summary>
    private string? commandId;

    private CancellationTokenSource? stop;
    /// <summary>
    /// Stop and LoadAsync both increment this. Work that captured an older value finds Current
    /// false and discards its results.
    /// </summary>
    private long generation;
    private bool active;
    /// <summary>
    /// True while a submit or status poll owns the page. Capture, the pickers, the fill buttons and
    /// the back button all ignore input while it is set.
    /// </summary>
    private bool busy;
    private readonly TextBlock subtitle = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };
    private readonly InfoBar errors = new() { IsOpen = false, IsClosable = false, Severity = InfoBarSeverity.Error, Title = "Проверьте данные" };
    private readonly StackPanel sections = new() { Spacing = 12 };
    private readonly TextBlock total = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button submit = new() { Content = "Оформить заказ", MinWidth = 220, IsEnabled = false };
    private readonly StackPanel progress = new() { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly ProgressRing ring = new() { Width = 20, Height = 20, IsActive = false };
    private readonly TextBlock progressText = new() { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button checkAgain = new() { Content = "Проверить ещё раз", Visibility = Visibility.Collapsed };
    private readonly Border bottom;
    /// <summary>
    /// Rebuilt by every RenderForm. Protected fields that are hidden from the user get no entry, so
    /// no per-field error can be shown for them.
    /// </summary>
    private readonly Dictionary<CoreCheckoutKey, FrameworkElement> fieldViews = [];
    private readonly Dictionary<CoreCheckoutKey, TextBlock> fieldErrors = [];
    private readonly Dictionary<string, Border> sectionViews = [];

    public CoreCheckoutPage()
    {
        // Bottom bar with three columns: the total stretches, then progress, then submit. Progress
        // hides the submit button whenever it shows text.
        bottom = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 12, 24, 12),
            Child = new Grid
            {
                MaxWidth = 1120,
                ColumnSpacing = 16,
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } },
                Children =
                {
                    total,
                    progress,
                    submit,
                },
            },
        };
        Grid.SetColumn(progress, 1);
        Grid.SetColumn(submit, 2);
        progress.Children.Add(ring);
        progress.Children.Add(progressText);
        progress.Children.Add(checkAgain);
        // Reads `generation` at click time, not at construction, so the button drives the command
        // under whatever load is current.
        checkAgain.Click += async (_, _) => { if (commandId is not null) await DriveAsync(commandId, generation); };
        submit.Click += async (_, _) => await SubmitAsync();

        var back = new Button
        {
            Width = 48,
            Height = 48,
            Padding = new Thickness(0),
            Content = new FontIcon { Glyph = "\uE72B", FontSize = 22 },
        };
        ToolTipService.SetToolTip(back, "Назад");
        AutomationProperties.SetName(back, "Назад");
        // Back is ignored while busy, so this button cannot leave the page in the middle of a
        // submit.
        back.Click += (_, _) => { if (!busy) BackRequested?.Invoke(this, EventArgs.Empty); };

        var heading = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Оформление заказа", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = Ink },
                subtitle,
            },
        };
        Grid.SetColumn(heading, 1);
        Grid.SetRow(bottom, 1);

        Grid root = new()
        {
            RowDefinitions = { new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } },
            Children =
            {
                new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        MaxWidth = 1120,
                        Padding = new Thickness(24, 20, 24, 20),
                        Spacing = 14,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Children =
                        {
                            new Grid
                            {
                                ColumnSpacing = 14,
                                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
                                Children =
                                {
                                    back,
                                    heading,
                                },
                            },
                            errors,
                            sections,
                        },
                    },
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                },
                bottom,
            },
        };
        Content = root;
        // Stop cancels the token and invalidates the generation, so async work still running after
        // unload does nothing more.
        Unloaded += (_, _) => Stop();
    }

    /// <summary>
    /// Stop runs first so anything started by a previous navigation is invalidated before the new
    /// parameter is read. A parameter of any other type leaves the page inactive and nothing loads.
    /// </summary>
    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Stop();
        route = e.Parameter as CoreCheckoutNavigation;
        active = route is not null;
        Background = Brush("AppBackgroundBrush");
        subtitle.Foreground = progressText.Foreground = Brush("MutedBrush");
        bottom.Background = Brush("SurfaceBrush");
        bottom.BorderBrush = Brush("BorderBrush");
        if (active) await LoadAsync(route!.OrderId);
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Unsaved edits are flushed without being awaited. The empty continuation observes the
        // task, so a failed save does not surface as an unobserved exception. This happens before
        // Stop, and the save callback uses CancellationToken.None, so Stop does not cancel it.
        if (buffer is { IsDirty: true } editor)
            _ = editor.FlushAsync().ContinueWith(_ => { }, TaskScheduler.Default);
        Stop();
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Marks the page inactive and bumps the generation so every pending Current check fails. It
    /// then cancels and releases the token source and clears busy, so a later load starts unlocked.
    /// </summary>
    private void Stop()
    {
        active = false;
        generation++;
        stop?.Cancel();
        stop?.Dispose();
        stop = null;
        busy = false;
    }

    private bool Current(long version) => active && version == generation;

    /// <summary>
    /// Throws OperationCanceledException when the token is cancelled, the generation is stale or
    /// there is no route. Otherwise it fetches a session snapshot and passes it to
    /// Context.Validate. The second Current check covers navigation that happened while the
    /// snapshot was awaited.
    /// </summary>
    private async Task Guard(long version, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!Current(version) || route is null) throw new OperationCanceledException();
        var context = Context;
        var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
        if (!Current(version)) throw new OperationCanceledException();
        context.Validate(snapshot);
    }

    /// <summary>
    /// Resets all per-load state before any await, so controls and the buffer from a previous draft
    /// cannot leak into this one.
    /// </summary>
    private async Task LoadAsync(string orderId)
    {
        stop?.Cancel();
        stop?.Dispose();
        stop = new CancellationTokenSource();
        var ct = stop.Token;
        // Pre-increment gives this load its own generation, which also invalidates the handlers of
        // controls built by an earlier render.
        var version = ++generation;

        sections.Children.Clear();
        fieldViews.Clear();
        fieldErrors.Clear();
        sectionViews.Clear();
        errors.IsOpen = false;
        buffer = null;
        commandId = null;
        subtitle.Text = "Загрузка…";
        submit.IsEnabled = false;
        Progress(null);

        try
        {
            await Guard(version, ct);
            var drafts = await Services.Journal.ListDraftsAsync(Scope, ct);
            await Guard(version, ct);
            // SingleOrDefault throws if two drafts share the id. That case ends in the generic
            // catch with the "could not open" message.
            draft = drafts.SingleOrDefault(d => d.OrderId == orderId);
            if (draft is null)
            {
                subtitle.Text = "Корзина не найдена. Вернитесь в корзину.";
                return;
            }
            var cart = CoreCartView.Build(draft, null);
            subtitle.Text = cart.Subtitle;
            total.Text = cart.TotalText;
            // A frozen draft is shown read-only and polling resumes immediately. With resume true,
            // ExecuteAsync gets its flag set from the first attempt.
            if (draft.FrozenCommandId is { } frozen)
            {
                commandId = frozen;
                form = draft.EffectiveForm().Project(CanSeePhones);
                RenderForm(editable: false, version);
                await DriveAsync(frozen, version, true);
                return;
            }
            // Editing needs write rights and at least one cart line. An empty cart is shown
            // read-only even to writers.
            var editable = CanWrite && draft.Lines.Count > 0;
            form = draft.EffectiveForm().Project(CanSeePhones);
            draftRevision = draft.Revision;

            // Funeral is picked by default, never committed silently.
            var kind = form.Fields.GetValueOrDefault(CoreCheckoutKey.OrderType);
            // The default goes only into the in-memory form and is not passed to buffer.Capture
            // here. It reaches storage with the next edited field or with the submitted form.
            if (kind is null || kind.Presence != CoreCheckoutPresence.Value)
                form = With(form, CoreCheckoutKey.OrderType, CoreCheckoutRawValue.Value("FUNERAL"));

            if (editable)
            {
                // The draft id and the context are copied into locals, so the save callback keeps
                // targeting this load's draft even if route is replaced later.
                var id = draft.OrderId;
                var promisedContext = Context;
                buffer = new CoreCheckoutEditBuffer(
                    async value =>
                    {
                        var updated = await Services.Cart.UpdateAsync(promisedContext, id, current =>
                        {
                            // Inside the update the callback rejects a frozen draft and any
                            // revision mismatch. Example: the page loaded revision 5 and another
                            // client saved revision 6, so 6 != 5 throws draft_conflict instead of
                            // overwriting. After a successful save, draftRevision takes the
                            // returned revision, so the next save compares against that.
                            if (current.FrozenCommandId is not null)
                                throw new CoreApiException("draft_frozen");
                            if (current.Revision != Interlocked.Read(ref draftRevision))
                                throw new CoreApiException("draft_conflict");
                            return current with { Form = value };
                        }, CancellationToken.None);
                        Interlocked.Exchange(ref draftRevision, updated.Revision);
                    });
            }
            RenderForm(editable, version);
            submit.IsEnabled = editable;
            if (!CanWrite) subtitle.Text = cart.Subtitle + " · Доступен только просмотр.";
        }
        catch (OperationCanceledException) { }
        catch (CoreApiException exception) when (exception.Status == 403)
        {
            if (Current(version))
            {
                subtitle.Text = "Доступ запрещён. Раздел недоступен для вашей роли.";
                bottom.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            if (Current(version)) subtitle.Text = "Не удалось открыть оформление. Нажмите «Назад» и попробуйте снова.";
        }
    }

    /// <summary>
    /// Copies the dictionary and sets one key. The source form is left unchanged.
    /// </summary>
    private static CoreCheckoutRawForm With(CoreCheckoutRawForm source, CoreCheckoutKey key, CoreCheckoutRawValue value) =>
        new(new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>(source.Fields) { [key] = value });

    /// <summary>
    /// Returns the text only when the field has Value presence. Missing fields and Null fields both
    /// read as "", and so does a Value with null text.
    /// </summary>
    private string Raw(CoreCheckoutKey key)
    {
        var field = form.Fields.GetValueOrDefault(key);
        return field?.Presence == CoreCheckoutPresence.Value ? field.Text ?? "" : "";
    }

    /// <summary>
    /// Stale or busy events are dropped. Otherwise the field's error text is cleared and the whole
    /// new form is queued in the buffer. Visibility is recomputed only for toggles and the order
    /// type, and other edits leave it as it was.
    /// </summary>
    private void Capture(CoreCheckoutKey key, CoreCheckoutRawValue value, long version)
    {
        if (!Current(version) || busy) return;
        form = With(form, key, value);
        if (fieldErrors.TryGetValue(key, out var error)) error.Text = "";
        buffer?.Capture(form);
        if (CoreCheckoutForm.IsToggle(key) || key == CoreCheckoutKey.OrderType) ApplyVisibility();
    }

    /// <summary>
    /// Rebuilds every section from scratch. Each control's handler captures `version`, so events
    /// from controls of an older render fail Current in Capture.
    /// </summary>
    private void RenderForm(bool editable, long version)
    {
        sections.Children.Clear();
        fieldViews.Clear();
        fieldErrors.Clear();
        sectionViews.Clear();
        foreach (var section in CoreCheckoutForm.Sections)
        {
            var stack = new StackPanel { Spacing = 10 };
            stack.Children.Add(new TextBlock { Text = section.Title, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink });
            // Only the "client" and "deceased" sections get a fill button. Their ids map to the
            // directory families "clients" and "deceased".
            if (section.Id is "client" or "deceased")
            {
                var family = section.Id == "client" ? "clients" : "deceased";
                var fill = new Button
                {
                    Content = section.Id == "client" ? "Заполнить из клиента" : "Заполнить из покойного",
                    IsEnabled = editable,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                fill.Click += async (_, _) => await FillFromDirectoryAsync(family, version);
                stack.Children.Add(fill);
            }
            foreach (var key in section.Fields)
            {
                // Protected fields are skipped entirely for users who cannot see them, so they
                // never appear in fieldViews.
                if (!CanSeePhones && CoreCheckoutSchema.Protected(key)) continue;
                var wrap = new StackPanel { Spacing = 4 };
                var error = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = ErrorBrush };
                wrap.Children.Add(Field(key, editable, version));
                wrap.Children.Add(error);
                fieldViews[key] = wrap;
                fieldErrors[key] = error;
                stack.Children.Add(wrap);
            }
            if (section.Caption is { } note)
                stack.Children.Add(new TextBlock { Text = note, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brush("MutedBrush") });

            var frame = new Border
            {
                Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                BorderBrush = Brush("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 16),
                Child = stack,
            };
            sectionViews[section.Id] = frame;
            sections.Children.Add(frame);
        }
        ApplyVisibility();
    }

    private void ApplyVisibility()
    {
        // Field and section visibility both come from the current form, so a change to a toggle or
        // the order type can show or hide whole sections.
        foreach (var (key, element) in fieldViews)
            element.Visibility = CoreCheckoutForm.Visible(key, form, CanSeePhones) ? Visibility.Visible : Visibility.Collapsed;
        foreach (var section in CoreCheckoutForm.Sections)
        {
            if (!sectionViews.TryGetValue(section.Id, out var view)) continue;
            view.Visibility = CoreCheckoutForm.SectionVisible(section, form, CanSeePhones) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Toggles become switches and Choice fields become combo boxes. Everything else is a text box,
    /// and date fields and the cemetery field get a side button next to it.
    /// </summary>
    private FrameworkElement Field(CoreCheckoutKey key, bool editable, long version)
    {
        var label = CoreCheckoutForm.Label(key);
        if (CoreCheckoutForm.IsToggle(key))
        {
            var toggle = new ToggleSwitch
            {
                Header = key == CoreCheckoutKey.HallNeeded ? "Нужен траурный зал" : key == CoreCheckoutKey.PriestRequired ? "Священник нужен" : label,
                IsOn = Raw(key) == "true",
                IsEnabled = editable,
            };
            // Toggles are stored as the strings "true" and "false", which is what Raw is compared
            // with when the switch is rendered.
            toggle.Toggled += (_, _) => Capture(key, CoreCheckoutRawValue.Value(toggle.IsOn ? "true" : "false"), version);
            return toggle;
        }
        if (CoreCheckoutSchema.Kind(key) == CoreCheckoutKind.Choice)
        {
            var select = new ComboBox { Header = label, IsEnabled = editable, MinWidth = 260 };
            // Every choice except the order type gets an empty-tag item that maps to Null. The
            // order type has none, so the user cannot clear it.
            if (key != CoreCheckoutKey.OrderType)
                select.Items.Add(new ComboBoxItem { Content = "Не указано", Tag = "" });
            foreach (var (wire, title) in CoreCheckoutPresentation.Choices(key))
                select.Items.Add(new ComboBoxItem { Content = title, Tag = wire });
            // Selects the item whose tag equals the stored raw value, or falls back to the first
            // item. For the order type that is the first listed choice. The selection is set
            // before SelectionChanged is subscribed, so the initial selection does not trigger
            // Capture.
            select.SelectedItem = select.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == Raw(key)) ?? select.Items[0];
            select.SelectionChanged += (_, _) =>
            {
                var wire = (select.SelectedItem as ComboBoxItem)?.Tag as string;
                Capture(key, string.IsNullOrEmpty(wire) ? CoreCheckoutRawValue.Null : CoreCheckoutRawValue.Value(wire), version);
            };
            return select;
        }
        var multiline = CoreCheckoutForm.IsMultiline(key);
        var input = new TextBox { Header = label, Text = Raw(key), IsEnabled = editable, MaxLength = 4000, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 72 : 0 };
        if (CoreCheckoutSchema.Kind(key) == CoreCheckoutKind.Phone) input.PlaceholderText = "+375291234567";
        // Read once at render time and reattached to every typed value, so typing into an imported
        // field keeps its original import instant.
        var imported = form.Fields.GetValueOrDefault(key)?.ImportedInstant;
        // An emptied box is stored as Null rather than as an empty Value.
        input.TextChanged += (_, _) => Capture(
            key,
            string.IsNullOrEmpty(input.Text)
            ? CoreCheckoutRawValue.Null
            : new CoreCheckoutRawValue(CoreCheckoutPresence.Value, input.Text, imported),
            version);

        if (CoreCheckoutForm.IsDate(key))
        {
            input.PlaceholderText = CoreCheckoutValidation.DateOnly(key) ? "дд.мм.гггг" : "дд.мм.гггг чч:мм";
            // Date fields are validated when focus leaves. Other text fields show errors only
            // after a submit attempt.
            input.LostFocus += (_, _) => ShowFieldError(key);
            var pick = new Button { Width = 40, Height = 32, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Bottom, IsEnabled = editable, Content = new FontIcon { Glyph = "\uE787", FontSize = 15 } };
            AutomationProperties.SetName(pick, CoreCheckoutPresentation.Label(key) + ": выбрать");
            pick.Click += async (_, _) => await PickDateAsync(key, input);
            return Row(input, pick);
        }
        if (key == CoreCheckoutKey.Cemetery)
        {
            var pick = new Button { Content = "Из справочника", VerticalAlignment = VerticalAlignment.Bottom, IsEnabled = editable };
            pick.Click += async (_, _) => await PickCemeteryAsync(input, version);
            return Row(input, pick);
        }
        return input;
    }

    private static Grid Row(FrameworkElement main, FrameworkElement side)
    {
        var grid = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
        grid.Children.Add(main);
        Grid.SetColumn(side, 1);
        grid.Children.Add(side);
        return grid;
    }

    /// <summary>
    /// The field's own error wins. For the two crematorium time fields with no field error, the
    /// window check runs against the whole form, because it involves both fields.
    /// </summary>
    private void ShowFieldError(CoreCheckoutKey key)
    {
        if (!fieldErrors.TryGetValue(key, out var view)) return;
        var input = form.Fields.GetValueOrDefault(key);
        view.Text = CoreCheckoutValidation.FieldError(key, input, Timezone)
            ?? (key is CoreCheckoutKey.CrematoriumTime or CoreCheckoutKey.CrematoriumTimeEnd
                ? CoreCheckoutValidation.CrematoriumWindowError(form, Timezone) ?? ""
                : "");
    }

    /// <summary>
    /// Checks only `active` and `busy`, not a generation. The result is written to field.Text, so
    /// the text box's TextChanged handler performs the actual Capture.
    /// </summary>
    private async Task PickDateAsync(CoreCheckoutKey key, TextBox field)
    {
        if (XamlRoot is null || busy) return;
        var parsed = CoreCheckoutForm.Parse(key, field.Text);
        var dateOnly = CoreCheckoutValidation.DateOnly(key);
        var calendar = new CalendarView { SelectionMode = CalendarViewSelectionMode.Single, IsTodayHighlighted = true };
        // An unparsable value leaves the calendar without a selection. The time picker then starts
        // at 10:00.
        if (parsed is { } initial)
        {
            calendar.SelectedDates.Add(new DateTimeOffset(initial.Date));
            calendar.SetDisplayDate(new DateTimeOffset(initial.Date));
        }
        var content = new StackPanel { Spacing = 12, Children = { calendar } };
        TimePicker? time = null;
        if (!dateOnly)
        {
            time = new TimePicker
            {
                ClockIdentifier = "24HourClock",
                MinuteIncrement = 5,
                Time = parsed?.Time ?? new TimeSpan(10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            content.Children.Add(time);
        }
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = CoreCheckoutPresentation.Label(key),
            Content = content,
            PrimaryButtonText = "Выбрать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Picking does nothing on Cancel, when no date was selected, or when the page went
        // inactive while the dialog was open.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || calendar.SelectedDates.Count == 0 || !active) return;
        field.Text = CoreCheckoutForm.Format(key, calendar.SelectedDates[0].Date.Date, time?.Time);
        ShowFieldError(key);
    }

    /// <summary>
    /// The directory is refreshed between two guards. Any failure other than cancellation puts a
    /// manual-entry hint under the cemetery field instead of opening the dialog.
    /// </summary>
    private async Task PickCemeteryAsync(TextBox field, long version)
    {
        if (XamlRoot is null || busy || !Current(version)) return;
        var ct = stop?.Token ?? CancellationToken.None;
        CoreDirectoriesSnapshot snapshot;
        try
        {
            await Guard(version, ct);
            snapshot = await Services.Directories.RefreshAsync(Context, ct);
            await Guard(version, ct);
        }
        catch (OperationCanceledException) { return; }
        catch
        {
            if (fieldErrors.TryGetValue(CoreCheckoutKey.Cemetery, out var cemeteryError))
                cemeteryError.Text = "Справочник кладбищ недоступен. Введите название вручную.";
            return;
        }
        var query = new TextBox { Header = "Поиск", Text = field.Text };
        var list = new ListView { MaxHeight = 360, SelectionMode = ListViewSelectionMode.Single };
        // Filters by a case-insensitive match on the trimmed query and sorts by name. At most 100
        // rows are shown and the first is preselected. An empty query matches every cemetery.
        void Render()
        {
            list.Items.Clear();
            foreach (var item in snapshot.Cemeteries
                .Where(c => c.Name.Contains(query.Text.Trim(), StringComparison.CurrentCultureIgnoreCase))
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(100))
                list.Items.Add(new ListViewItem { Content = item.Name + (item.District is { } district ? " · " + district : ""), Tag = item.Record.ServerId });
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }
        query.TextChanged += (_, _) => Render();
        Render();
        var content = new StackPanel { Spacing = 10, MinWidth = 360, Children = { query, list } };
        ContentDialog dialog = new() { XamlRoot = XamlRoot, Title = "Кладбище", Content = content, PrimaryButtonText = "Выбрать", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary };
        // Version is checked again because the page may have been reloaded while the dialog was
        // open.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || list.SelectedItem is not ListViewItem item || !Current(version)) return;
        try
        {
            // Only the name is taken from the plan. It goes through
            // field.Text so that the normal TextChanged capture stores it.
            var plan = CoreCheckoutFillPlan.From(Scope, snapshot, "cemeteries", (string)item.Tag, CanSeePhones, Timezone);
            field.Text = plan.Values[CoreCheckoutKey.Cemetery].Text ?? "";
        }
        catch (CoreApiException)
        {
            if (fieldErrors.TryGetValue(CoreCheckoutKey.Cemetery, out var error))
                error.Text = "Не удалось выбрать кладбище. Введите название вручную.";
        }
    }

    /// <summary>
    /// Opens a client or deceased picker over a fresh directory snapshot. Load and plan failures
    /// are reported under that family's name field.
    /// </summary>
    private async Task FillFromDirectoryAsync(string family, long version)
    {
        if (XamlRoot is null || busy || !Current(version)) return;
        var ct = stop?.Token ?? CancellationToken.None;
        var errorKey = family == "clients" ? CoreCheckoutKey.ClientName : CoreCheckoutKey.DeceasedName;
        CoreDirectoriesSnapshot snapshot;
        try
        {
            await Guard(version, ct);
            snapshot = await Services.Directories.RefreshAsync(Context, ct);
            await Guard(version, ct);
        }
        catch (OperationCanceledException) { return; }
        catch
        {
            if (fieldErrors.TryGetValue(errorKey, out var loadError))
                loadError.Text = "Справочник недоступен. Заполните поля вручную.";
            return;
        }
        var query = new TextBox { Header = "Поиск", PlaceholderText = "ФИО" };
        var list = new ListView { MaxHeight = 360, SelectionMode = ListViewSelectionMode.Single };
        var empty = new TextBlock { Text = "Ничего не найдено", Visibility = Visibility.Collapsed };
        void Render()
        {
            list.Items.Clear();
            foreach (var option in CoreCheckoutDirectoryPick.Search(snapshot, family, query.Text, 100))
            {
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = option.Title });
                if (option.Subtitle is { } sub)
                    stack.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = Brush("MutedBrush") });
                list.Items.Add(new ListViewItem { Content = stack, Tag = option.Id });
            }
            empty.Visibility = list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }
        query.TextChanged += (_, _) => Render();
        Render();
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = family == "clients" ? "Выберите клиента" : "Выберите покойного",
            Content = new StackPanel { Spacing = 10, MinWidth = 360, Children = { query, list, empty } },
            PrimaryButtonText = "Выбрать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Busy is checked again after the dialog, because a submit may have started while it was
        // open.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || list.SelectedItem is not ListViewItem item || !Current(version) || busy) return;
        CoreCheckoutFillPlan plan;
        try
        {
            // Two separate permissions reach the plan: the directory-specific phone permission and
            // the page's protected-field visibility.
            var phoneAllowed = CoreCheckoutDirectoryPick.PhoneAllowed(Context.ServerRole, Context.Permissions);
            plan = CoreCheckoutDirectoryPick.Plan(Scope, snapshot, family, (string)item.Tag, phoneAllowed, CanSeePhones, Timezone);
        }
        catch (CoreApiException)
        {
            if (fieldErrors.TryGetValue(errorKey, out var error))
                error.Text = "Не удалось заполнить из справочника. Заполните поля вручную.";
            return;
        }
        // Asks for confirmation only when the plan reports that applying it would replace values
        // already in the form.
        if (plan.RequiresOverwrite(form))
        {
            ContentDialog confirm = new()
            {
                XamlRoot = XamlRoot,
                Title = "Заменить заполненные поля?",
                Content = "Часть полей уже заполнена. Заменить их данными из справочника?",
                PrimaryButtonText = "Заменить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary || !Current(version) || busy)
                return;
        }
        // Applies the plan, then projects again so protected values stay out of view. The new form
        // is queued for saving and all controls are rebuilt to show the filled values. Editable is
        // hardcoded here because the fill button is enabled only on editable renders.
        form = plan.Apply(form, true).Project(CanSeePhones);
        buffer?.Capture(form);
        RenderForm(true, version);
    }

    private async Task SubmitAsync()
    {
        // Nothing is sent for a frozen or missing draft, for a user without write rights, or while
        // another submit is running.
        if (busy || !active || draft is not { } current || current.FrozenCommandId is not null || !CanWrite)
            return;
        var version = generation;
        var ct = stop?.Token ?? CancellationToken.None;
        // Validation runs on the submittable subset, which is the same form that is saved. Errors
        // for hidden fields therefore come from what would actually be sent.
        var sent = CoreCheckoutForm.Submittable(form, CanSeePhones);
        foreach (var label in fieldErrors.Values) label.Text = "";
        var errorsNow = CoreCheckoutValidation.BlockingErrors(sent, Timezone);
        if (errorsNow is { Count: > 0 } found)
        {
            foreach (var (key, text) in found)
                if (fieldErrors.TryGetValue(key, out var field)) field.Text = text;
            // Builds one banner sentence per error, each prefixed by the field label in
            // guillemets.
            errors.Message = string.Join(" ", found.Select(f => "«" + CoreCheckoutPresentation.Label(f.Key) + "»: " + f.Value));
            errors.IsOpen = true;
            return;
        }
        errors.IsOpen = false;
        // Locks the form against input and hides submit behind the progress panel until the
        // command finishes or an error unlocks it.
        busy = true;
        sections.IsHitTestVisible = false;
        submit.IsEnabled = false;
        Progress("Оформляем заказ…");
        try
        {
            // Pending buffered edits are flushed first so their revision-checked write finishes
            // before this write. This write checks only that the draft is not frozen and stores
            // `sent`.
            if (buffer is not null) await buffer.FlushAsync();
            await Guard(version, ct);
            var saved = await Services.Cart.UpdateAsync(Context, current.OrderId, value =>
            {
                if (value.FrozenCommandId is not null) throw new CoreApiException("draft_frozen");
                return value with { Form = sent };
            }, ct);
            await Guard(version, ct);
            // Each freeze gets a fresh Guid as its command id. Later polls refer to the command by
            // the id returned in the intent.
            var intent = await Services.Cart.FreezeAsync(Context, saved, Guid.NewGuid().ToString(), ct);
            await Guard(version, ct);
            commandId = intent.CommandId;
            // After freezing, the buffer is dropped and the local draft is marked frozen, so no
            // further edits are saved and a second submit returns early.
            buffer = null;
            draft = saved with { FrozenCommandId = intent.CommandId };
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception)
        {
            // On failure the form is unlocked and the mapped message is shown, provided the page
            // is still on the same generation.
            if (Current(version))
            {
                busy = false;
                sections.IsHitTestVisible = true;
                submit.IsEnabled = true;
                Progress(null);
                errors.Message = Message(exception);
                errors.IsOpen = true;
            }
            return;
        }
        await DriveAsync(commandId!, version);
    }

    /// <summary>
    /// Polls the command up to five times, for attempts 0 through 4 with four delays between them.
    /// Every call after the first, and every call on resume, passes true as ExecuteAsync's third
    /// argument. Done hands off to SucceededAsync and Failed to RejectedAsync. Anything else,
    /// including an exception, counts as Checking. After the fifth unresolved result the spinner
    /// stops and "check again" appears, and busy is left set.
    /// </summary>
    private async Task DriveAsync(string id, long version, bool resume = false)
    {
        if (!Current(version)) return;
        var ct = stop?.Token ?? CancellationToken.None;
        busy = true;
        sections.IsHitTestVisible = false;
        submit.IsEnabled = false;
        checkAgain.Visibility = Visibility.Collapsed;
        // Keeps the "checking status" text when a previous drive already ended in that state, as
        // when "check again" is clicked.
        Progress(resume || progressText.Text == "Проверяем статус…" ? "Проверяем статус…" : "Оформляем заказ…");
        for (var attempt = 0; ; attempt++)
        {
            CoreOrderIntent? result = null;
            try
            {
                await Guard(version, ct);
                result = await Services.Commands.ExecuteAsync(Context, id, resume || attempt > 0, ct);
                await Guard(version, ct);
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                // A non-cancellation error leaves result null, which counts as Checking, so the
                // loop polls again instead of reporting a failure.
                if (!Current(version)) break;
            }
            var phase = result is null ? CoreCheckoutSubmitPhase.Checking : CoreCheckoutForm.Phase(result.State);
            if (phase == CoreCheckoutSubmitPhase.Done)
            {
                await SucceededAsync(result!, version, ct);
                return;
            }
            if (phase == CoreCheckoutSubmitPhase.Failed)
            {
                await RejectedAsync(version, ct);
                return;
            }
            Progress("Проверяем статус…");
            if (attempt >= 4)
            {
                ring.IsActive = false;
                checkAgain.Visibility = Visibility.Visible;
                return;
            }
            try { await Task.Delay(CoreCheckoutForm.RetryDelay(attempt), ct); }
            catch (OperationCanceledException) { break; }
            if (!Current(version)) return;
        }
    }

    /// <summary>
    /// Resolves a readable order number and a local id. Both lookups are best-effort: failures keep
    /// the fallback number and a null local id. With a local id the page waits 1.2 seconds on the
    /// success text and then raises OrderOpened. Without one it unlocks and tells the user where to
    /// find the order.
    /// </summary>
    private async Task SucceededAsync(CoreOrderIntent intent, long version, CancellationToken ct)
    {
        var orderId = intent.OrderId;
        string number = CoreOrderNumber.Human(null, null);
        long? local = null;
        try
        {
            // Runs with the context's own validation but no generation check. The Guard before the
            // id mapping supplies that check.
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            Context.Validate(snapshot);
            var details = await Services.Details.ReadAsync(snapshot, orderId, ct);
            number = CoreOrderNumber.Human(details.Order);
        }
        catch (OperationCanceledException) { return; }
        catch { }
        try
        {
            await Guard(version, ct);
            var map = await Services.Ids.MapAsync(Scope, "orders", [orderId], ct);
            if (map.TryGetValue(orderId, out var id)) local = id;
        }
        catch (OperationCanceledException) { return; }
        catch { }
        if (!Current(version)) return;
        Progress(CoreCheckoutForm.SuccessText(number));
        ring.IsActive = false;
        errors.IsOpen = false;
        if (local is { } target)
        {
            try { await Task.Delay(1200, ct); }
            catch (OperationCanceledException) { return; }
            if (Current(version)) OrderOpened?.Invoke(target);
        }
        else
        {
            busy = false;
            subtitle.Text = "Заказ сохранён. Откройте его в разделе «Заказы».";
        }
    }

    /// <summary>
    /// Asks the cart to correct the rejected draft, which can come back under a new order id. Route
    /// is then switched to that id and the page reloads it. Single throws if the route's draft is
    /// gone, and that ends in the generic catch.
    /// </summary>
    private async Task RejectedAsync(long version, CancellationToken ct)
    {
        try
        {
            await Guard(version, ct);
            var drafts = await Services.Journal.ListDraftsAsync(Scope, ct);
            await Guard(version, ct);
            var source = drafts.Single(d => d.OrderId == route!.OrderId);
            var returned = await Services.Cart.CorrectRejectedAsync(Context, source, ct);
            await Guard(version, ct);
            route = route! with { OrderId = returned.OrderId };
            busy = false;
            sections.IsHitTestVisible = true;
            // LoadAsync closes the error banner and starts a new generation, so the rejection
            // message is set after it returns.
            await LoadAsync(returned.OrderId);
            errors.Message = "Заказ не принят. Проверьте данные и оформите ещё раз.";
            errors.IsOpen = true;
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (Current(version))
            {
                busy = false;
                Progress(null);
                errors.Message = "Заказ не принят. Проверьте данные и оформите ещё раз.";
                errors.IsOpen = true;
            }
        }
    }

    /// <summary>
    /// Null hides the panel and brings back submit. Only the two working texts spin the ring, so
    /// the success text is shown without a spinner.
    /// </summary>
    private void Progress(string? text)
    {
        progress.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        progressText.Text = text ?? "";
        ring.IsActive = text is "Оформляем заказ…" or "Проверяем статус…";
        if (text is null) checkAgain.Visibility = Visibility.Collapsed;
        submit.Visibility = text is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// API errors are mapped by code. Any non-API exception is reported as a connection problem.
    /// </summary>
    private static string Message(Exception e) => e switch
    {
        CoreApiException api when api.Code == "service_read_only" => "Доступен только просмотр. Запись сейчас закрыта.",
        CoreApiException api when api.Code == "forbidden" => "Для этого действия недостаточно прав.",
        CoreApiException api when api.Code == "invalid_phone" => "Введите телефон в международном формате, например +375291234567.",
        CoreApiException api when api.Code is "invalid_dates" or "invalid_date" => "Проверьте даты и время в форме.",
        CoreApiException api when api.Code is "draft_frozen" or "draft_conflict" => "Корзина изменилась. Вернитесь в корзину и откройте оформление снова.",
        CoreApiException api when api.Code.StartsWith("invalid_checkout_field", StringComparison.Ordinal) => "Проверьте заполненные поля формы.",
        CoreApiException => "Не удалось оформить заказ. Проверьте данные и попробуйте снова.",
        _ => "Не удалось оформить заказ. Проверьте подключение.",
    };

    /// <summary>
    /// A new brush is created on every access.
    /// </summary>
    private static SolidColorBrush Ink => new(ColorHelper.FromArgb(255, 15, 23, 42));
    private static SolidColorBrush ErrorBrush => new(ColorHelper.FromArgb(255, 185, 28, 28));
    /// <summary>
    /// The cast assumes the resource under each key is a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
