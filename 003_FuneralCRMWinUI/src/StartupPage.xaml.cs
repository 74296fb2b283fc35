using Microsoft.UI.Xaml.Controls;

namespace FuneralCRM.WinUI;

public sealed partial class StartupPage : Page
{
    public StartupPage()
    {
        InitializeComponent();

        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Unsubscribes first so navigation happens once even if Loaded fires again.
        Loaded -= OnLoaded;
        Frame.Navigate(typeof(LoginPage));
    }
}
