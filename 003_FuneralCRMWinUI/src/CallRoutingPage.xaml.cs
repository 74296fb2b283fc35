/*
 * Shows, read-only, how the PBX settings order the routing steps and how recent calls were routed,
 * after checking the user's role against the admin gate. Navigation adds a phone box, a show
 * button that reloads, and a button that raises SettingsRequested for the host to handle. Each
 * reload fetches the settings and the call log for the typed phone in every direction. It then
 * replaces the rows with three cards in a fixed order: the routing chain, the routed calls and a
 * note on Android rules. Card gives all three the same frame.
 */
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Time;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI
{
    /// <summary>
    /// What the PBX does about calling numbers: the routing chain from the settings and how recent
    /// calls were actually routed. Read-only; the settings are changed on their own page.
    /// </summary>
    public sealed partial class CallRoutingPage : Page
    {
        private AuthSession? _session;
        private readonly TextBox _phone = new() { Header = "Проверить номер", PlaceholderText = "+375291234567", Width = 260 };

        public CallRoutingPage()
        {
            InitializeComponent();
        }

        public event EventHandler? BackRequested;
        public event EventHandler? SettingsRequested;

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Only a bare AuthSession is accepted here; with none, the role falls back to Manager
            // for the gate check.
            _session = e.Parameter as AuthSession;
            var role = _session?.Role ?? FuneralCRM.Domain.Security.UserRole.Manager;

            // Denied users see only the access panel, and none of the tool controls are added.
            if (!AtsRules.CanOpen(role, Gate().IsOpen(role)))
            {
                AccessDeniedPanel.Visibility = Visibility.Visible;
                ContentPanel.Visibility = Visibility.Collapsed;
                RefreshButton.IsEnabled = false;
                StateText.Text = string.Empty;
                return;
            }

            ToolsPanel.Children.Add(_phone);
            var check = new Button { Content = "Показать", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButtonStyle"], VerticalAlignment = VerticalAlignment.Bottom };
            // The show button and the refresh button both run the same full reload.
            check.Click += async (_, _) => await ReloadAsync();
            ToolsPanel.Children.Add(check);

            var settingsButton = new Button { Content = "Настройки АТС", VerticalAlignment = VerticalAlignment.Bottom };
            // The page does not navigate itself; whoever subscribes to this event decides what
            // opening the settings means.
            settingsButton.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
            ToolsPanel.Children.Add(settingsButton);

            await ReloadAsync();
        }

        private async Task ReloadAsync()
        {
            if (_session is null)
            {
                StateText.Text = "Сессия пользователя недоступна.";
                return;
            }

            // Disabled for the duration of the load and re-enabled in finally, even when a load
            // throws.
            RefreshButton.IsEnabled = false;
            StateText.Text = "Загрузка...";
            try
            {
                var settings = await Settings().LoadAsync(_session);
                // A null direction asks for every direction, and a new CallLogCoordinator is
                // created for each reload.
                var calls = await Calls().LoadAsync(_session, _phone.Text, null);

                // Clearing before adding keeps repeated reloads from stacking duplicate cards.
                RowsPanel.Children.Clear();
                RowsPanel.Children.Add(ChainCard(settings.Settings));
                RowsPanel.Children.Add(FactsCard(calls.Calls));
                RowsPanel.Children.Add(AndroidNoteCard());

                // Status order: the settings error first, then the call log error, then the
                // manual-override flag, which is read from the settings even when an error message
                // is present.
                StateText.Text = settings.ErrorMessage ?? calls.ErrorMessage
                    ?? (settings.Settings.ManualOverrideEnabled ? "Включён ручной режим" : "Обычная маршрутизация");
            }
            finally
            {
                RefreshButton.IsEnabled = true;
            }
        }

        private static Border ChainCard(AtsSettings settings)
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new TextBlock { Text = "Сервер проверяет шаги сверху вниз и останавливается на первом подходящем.", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"], TextWrapping = TextWrapping.Wrap });

            // Steps are numbered from 1 in the order AtsRules.Chain returns them.
            var number = 1;
            foreach (var step in AtsRules.Chain(settings))
            {
                var row = new StackPanel { Spacing = 2 };
                // Active steps use PrimaryBrush and inactive ones MutedBrush, so colour alone
                // separates them.
                row.Children.Add(new TextBlock
                {
                    Text = $"{number}. {step.Title}",
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = step.Active
                        ? (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBrush"]
                        : (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["MutedBrush"],
                });
                row.Children.Add(new TextBlock { Text = step.Target, TextWrapping = TextWrapping.Wrap });
                // A blank detail adds no line, so a step shows two or three lines.
                if (!string.IsNullOrWhiteSpace(step.Detail))
                {
                    row.Children.Add(new TextBlock { Text = step.Detail, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"], TextWrapping = TextWrapping.Wrap });
                }
                panel.Children.Add(row);
                number++;
            }
            return Card("Как сервер выбирает адресата", panel);
        }

        private static Border FactsCard(IReadOnlyList<FuneralCRM.Domain.Ats.CallRecord> calls)
        {
            var panel = new StackPanel { Spacing = 8 };
            // Only calls with a non-blank RoutedTo count, capped at the first 20 in the order the
            // coordinator returned; calls without routing data are skipped, not shown as blanks.
            var recent = calls.Where(call => !string.IsNullOrWhiteSpace(call.RoutedTo)).Take(20).ToArray();
            // An empty result still returns a card with the same title, so the page always shows
            // three cards.
            if (recent.Length == 0)
            {
                panel.Children.Add(new TextBlock { Text = "Записей о маршрутизации нет. Они появляются после первого входящего звонка.", TextWrapping = TextWrapping.Wrap });
                return Card("Как решалось на самом деле", panel);
            }

            foreach (var call in recent)
            {
                var row = new StackPanel { Spacing = 2 };
                // The heading uses RoutedToName when present and falls back to RoutedTo, which the
                // filter above keeps non-blank.
                row.Children.Add(new TextBlock
                {
                    Text = CallLogRules.Title(call) + " — " + (call.RoutedToName ?? call.RoutedTo),
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                });
                // CreatedAt is converted with BusinessTime.ToBusiness before formatting as
                // dd.MM.yyyy HH:mm; phone and reason are added only when non-blank, so the line
                // reads time · phone · reason with any missing part dropped.
                var детали = new List<string> { BusinessTime.ToBusiness(call.CreatedAt).ToString("dd.MM.yyyy HH:mm") };
                if (!string.IsNullOrWhiteSpace(call.RoutedToPhone))
                {
                    детали.Add(call.RoutedToPhone!);
                }
                if (!string.IsNullOrWhiteSpace(call.RoutingReason))
                {
                    детали.Add(call.RoutingReason!);
                }
                row.Children.Add(new TextBlock { Text = string.Join(" · ", детали), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"], TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(row);
            }
            return Card("Как решалось на самом деле", panel);
        }

        /// <summary>
        /// Fixed explanatory text that depends on neither the settings nor the calls.
        /// </summary>
        private static Border AndroidNoteCard()
        {
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(new TextBlock
            {
                Text = "На Android есть экран «Правила маршрутизации» с правилами по номерам. Эти правила лежат в базе самого телефона: сервер их не читает, и на то, куда уйдёт звонок, они не влияют — только на всплывающее окно того устройства.",
                TextWrapping = TextWrapping.Wrap,
            });
            return Card("Про правила в Android", panel);
        }

        /// <summary>
        /// Shared frame for all three cards: the title at size 18 semi-bold above the body, on a
        /// white background with the BorderBrush resource, so these resource keys must exist in the
        /// application resources.
        /// </summary>
        private static Border Card(string title, StackPanel body)
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(body);
            return new Border
            {
                Child = panel,
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                BorderBrush = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
                BorderThickness = new Thickness(1),
            };
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
        private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

        private static AtsSettingsCoordinator Settings() => ((App)Microsoft.UI.Xaml.Application.Current).CreateAtsSettingsCoordinator();
        /// <summary>
        /// Each call creates a new coordinator, so the page keeps no call log state between
        /// reloads.
        /// </summary>
        private static CallLogCoordinator Calls() => ((App)Microsoft.UI.Xaml.Application.Current).CreateCallLogCoordinator();
        private static FuneralCRM.Application.Security.AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    }
}
