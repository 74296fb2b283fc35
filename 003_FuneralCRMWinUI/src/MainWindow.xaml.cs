/*
 * Sets up the main window with a content-extended title bar and icon, then navigates the root
 * frame to StartupPage and logs the result.
 */
using Microsoft.UI.Xaml;

namespace FuneralCRM.WinUI;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.SetIcon("Assets/AppIcon.ico");
        // Старт идёт через StartupPage.
        var navigated = RootFrame.Navigate(typeof(StartupPage));
        UiDiagnostics.Write($"MainWindow.Navigate(StartupPage)={navigated}; current={RootFrame.CurrentSourcePageType?.Name}");
    }
}
