/*
 * Shows the call log for one client's phone with a direction filter, after checking the user's
 * role against the admin gate. Navigation sets up the session, builds the filter controls in code
 * and runs a full reload. A reload fetches the PBX settings and the calls through the coordinator.
 * Typing a phone or picking a direction only asks the same coordinator to filter, and does not
 * fetch settings again. Both paths end in Render, which rebuilds every row, and in a status line
 * that shows either an error or the Summary count.
 */
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Net.Http;

namespace FuneralCRM.WinUI
{
    /// <summary>
    /// The call log, filtered by the client's phone and the call direction, with a count of missed calls.
    /// </summary>
    public sealed partial class CallLogPage : Page
    {
        /// <summary>
        /// Null until navigation supplies it; without it ReloadAsync only shows a message and
        /// Render leaves the list empty.
        /// </summary>
        private AuthSession? _session;
        /// <summary>
        /// Created only after the access check passes, so for a denied user it stays null and every
        /// later reload or filter returns early.
        /// </summary>
        private CallLogCoordinator? _coordinator;
        /// <summary>
        /// Recordings base address from the most recent reload; filtering reuses it, so rows built
        /// after a filter get the value from the last reload.
        /// </summary>
        private string? _recordingsBaseUrl;
        private readonly TextBox _phone = new() { Header = "Телефон клиента", PlaceholderText = "+375291234567", Width = 240 };
        private readonly ComboBox _directionBox = new() { Header = "Направление", Width = 180 };
        /// <summary>
        /// Null means all directions, matching item 0 of the combo box.
        /// </summary>
        private CallDirection? _direction;

        public CallLogPage()
        {
            InitializeComponent();
        }

        public event EventHandler? BackRequested;

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The page accepts either a CallLogParameter, which can also carry a phone to prefill,
            // or a bare AuthSession; with neither, the session stays null and the role falls back
            // to Manager for the gate check.
            var parameter = e.Parameter as CallLogParameter;
            _session = parameter?.Session ?? e.Parameter as AuthSession;
            var role = _session?.Role ?? FuneralCRM.Domain.Security.UserRole.Manager;

            // Denied users see only the access panel; returning here skips creating the
            // coordinator, adding the controls and the first load.
            if (!CallLogRules.CanOpen(role, Gate().IsOpen(role)))
            {
                AccessDeniedPanel.Visibility = Visibility.Visible;
                ContentPanel.Visibility = Visibility.Collapsed;
                RefreshButton.IsEnabled = false;
                StateText.Text = string.Empty;
                return;
            }

            _coordinator = ((App)Microsoft.UI.Xaml.Application.Current).CreateCallLogCoordinator();
            _phone.Text = parameter?.Phone ?? string.Empty;
            _phone.TextChanged += (_, _) => RenderFiltered();

            // Item 0 stands for no filter; items 1 onward follow the order of Enum.GetValues.
            _directionBox.Items.Add("Все");
            foreach (CallDirection direction in Enum.GetValues<CallDirection>())
            {
                _directionBox.Items.Add(CallLogRules.DirectionLabel(direction));
            }
            // Set before the handler is attached, so choosing the default does not trigger a
            // filter pass.
            _directionBox.SelectedIndex = 0;
            _directionBox.SelectionChanged += (_, _) =>
            {
                // Index minus one is cast to the enum, which matches the list only while
                // CallDirection values run 0, 1, 2 in declaration order; for example index 2 gives
                // (CallDirection)1.
                _direction = _directionBox.SelectedIndex > 0 ? (CallDirection)(_directionBox.SelectedIndex - 1) : null;
                RenderFiltered();
            };

            ToolsPanel.Children.Add(_phone);
            ToolsPanel.Children.Add(_directionBox);

            await ReloadAsync();
        }

        private async Task ReloadAsync()
        {
            if (_session is null || _coordinator is null)
            {
                StateText.Text = "Сессия недоступна.";
                return;
            }

            // Re-enabled in finally, so a failed load still leaves the button usable; the
            // exception itself is not caught here.
            RefreshButton.IsEnabled = false;
            StateText.Text = "Загрузка...";
            try
            {
                // The recordings endpoint comes from the PBX settings, so it is read again on every reload.
                var settings = await Settings().LoadAsync(_session);
                _recordingsBaseUrl = settings.Settings.AsteriskBaseUrl;

                var view = await _coordinator.LoadAsync(_session, _phone.Text, _direction);
                Render(view.Calls);
                // A coordinator error message takes the place of the count summary.
                StateText.Text = view.ErrorMessage ?? Summary(view.Calls);
            }
            finally
            {
                RefreshButton.IsEnabled = true;
            }
        }

        private void RenderFiltered()
        {
            if (_coordinator is null)
            {
                return;
            }

            // Filtering does not reload settings and ignores any error message, writing only the
            // count summary.
            var view = _coordinator.Filter(_phone.Text, _direction);
            Render(view.Calls);
            StateText.Text = Summary(view.Calls);
        }

        /// <summary>
        /// With 5 calls of which 2 pass CallLogRules.IsMissed this gives "Звонков: 5, из них
        /// пропущено 2"; with no missed calls the second part is dropped.
        /// </summary>
        private static string Summary(IReadOnlyList<CallRecord> calls)
        {
            if (calls.Count == 0)
            {
                return "Звонков не найдено";
            }

            var missed = calls.Count(CallLogRules.IsMissed);
            return missed > 0 ? $"Звонков: {calls.Count}, из них пропущено {missed}" : $"Звонков: {calls.Count}";
        }

        private void Render(IReadOnlyList<CallRecord> calls)
        {
            // Rows are cleared first, so even without a session or coordinator the previous list
            // disappears.
            RowsPanel.Children.Clear();
            if (_session is null || _coordinator is null)
            {
                return;
            }

            if (calls.Count == 0)
            {
                RowsPanel.Children.Add(new TextBlock { Text = "Записей пока нет.", FontSize = 16, Margin = new Thickness(8, 16, 8, 16) });
                return;
            }

            foreach (var call in calls)
            {
                // CallRowFactory builds each row from the call plus the session, the recordings
                // address and the page's own coordinator.
                RowsPanel.Children.Add(CallRowFactory.Build(call, _session, _recordingsBaseUrl, _coordinator));
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
        private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Each call creates a fresh settings coordinator through App.
        /// </summary>
        private static AtsSettingsCoordinator Settings() => ((App)Microsoft.UI.Xaml.Application.Current).CreateAtsSettingsCoordinator();
        private static FuneralCRM.Application.Security.AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    }
}
