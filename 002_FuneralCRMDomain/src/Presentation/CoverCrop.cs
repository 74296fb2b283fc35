/*
 * Sizes and offsets an image so it covers the whole view, and uses the focus point to choose which
 * part of the overflow is cropped away.
 */
namespace FuneralCRM.Domain.Presentation;

public readonly record struct CoverPlacement(
    double Left,
    double Top,
    double Width,
    double Height);

public static class CoverCrop
{
    public const double LoginBackgroundFocusY = 0.58;

    public static CoverPlacement Place(
        double viewWidth,
        double viewHeight,
        double imageWidth,
        double imageHeight,
        double focusX = 0.5,
        double focusY = 0.5)
    {
        if (viewWidth <= 0 || viewHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
        {
            return new CoverPlacement(0, 0, 0, 0);
        }

        // The larger ratio makes both sides reach the view; e.g. view 100x100 and image 200x100
        // give scale 1.
        var scale = Math.Max(viewWidth / imageWidth, viewHeight / imageHeight);
        var width = imageWidth * scale;
        var height = imageHeight * scale;
        // The offset is a share of the overflow: width 200, view 100 and focus 0.5 give left -50,
        // which centres the image.
        var left = -(width - viewWidth) * Math.Clamp(focusX, 0, 1);
        var top = -(height - viewHeight) * Math.Clamp(focusY, 0, 1);
        return new CoverPlacement(left, top, width, height);
    }
}
