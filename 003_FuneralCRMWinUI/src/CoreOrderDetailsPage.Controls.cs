/*
 * Builds the small visual pieces of the order detail page, such as empty-state cards, metric tiles
 * and labelled text lines, and colour brushes from hex strings or app resources. Button handlers
 * forward to the page's events, Run, Load and Clear, most of them only while the page is active.
 * TryBytesAsync turns a failed byte fetch into null but lets cancellation through.
 */
using FuneralCRM.Application.CoreApi;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Media.Imaging;
using FileSavePicker = Windows.Storage.Pickers.FileSavePicker;
namespace FuneralCRM.WinUI;

/// <summary>Order detail over the Core API.</summary>
public sealed partial class CoreOrderDetailsPage : Page
{
    private Border Empty(string text) => Card(new TextBlock
    {
        Text = text,
        Foreground = Brush("MutedBrush"),
        TextWrapping = TextWrapping.Wrap,
    });

    private Border Metric(string label, string value, Brush accent) => new()
    {
        Background = White,
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 8, 12, 8),
        MinWidth = 180,
        Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = label, FontSize = 12, Foreground = Brush("MutedBrush") },
                new TextBlock { Text = value, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = accent },
            },
        },
    };

    /// <summary>
    /// Null or blank values add nothing, so the panel never shows a bare label; e.g. ("Phone", "
    /// 123 ") adds "Phone: 123".
    /// </summary>
    private static void Line(Panel panel, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        panel.Children.Add(new TextBlock { Text = label + ": " + value!.Trim(), FontSize = 15, TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Each read creates a new brush.
    /// </summary>
    private static SolidColorBrush White => new(Colors.White);

    private static SolidColorBrush Hex(string hex)
    {
        // The leading '#' is dropped and the rest is parsed as hex; each byte cast keeps the low 8
        // bits, so "#1A2B3C" gives R=0x1A, G=0x2B, B=0x3C, and alpha is always 255.
        uint v = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return new SolidColorBrush(ColorHelper.FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v));
    }

    private static Brush Brush(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private void OnBackClick(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    private async void OnConfirmClick(object sender, RoutedEventArgs e) => await Run(confirm, ConfirmAsync);

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        if (!active) return;
        // Editing is raised only when an order id is set and the edit button is visible.
        if (orderId is { } id && edit.Visibility == Visibility.Visible) EditRequested?.Invoke(id);
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (active) Load();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Clear();

    internal static async Task<byte[]?> TryBytesAsync(Func<Task<byte[]>> fetch)
    {
        try
        {
            return await fetch();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can stop; any other failure yields null.
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
