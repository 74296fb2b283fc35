using System;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Zoom/pan and index state of the photo lightbox. Pure arithmetic:
/// the window owns pixels and only obeys this, so the lifetime and the gesture
/// invariants (zoom never below 100%, no blank space inside the photo, finger
/// clamped to the displayed surface) are testable without a UI thread.</summary>
public sealed class CoreGalleryState
{
    /// <summary>
    /// Zoom stays within 1 to 5. Both SetZoom and Gesture clamp to this range.
    /// </summary>
    public const double MaximumZoom = 5d;
    /// <summary>
    /// Zoom values within 1% of 100% count as base, so a pinch that settles at 1.004 still allows
    /// paging and recentres.
    /// </summary>
    public const double BaseTolerance = 0.01d;

    private double width, height, imageWidth, imageHeight;
    /// <summary>
    /// This counter grows on every BeginLoad and on Close. Any older ticket then fails CanApply.
    /// </summary>
    private long load;

    public int Count { get; }
    public int Index { get; private set; }
    public bool Active { get; private set; } = true;
    public double Zoom { get; private set; } = 1d;
    public double X { get; private set; }
    public double Y { get; private set; }
    public bool AtBase => Zoom <= 1d + BaseTolerance;

    public CoreGalleryState(int count, int selected = 0)
    {
        Count = Math.Max(0, count);
        // An empty set keeps Index at 0. Otherwise the selection is clamped into range.
        Index = Count == 0 ? 0 : Math.Clamp(selected, 0, Count - 1);
    }

    public (double Zoom, double X, double Y) Transform => (Zoom, X, Y);

    public void Measure(double viewportWidth, double viewportHeight, double photoWidth, double photoHeight)
    {
        width = Positive(viewportWidth);
        height = Positive(viewportHeight);
        imageWidth = Positive(photoWidth);
        imageHeight = Positive(photoHeight);
        Clamp();
    }

    /// <summary>Zooms around a viewport-space point so that point stays put —
    /// double-click and pinch both anchor on what is under the cursor/fingers.</summary>
    public void SetZoom(double zoom, double anchorX = 0d, double anchorY = 0d)
    {
        if (!Active || !double.IsFinite(zoom) || !double.IsFinite(anchorX) || !double.IsFinite(anchorY)) return;
        double z = Math.Clamp(zoom, 1d, MaximumZoom);
        // Example: zooming from 2 to 4 around anchor 100 moves X from 50 to (50-100)*2+100 = 0.
        // The point under the anchor stays fixed.
        double ratio = z / Zoom;
        X = (X - anchorX) * ratio + anchorX;
        Y = (Y - anchorY) * ratio + anchorY;
        Zoom = z;
        Clamp();
    }

    public void Pan(double x, double y)
    {
        if (!Active || !double.IsFinite(x) || !double.IsFinite(y)) return;
        X = x;
        Y = y;
        Clamp();
    }

    /// <summary>One pinch step: the scale measured from the gesture's first
    /// event times the transform the gesture started from. The ratio has to be
    /// this compound — dividing the gesture's accumulated zoom by the zoom a
    /// previous tick already applied would compound twice and spin the centre.</summary>
    public void Gesture((double Zoom, double X, double Y) start, double scale, double dx, double dy, double anchorX, double anchorY)
    {
        if (!Active || !double.IsFinite(start.Zoom) || start.Zoom <= 0d
            || !double.IsFinite(start.X) || !double.IsFinite(start.Y)
            || !double.IsFinite(scale) || scale <= 0d
            || !double.IsFinite(dx) || !double.IsFinite(dy) || !double.IsFinite(anchorX) || !double.IsFinite(anchorY)) return;
        // Example: a gesture that started at zoom 2 with scale 1.5 gives zoom 3. The ratio is
        // measured against the start, not the previous tick.
        Zoom = Math.Clamp(start.Zoom * scale, 1d, MaximumZoom);
        double ratio = Zoom / start.Zoom;
        X = (start.X - anchorX) * ratio + anchorX + dx;
        Y = (start.Y - anchorY) * ratio + anchorY + dy;
        Clamp();
    }

    /// <summary>
    /// Reset does not call Clamp because zero offset at base zoom is always in bounds.
    /// </summary>
    public void Reset()
    {
        Zoom = 1d;
        X = Y = 0d;
    }

    /// <summary>Next/previous photo, only at 100% — panning a zoomed photo and
    /// paging through the set cannot be one gesture. Returns false at an edge.</summary>
    public bool Page(int delta)
    {
        if (!Active || !AtBase || Count == 0) return false;
        // The long arithmetic keeps extreme deltas from overflowing before the clamp.
        int next = (int)Math.Clamp((long)Index + delta, 0, Count - 1);
        if (next == Index) return false;
        Index = next;
        Reset();
        // The old photo's size is dropped, so offsets stay zero until Measure reports the new
        // photo.
        imageWidth = imageHeight = 0d;
        return true;
    }

    /// <summary>A horizontal swipe only counts when it began and stayed at
    /// 100%: a zoomed pan and a pinch both move the finger sideways.</summary>
    public bool Swipe(double dx, double dy, bool singleContact, bool startedAtBase, bool zoomedDuringGesture) =>
        singleContact && startedAtBase && !zoomedDuringGesture
        && double.IsFinite(dx) && double.IsFinite(dy)
        && Math.Abs(dx) >= 60d && Math.Abs(dx) > Math.Abs(dy) * 1.3d
        && Page(dx < 0d ? 1 : -1);

    public long BeginLoad() => ++load;

    /// <summary>A decode finishes after the lightbox may be gone; only a ticket
    /// for the open dialog and the current photo may touch the window.</summary>
    public bool CanApply(long ticket) => Active && ticket == load;

    public void Close()
    {
        Active = false;
        // Bumping the counter invalidates every outstanding decode ticket.
        ++load;
        Reset();
    }

    /// <summary>
    /// NaN, infinities and non-positive sizes become 0. Clamp then treats the photo as unmeasured
    /// and centres it.
    /// </summary>
    private static double Positive(double v) => double.IsFinite(v) && v > 0d ? v : 0d;

    private void Clamp()
    {
        if (AtBase)
        {
            X = Y = 0d;
            return;
        }
        // Before the viewport and photo are measured, no travel bound is known, so the photo stays
        // centred.
        if (width <= 0d || height <= 0d || imageWidth <= 0d || imageHeight <= 0d)
        {
            X = Y = 0d;
            return;
        }
        // AspectFit at base, scaled by the current zoom; the overhang on each
        // axis is the most the photo may travel so its edge stays on screen.
        double fit = Math.Min(width / imageWidth, height / imageHeight);
        // Example: an 800-wide viewport and a fitted 800-wide photo at zoom 2 give maxX =
        // (1600-800)/2 = 400.
        double maxX = Math.Max(0d, (imageWidth * fit * Zoom - width) / 2d);
        double maxY = Math.Max(0d, (imageHeight * fit * Zoom - height) / 2d);
        X = Math.Clamp(X, -maxX, maxX);
        Y = Math.Clamp(Y, -maxY, maxY);
    }
}

public static class CoreGalleryToolbar
{
    /// <summary>Greedy row wrap: widths past the available space are clamped
    /// to it, and a group that would overflow the current row starts a new one.
    /// Non-finite input reads as the full width.</summary>
    public static System.Collections.Generic.IReadOnlyList<(int Row, double Width)> Pack(
        double available, System.Collections.Generic.IReadOnlyList<double> widths)
    {
        // A missing or non-positive width falls back to 1, so every button lands on its own row.
        available = double.IsFinite(available) && available > 0d ? available : 1d;
        var rows = new System.Collections.Generic.List<(int Row, double Width)>();
        int row = 0;
        double used = 0d;
        foreach (double raw in widths)
        {
            double width = System.Math.Clamp(double.IsFinite(raw) ? raw : available, 0d, available);
            // There is an 8-unit gap between groups. The first group in a row never wraps, even
            // when it fills the whole row.
            if (used > 0d && used + 8d + width > available)
            {
                row++;
                used = 0d;
            }
            rows.Add((row, width));
            used += (used > 0d ? 8 : 0) + width;
        }
        return rows;
    }
}
