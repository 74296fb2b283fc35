/*
 * Builds a view with a decorative banner image above the given content. The image file is chosen
 * by CoreTaskArtwork.Asset from the task type and title.
 */
using FuneralCRM.Application.CoreApi;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace FuneralCRM.WinUI;

internal static class CoreTaskArtworkView
{
    public static FrameworkElement WithBanner(string type, string title, FrameworkElement content, double height = 100)
    {
        var image = new Image
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/Tasks/" + CoreTaskArtwork.Asset(type, title))) { DecodePixelWidth = 1024 },
            Stretch = Stretch.UniformToFill,
            IsHitTestVisible = false
        };
        // Raw view keeps the decorative image, and the frame below, out of the content and control
        // views that screen readers use.
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
        var frame = new Border
        {
            Height = height,
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Colors.LightGray),
            Child = image,
            IsHitTestVisible = false
        };
        // If the asset fails to load, the image is dropped and the light gray rounded frame stays
        // as a placeholder of the same height.
        image.ImageFailed += (_, _) => frame.Child = null;
        AutomationProperties.SetAccessibilityView(frame, AccessibilityView.Raw);
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(frame);
        stack.Children.Add(content);
        return stack;
    }
}
