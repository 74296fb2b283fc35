using FuneralCRM.Application.Authentication;
using Microsoft.UI.Xaml.Controls;

namespace FuneralCRM.WinUI;

public sealed partial class StartupPage : Page
{
    public StartupPage()
    {
        InitializeComponent();

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Unsubscribes first so navigation happens once even if Loaded fires again.
        Loaded -= OnLoaded;
        // A saved Firebase session opens its shell; without one (or when it cannot be restored)
        // the sign-in opens.
        AuthSession? session = null;
        try { session = (await ((App)Microsoft.UI.Xaml.Application.Current).RestoreSessionAsync()).Session; }
        catch (Exception error) { UiDiagnostics.Write("StartupPage restore: " + error.GetType().Name); }
        if (session is not null) Frame.Navigate(typeof(MainPage), session);
        else Frame.Navigate(typeof(LoginPage));
    }
}
