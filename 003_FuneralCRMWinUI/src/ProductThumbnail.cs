/*
 * Builds a square tile of the given size for a product cover. An absolute URL gives an image that
 * fills the tile. When a XamlRoot is also given, the tile is wrapped in a button that opens the
 * full-screen viewer on that single photo. Any other input, including null, gives a placeholder
 * icon.
 */
using FuneralCRM.Domain.Cart;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using System;

namespace FuneralCRM.WinUI;

/// <summary>
/// Маленькое превью с иконкой-заглушкой, когда нет фото.
/// </summary>
internal static class ProductThumbnail
{
    public static FrameworkElement Create(string? coverUrl, double size = 56, XamlRoot? root = null)
    {
        var panel = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(8),
            Background = Resource("AppBackgroundBrush"),
            VerticalAlignment = VerticalAlignment.Top,
        };

        if (Uri.TryCreate(coverUrl, UriKind.Absolute, out var uri))
        {
            panel.Child = new Image
            {
                Source = new BitmapImage(uri),
                Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            };
            // Without a root there is nowhere to show the viewer, so the plain tile is returned.
            if (root is null) return panel;
            var urls = new[] { uri.ToString() };
            var button = new Button
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = null,
                CornerRadius = new CornerRadius(8),
                Content = panel,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, "Открыть фото на весь экран");
            button.Click += async (_, _) => await FullScreenImageViewer.ShowAsync(root, urls, 0);
            return button;
        }

        // The icon scales with the tile; a size of 56 gives a font size of 23.52.
        panel.Child = new FontIcon
        {
            Glyph = "\uE7B8",
            FontSize = size * 0.42,
            Foreground = Resource("MutedBrush"),
        };
        return panel;
    }

    /// <summary>
    /// The cast requires the keyed application resource to be a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Resource(string key) =>
        (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
