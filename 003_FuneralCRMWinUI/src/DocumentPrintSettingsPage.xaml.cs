/*
 * Loads the current print settings when the page is shown, binds them to the stamp and signature
 * switches, and saves a new settings value on each toggle. Rendering raises a loading flag so that
 * setting the switches from code does not trigger another save. The back button only raises
 * BackRequested.
 */
using FuneralCRM.Application.Company;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class DocumentPrintSettingsPage : Page
{
    private bool _loading;

    public DocumentPrintSettingsPage() => InitializeComponent();
    public event EventHandler? BackRequested;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Render(Coordinator().Current());
    }

    private void Render(Domain.Documents.DocumentPrintSettings settings)
    {
        // Setting IsOn raises Toggled, so this flag keeps Render from causing a save.
        _loading = true;
        try
        {
            StampSwitch.IsOn = settings.Stamp;
            SignatureSwitch.IsOn = settings.DirectorSignature;
        }
        finally { _loading = false; }
        StateText.Text = settings.Title;
        BlankWarning.IsOpen = settings.IsBlank;
    }

    private void Switch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Renders what Save returns, so the title and blank warning match the stored state.
        Render(Coordinator().Save(new Domain.Documents.DocumentPrintSettings(
            StampSwitch.IsOn,
            SignatureSwitch.IsOn)));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Asks the app for a new coordinator on every call.
    /// </summary>
    private static DocumentSettingsCoordinator Coordinator()
        => ((App)Microsoft.UI.Xaml.Application.Current).CreateDocumentSettingsCoordinator();
}
