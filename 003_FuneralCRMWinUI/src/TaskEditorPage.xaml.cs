/*
 * Lets the user create a task, or edit an existing one, for a funeral order. OnNavigatedTo reads
 * the session, order id and edited task from the navigation parameter into fields. It checks the
 * AddTask permission and then calls ReloadAsync, which loads the orders snapshot and the task view
 * under one cancellable token. RenderForm fills every combo box and text field from those lists
 * and from _editing, keeping current values that the editable lists lack. SaveButton_Click reads
 * the controls back into a draft, validates and saves it through the tasks coordinator, and raises
 * Saved with the task and order ids.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Orders;
using FuneralCRM.Application.Tasks;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Staff;
using FuneralCRM.Domain.Tasks;
using FuneralCRM.Domain.Time;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI
{
    /// <summary>Создание и редактирование задач из мобильного дашборда.</summary>
    public sealed partial class TaskEditorPage
    {
        /// <summary>
        /// Tag of the "custom interval" reminder item. SelectedReminderMinutes treats a tag that is
        /// not above zero as a request to parse CustomReminderBox, and
        /// UpdateCustomReminderVisibility shows that box for it.
        /// </summary>
        private const int CustomReminder = 0;
        /// <summary>
        /// Empty until ReloadAsync finishes, so the Render methods can run on empty lists.
        /// </summary>
        private IReadOnlyList<StaffMember> _staff = Array.Empty<StaffMember>();
        private IReadOnlyList<TaskOrderOption> _orders = Array.Empty<TaskOrderOption>();
        private AuthSession? _session;
        private long? _orderId;
        /// <summary>
        /// Null means create mode. It drives the page headings, status handling, the default
        /// reminder and the draft Id of 0.
        /// </summary>
        private TaskRecord? _editing;
        /// <summary>
        /// Token source for the load in progress. ReloadAsync replaces it, OnNavigatedFrom cancels
        /// and clears it, and the finally block of ReloadAsync checks it before re-enabling saving.
        /// </summary>
        private CancellationTokenSource? _loadCancellation;

        public TaskEditorPage()
        {
            InitializeComponent();
        }

        public event EventHandler? BackRequested;

        /// <summary>Срабатывает после успешного сохранения, чтобы обновить карточку заказа.</summary>
        public event Action<long, long>? Saved;

        /// <summary>
        /// If the parameter is not a TaskEditorParameter, the fields keep their previous values,
        /// which are null on a fresh page.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is TaskEditorParameter parameter)
            {
                _session = parameter.Session;
                _orderId = parameter.OrderId;
                _editing = parameter.Editing;
            }

            // Without a session the check runs against the Worker role. If that role is allowed,
            // ReloadAsync then reports the missing session.
            var role = _session?.Role ?? UserRole.Worker;
            if (!AccessPolicy.Allows(role, Permission.AddTask))
            {
                // The method returns before ReloadAsync, so nothing is loaded for a denied role.
                AccessDeniedPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                ContentPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                BottomBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                UiDiagnostics.Write($"TaskEditorPage denied: role={role}");
                return;
            }

            // The headings are set before the awaited load, so they show while the reference lists
            // are still loading.
            var editing = _editing;
            TitleText.Text = editing is null ? "Новая задача" : "Правка задачи";
            SubtitleText.Text = editing is null ? "Задача по заказу" : TaskRules.DisplayTitle(editing);
            StatusBox.Visibility = editing is null
                ? Microsoft.UI.Xaml.Visibility.Collapsed
                : Microsoft.UI.Xaml.Visibility.Visible;

            await ReloadAsync();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Cancels a pending load so its results are not rendered into a page that is no longer
            // shown. ReloadAsync swallows the resulting OperationCanceledException.
            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = null;
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Runs two loads one after the other on the same token: orders through a new orders
        /// coordinator, then the task view with the All filter. Saving stays disabled until both
        /// loads end.
        /// </summary>
        private async Task ReloadAsync()
        {
            if (_session is null)
            {
                StateText.Text = "Сессия пользователя недоступна.";
                return;
            }

            // A new reload cancels any earlier one still in progress before it takes a fresh
            // token.
            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = new CancellationTokenSource();
            var token = _loadCancellation.Token;
            SaveButton.IsEnabled = false;
            StateText.Text = "Загрузка справочников...";

            try
            {
                var result = await ((App)Microsoft.UI.Xaml.Application.Current)
                    .CreateOrdersCoordinator()
                    .LoadAsync(_session, token);

                var view = await Tasks()
                    .ViewAsync(_session, TaskFilter.All, cancellationToken: token);

                _staff = view.Staff;
                // The order kept among the options is the edited task's order if there is one,
                // otherwise the order the page was opened for.
                _orders = TaskDraftRules.OrderOptions(result.Snapshot.Orders, _editing?.OrderId ?? _orderId);
                // The orders error wins over the task view error. The prompt appears only when
                // neither load reported an error.
                StateText.Text = result.ErrorMessage
                    ?? view.ErrorMessage
                    ?? "Заполните поля и сохраните задачу.";
                // _staff and _orders are assigned first because RenderOrders and RenderStaff read
                // them.
                RenderForm();
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Saving is re-enabled only when a token source still exists and is not cancelled.
                // After a cancelled load, or after OnNavigatedFrom has cleared the source, the
                // button stays disabled.
                if (_loadCancellation is CancellationTokenSource active && !active.IsCancellationRequested)
                {
                    SaveButton.IsEnabled = true;
                }
            }
        }

        private void RenderForm()
        {
            RenderTypes();
            RenderStatuses();
            RenderOrders();
            RenderStaff();
            RenderReminders();

            // For a new task the text fields are cleared rather than left with earlier input.
            TitleBox.Text = _editing?.Title ?? string.Empty;
            NotesBox.Text = _editing?.Notes ?? string.Empty;
            DueBox.Text = TaskDraftRules.FormatDue(_editing?.DueAt);
            // Example: at 14:37 business time the placeholder shows today's date with 15:00,
            // because the format writes a literal 00 for the minutes.
            DueBox.PlaceholderText = BusinessTime.ToBusiness(DateTimeOffset.UtcNow).AddHours(1).ToString("dd.MM.yyyy HH:00");
            // New tasks start with the reminder off. The panel visibility is set here directly,
            // matching what ReminderSwitch_Toggled does.
            ReminderSwitch.IsOn = _editing?.ReminderEnabled ?? false;
            ReminderPanel.Visibility = ReminderSwitch.IsOn
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
            UiDiagnostics.Write($"TaskEditorPage rendered: edit={_editing is not null}, orders={_orders.Count}, staff={_staff.Count}");
        }

        /// <summary>
        /// The current type is compared without regard to case and trimmed. A type missing from
        /// TaskTypes.Editable is added as the first item, so saving unchanged does not silently
        /// switch it. Example: a stored " X " that is not editable becomes the first item "X" and
        /// is selected.
        /// </summary>
        private void RenderTypes()
        {
            TypeBox.Items.Clear();
            var current = _editing is null ? "CUSTOM" : _editing.Type;
            if (string.IsNullOrWhiteSpace(current))
            {
                current = "CUSTOM";
            }
            else
            {
                current = current.Trim();
            }

            var values = new List<string>(TaskTypes.Editable);
            if (!values.Any(type => string.Equals(type, current, StringComparison.OrdinalIgnoreCase)))
            {
                values.Insert(0, current);
            }

            foreach (var type in values)
            {
                TypeBox.Items.Add(new ComboBoxItem
                {
                    Content = TaskRules.TypeTitle(type),
                    Tag = type,
                });
            }

            var index = values.FindIndex(type => string.Equals(type, current, StringComparison.OrdinalIgnoreCase));
            // Falls back to the first item if the current type cannot be matched.
            TypeBox.SelectedIndex = index < 0 ? 0 : index;
        }

        private void RenderStatuses()
        {
            StatusBox.Items.Clear();
            if (_editing is null)
            {
                // Новая задача всегда создаётся как NEW, выбор статуса не показывается.
                return;
            }

            // Follows the same pattern as RenderTypes: a blank status becomes NEW, and a status
            // outside TaskStatuses.Editable is added as the first item.
            var current = _editing.Status;
            if (string.IsNullOrWhiteSpace(current))
            {
                current = "NEW";
            }
            else
            {
                current = current.Trim();
            }

            var values = new List<string>(TaskStatuses.Editable);
            if (!values.Any(status => string.Equals(status, current, StringComparison.OrdinalIgnoreCase)))
            {
                values.Insert(0, current);
            }

            foreach (var status in values)
            {
                StatusBox.Items.Add(new ComboBoxItem
                {
                    Content = TaskRules.StatusTitle(status),
                    Tag = status,
                });
            }

            var index = values.FindIndex(status => string.Equals(status, current, StringComparison.OrdinalIgnoreCase));
            StatusBox.SelectedIndex = index < 0 ? 0 : index;
        }

        private void RenderOrders()
        {
            OrderBox.Items.Clear();
            // Zero and negative ids count as no order. The edited task's order takes precedence
            // over the one passed at navigation.
            var selected = Positive(_editing?.OrderId) ?? Positive(_orderId);
            var values = new List<TaskOrderOption>(_orders);
            // Example: order 57 not in the loaded options is added first as "Заказ №57", so it can
            // still be shown and saved.
            if (selected is long orderId && values.All(option => option.Id != orderId))
            {
                values.Insert(0, new TaskOrderOption(orderId, $"Заказ №{orderId}"));
            }

            foreach (var option in values)
            {
                OrderBox.Items.Add(new ComboBoxItem
                {
                    Content = option.Title,
                    Tag = option.Id,
                });
            }

            // With no order chosen the selection is cleared to -1, so the user has to pick an
            // order.
            OrderBox.SelectedIndex = selected is long value
                ? values.FindIndex(option => option.Id == value)
                : -1;
            // Уже выбранный заказ сменить нельзя.
            OrderBox.IsEnabled = selected is null;
            // The list can be empty only when no order was preselected and no options were loaded.
            OrderHintText.Visibility = values.Count == 0
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Maps null, zero and negatives to null. Example: 0 gives null and 12 gives 12.
        /// </summary>
        private static long? Positive(long? orderId)
        {
            return orderId is long value && value > 0 ? value : null;
        }

        /// <summary>
        /// Item 0 is "Не назначен" with no Tag, which SelectedAssigneeUid reads as no assignee.
        /// Staff member i sits at index i + 1, and an assignee not in the directory is added after
        /// all staff.
        /// </summary>
        private void RenderStaff()
        {
            AssigneeBox.Items.Clear();
            AssigneeBox.Items.Add(new ComboBoxItem { Content = "Не назначен" });

            foreach (var member in _staff)
            {
                // The role suffix is appended only when the directory returns a non-empty role
                // title.
                var role = StaffDirectory.RoleTitle(member.Role);
                AssigneeBox.Items.Add(new ComboBoxItem
                {
                    Content = role.Length > 0 ? member.DisplayName + " · " + role : member.DisplayName,
                    Tag = member.Uid,
                });
            }

            var assigneeUid = _editing?.AssigneeUid?.Trim();
            var index = IndexOfStaff(assigneeUid);
            if (index >= 0)
            {
                // Adds one to skip the "Не назначен" item at index 0.
                AssigneeBox.SelectedIndex = index + 1;
            }
            else if (_editing is not null && !string.IsNullOrWhiteSpace(assigneeUid))
            {
                // Исполнитель вне загруженного списка: без отдельного пункта при сохранении
                // его бы молча сняли, что выглядело бы как случайная потеря назначения.
                AssigneeBox.Items.Add(new ComboBoxItem
                {
                    Content = string.IsNullOrWhiteSpace(_editing.Assignee)
                        ? "Прежний исполнитель"
                        : _editing.Assignee!.Trim() + " · вне справочника",
                    Tag = assigneeUid,
                });
                // Example: with 3 staff members the added item sits at index 4, right after them.
                AssigneeBox.SelectedIndex = _staff.Count + 1;
            }
            else
            {
                AssigneeBox.SelectedIndex = 0;
            }

            AssigneeHintText.Visibility = _staff.Count == 0
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>Индекс сотрудника в загруженном списке; -1, если его там нет.</summary>
        private int IndexOfStaff(string? uid)
        {
            // Trims the uid it is given but not the stored Uid values, and compares them
            // case-sensitively.
            if (string.IsNullOrWhiteSpace(uid))
            {
                return -1;
            }

            var value = uid.Trim();
            for (var index = 0; index < _staff.Count; index++)
            {
                if (string.Equals(_staff[index].Uid, value, StringComparison.Ordinal))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// The custom item is added last, so its index equals options.Count. A stored interval that
        /// is not among the preset options selects the custom item and fills the box. Example: 45
        /// minutes, if 45 is not a preset, selects the custom item with the text "45".
        /// </summary>
        private void RenderReminders()
        {
            ReminderBox.Items.Clear();
            var options = new List<int>(TaskReminders.Options);
            foreach (var minutes in options)
            {
                ReminderBox.Items.Add(new ComboBoxItem
                {
                    Content = TaskReminders.OptionTitle(minutes),
                    Tag = minutes,
                });
            }
            ReminderBox.Items.Add(new ComboBoxItem { Content = "Свой интервал", Tag = CustomReminder });

            // New tasks, and tasks with no stored interval, default to 120 minutes.
            var minutesValue = _editing?.ReminderMinutes ?? 120;
            var index = options.IndexOf(minutesValue);
            if (index < 0)
            {
                ReminderBox.SelectedIndex = options.Count;
                CustomReminderBox.Text = minutesValue > 0
                    ? minutesValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty;
            }
            else
            {
                ReminderBox.SelectedIndex = index;
                CustomReminderBox.Text = string.Empty;
            }

            // Called after the selection is set, because visibility depends on the selected item's
            // tag.
            UpdateCustomReminderVisibility();
        }

        private async void SaveButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (_session is null)
            {
                return;
            }

            // The permission is checked again at save time, independent of the check in
            // OnNavigatedTo.
            if (!AccessPolicy.Allows(_session.Role, Permission.AddTask))
            {
                return;
            }

            ErrorBar.IsOpen = false;
            // Validates the draft against the edited task and the current local time. Only a
            // non-null Task from the result counts as valid input.
            var result = TaskDraftRules.Validate(BuildDraft(), _editing, DateTimeOffset.Now);
            var task = result.Task;
            if (task is null)
            {
                ErrorBar.Message = result.ErrorMessage ?? "Проверьте заполнение формы.";
                ErrorBar.IsOpen = true;
                return;
            }

            // Disabled during the call so the same task cannot be submitted twice. The finally
            // block re-enables it on both success and failure.
            SaveButton.IsEnabled = false;
            try
            {
                // No token is passed here, so leaving the page does not cancel a save in progress.
                // ConfigureAwait(true) resumes on the UI thread, which the ErrorBar and SaveButton
                // updates need.
                var command = await Tasks()
                    .SaveAsync(_session, task)
                    .ConfigureAwait(true);
                if (!command.Success)
                {
                    ErrorBar.Message = command.ErrorMessage ?? "Не удалось сохранить задачу.";
                    ErrorBar.IsOpen = true;
                    return;
                }

                UiDiagnostics.Write($"TaskEditorPage saved task {command.TaskId} for order {task.OrderId}");
                // Uses the id returned by the save if there is one, otherwise the draft's id. The
                // order id is passed second.
                Saved?.Invoke(command.TaskId ?? task.Id, task.OrderId);
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }

        private TaskDraft BuildDraft()
        {
            // Имя резолвится из только что загруженного справочника, а не из _editing.
            // Для исполнителя вне справочника сохраняем его прежнее отображаемое имя.
            var assigneeUid = SelectedAssigneeUid();
            return new TaskDraft(
                Id: _editing?.Id ?? 0,
                OrderId: SelectedOrderId(),
                Type: SelectedType(),
                Status: SelectedStatus(),
                Title: TitleBox.Text,
                AssigneeUid: assigneeUid,
                AssigneeName: AssigneeNameFor(assigneeUid),
                DueText: DueBox.Text,
                Notes: NotesBox.Text,
                ReminderEnabled: ReminderSwitch.IsOn,
                ReminderMinutes: ReminderSwitch.IsOn ? SelectedReminderMinutes() : null);
        }

        private string? AssigneeNameFor(string? uid)
        {
            // No uid means no name. A name found in the loaded directory takes precedence over the
            // stored one.
            if (string.IsNullOrWhiteSpace(uid))
            {
                return null;
            }

            var member = StaffDirectory.NameFor(_staff, uid);
            if (member is not null)
            {
                return member;
            }

            // Прежнее имя сохраняем только пока назначен тот же человек: иначе новому
            // исполнителю досталось бы имя предыдущего вне справочника.
            return string.Equals(uid.Trim(), _editing?.AssigneeUid?.Trim(), StringComparison.Ordinal)
                ? _editing?.Assignee
                : null;
        }

        private string SelectedType()
        {
            // Reads the canonical value from the Tag, not the displayed title, and falls back to
            // CUSTOM when nothing is selected.
            return TypeBox.SelectedItem is ComboBoxItem item && item.Tag is string value
                ? value
                : "CUSTOM";
        }

        private string SelectedStatus()
        {
            if (_editing is null)
            {
                // Новая задача создаётся со статусом NEW.
                return "NEW";
            }

            return StatusBox.SelectedItem is ComboBoxItem item && item.Tag is string value
                ? value
                : "NEW";
        }

        private long? SelectedOrderId()
        {
            // The Tag holds a boxed long from TaskOrderOption.Id. When nothing is selected the
            // draft gets no order.
            return OrderBox.SelectedItem is ComboBoxItem item && item.Tag is long value
                ? value
                : null;
        }

        private string? SelectedAssigneeUid()
        {
            // The "Не назначен" item has no Tag, so choosing it yields null.
            return AssigneeBox.SelectedItem is ComboBoxItem item && item.Tag is string uid
                ? uid
                : null;
        }

        private int? SelectedReminderMinutes()
        {
            // Returns null when no item is selected. A positive preset tag is returned as is, and
            // the custom tag falls through to parsing the text box.
            if (ReminderBox.SelectedItem is not ComboBoxItem item || item.Tag is not int value)
            {
                return null;
            }

            if (value > 0)
            {
                return value;
            }

            return TaskReminders.ParseCustom(CustomReminderBox.Text);
        }

        private void ReminderSwitch_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Guards against the handler running before ReminderPanel is set, as can happen while
            // InitializeComponent builds the page.
            if (ReminderPanel is null)
            {
                return;
            }

            ReminderPanel.Visibility = ReminderSwitch.IsOn
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        private void ReminderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCustomReminderVisibility();
        }

        private void CustomReminderBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps only the digits. Example: "12a" becomes "12" with the caret at position 2.
            // Setting Text raises this handler again, and the equality check then stops the loop.
            var digits = PaymentRules.DigitsOnly(CustomReminderBox.Text);
            if (digits == CustomReminderBox.Text)
            {
                return;
            }

            CustomReminderBox.Text = digits;
            CustomReminderBox.SelectionStart = digits.Length;
        }

        private void UpdateCustomReminderVisibility()
        {
            if (CustomReminderBox is null)
            {
                return;
            }

            // The box is hidden only when a preset with a positive tag is selected. It shows for
            // the custom item and when nothing is selected.
            CustomReminderBox.Visibility = ReminderBox.SelectedItem is ComboBoxItem { Tag: int value } && value > 0
                ? Microsoft.UI.Xaml.Visibility.Collapsed
                : Microsoft.UI.Xaml.Visibility.Visible;
        }

        private void BackButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            BackRequested?.Invoke(this, EventArgs.Empty);
        }

        private static TasksCoordinator Tasks()
        {
            // The tasks coordinator is taken from the running App instance on each call.
            return ((App)Microsoft.UI.Xaml.Application.Current).Tasks;
        }
    }
}
