/*
 * Shows a modal full-screen photo viewer in a ContentDialog over a given XamlRoot. It pages
 * through a fixed number of images and supports zoom and pan by buttons, mouse drag, wheel, touch
 * gestures and keys. Both ShowAsync overloads lead into ShowSelectionAsync, which builds the
 * visual tree in code and keeps index, zoom, pan and load tickets in a CoreGalleryState model;
 * Refresh redraws after each model change. Render loads one image through the caller's delegate,
 * and tickets let stale loads, image events and gestures from an earlier photo be ignored. A
 * linked cancellation source ties the caller's token to the dialog: cancelling hides it, closing
 * cancels pending loads.
 */
using FuneralCRM.Application.CoreApi;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Windows.Foundation;
using Windows.System;

namespace FuneralCRM.WinUI;

/// <summary>
/// No fields: every piece of viewer state is a local captured by closures inside
/// ShowSelectionAsync, so each call gets its own.
/// </summary>
internal static class FullScreenImageViewer
{
    /// <summary>
    /// A null list returns at once without opening anything. Each entry is parsed as an absolute
    /// Uri at load time, and an entry that fails to parse yields null, which Render reports as an
    /// unavailable photo with a retry button.
    /// </summary>
    public static Task ShowAsync(
        XamlRoot root,
        IReadOnlyList<string> urls,
        int startIndex = 0)
    {
        if (urls is null)
            return Task.CompletedTask;
        return ShowAsync(root, urls.Count, i =>
            Task.FromResult<ImageSource?>(
                Uri.TryCreate(urls[i], UriKind.Absolute, out var uri)
                ? new BitmapImage(uri)
                : null),
            startIndex);
    }
    /// <summary>
    /// Adapts a loader that takes no cancellation token, and drops the index that
    /// ShowSelectionAsync returns.
    /// </summary>
    public static async Task ShowAsync(
        XamlRoot root,
        int count,
        Func<int, Task<ImageSource?>> load,
        int startIndex = 0)
    {
        await ShowSelectionAsync(
            root,
            count,
            (index, _) => load(index),
            startIndex);
    }
    /// <summary>
    /// Returns model.Index after the dialog closes. With a null root, a count of zero or less, or a
    /// token already cancelled, it returns that index without showing anything.
    /// </summary>
    public static async Task<int> ShowSelectionAsync(
        XamlRoot root,
        int count,
        Func<int, CancellationToken, Task<ImageSource?>> load,
        int startIndex = 0,
        CancellationToken cancellationToken = default)
    {
        var model = new CoreGalleryState(count, startIndex);
        if (root is null || count <= 0 || cancellationToken.IsCancellationRequested)
            return model.Index;
        // Cancelled by the caller's token or by the dialog closing, and disposed when this method
        // returns; loads receive its token.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One transform is shared by every Image that Render creates, and Refresh writes the
        // model's zoom and offsets into it.
        var transform = new CompositeTransform();
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            RenderTransform = transform,
            IsHitTestVisible = false
        };
        var viewport = new Grid
        {
            Background = new SolidColorBrush(Colors.Black),
            IsTabStop = true,
            ManipulationMode = ManipulationModes.Scale |
                ManipulationModes.TranslateX |
                ManipulationModes.TranslateY
        };
        // Clipping keeps a zoomed or panned photo inside the viewport; Measure keeps the rectangle
        // at the viewport size.
        var clip = new RectangleGeometry();
        viewport.Clip = clip;
        viewport.Children.Add(image);
        var counter = new TextBlock
        {
            Foreground = new SolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14
        };
        var message = new TextBlock
        {
            Foreground = new SolidColorBrush(Colors.White),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        viewport.Children.Add(message);
        // Sits under the centered status message because of its top margin of 72, and is shown
        // only after a failed load.
        var retry = new Button
        {
            Content = "Повторить загрузку",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 72, 0, 0),
            Visibility = Visibility.Collapsed
        };
        viewport.Children.Add(retry);
        var previous = new Button { Content = "‹", FontSize = 26, MinWidth = 48, MinHeight = 44 };
        AutomationProperties.SetName(previous, "Предыдущее фото");
        var next = new Button { Content = "›", FontSize = 26, MinWidth = 48, MinHeight = 44 };
        AutomationProperties.SetName(next, "Следующее фото");
        var minus = new Button { Content = "−", MinWidth = 44, MinHeight = 44 };
        AutomationProperties.SetName(minus, "Уменьшить фото");
        var plus = new Button { Content = "+", MinWidth = 44, MinHeight = 44 };
        AutomationProperties.SetName(plus, "Увеличить фото");
        var reset = new Button { Content = "100%", MinWidth = 64, MinHeight = 44 };
        AutomationProperties.SetName(reset, "Исходный масштаб");
        var close = new Button
        {
            Content = "×",
            FontSize = 26,
            Width = 44,
            Height = 44,
            Padding = new Thickness(),
            CornerRadius = new CornerRadius(22),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8)
        };
        AutomationProperties.SetName(close, "Закрыть фото");
        // Parallel arrays: minimums[i] is the minimum width for controls[i], and the counter text
        // has none.
        var controls = new FrameworkElement[] { previous, counter, next, minus, reset, plus };
        var minimums = new double[] { 48, 0, 48, 44, 64, 44 };
        var bar = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The guard stops re-entry, because changing widths and children can raise SizeChanged on
        // the bar again. The stamp records the last packed layout.
        var arrangingToolbar = false;
        var toolbarStamp = (string?)null;
        counter.TextWrapping = TextWrapping.Wrap;

        // Measures each control's natural width at the bar's width, asks CoreGalleryToolbar.Pack
        // for a row and width per control, and rebuilds the row panels only when that result
        // changes.
        void ArrangeToolbar()
        {
            if (arrangingToolbar || bar.ActualWidth <= 0)
                return;
            arrangingToolbar = true;
            try
            {
                var available = bar.ActualWidth;
                var natural = new List<double>();
                for (var i = 0; i < controls.Length; i++)
                {
                    var item = controls[i];
                    // Width goes back to NaN so the measure gives natural size, not the width set
                    // last pass. MinWidth is capped at the bar width, so a 40-wide bar gives a
                    // 48-minimum button a MinWidth of 40.
                    item.Width = double.NaN;
                    item.MinWidth = Math.Min(minimums[i], available);
                    item.MaxWidth = available;
                    item.Measure(new Size(available, double.PositiveInfinity));
                    // Collapsed controls count as width 0 and are skipped when the rows are built.
                    natural.Add(item.Visibility == Visibility.Collapsed ? 0 : item.DesiredSize.Width);
                }
                var rows = CoreGalleryToolbar.Pack(available, natural);
                // The round-trip "R" format makes even a tiny width change produce a different
                // stamp, such as "0:48:Visible" becoming "0:47.5:Visible".
                var stamp = string.Join(";", rows.Select(
                    (x, i) => $"{x.Row}:{x.Width:R}:{controls[i].Visibility}"));
                // Same layout as before: only the widths cleared above are restored, and the
                // existing row panels are kept.
                if (stamp == toolbarStamp)
                {
                    for (var i = 0; i < controls.Length; i++)
                        controls[i].Width = rows[i].Width;
                    return;
                }
                toolbarStamp = stamp;
                // Inner panels are emptied first so each control is detached from its old parent
                // before it is added to a new panel, since a XAML element can have only one
                // parent.
                foreach (var panel in bar.Children.OfType<StackPanel>())
                    panel.Children.Clear();
                bar.Children.Clear();
                StackPanel? current = null;
                var currentRow = -1;
                for (var i = 0; i < controls.Length; i++)
                {
                    if (controls[i].Visibility != Visibility.Visible)
                        continue;
                    // A new centered horizontal panel starts whenever a visible control's row
                    // differs from the one before it.
                    if (rows[i].Row != currentRow)
                    {
                        currentRow = rows[i].Row;
                        current = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            HorizontalAlignment = HorizontalAlignment.Center
                        };
                        bar.Children.Add(current);
                    }
                    controls[i].Width = rows[i].Width;
                    current!.Children.Add(controls[i]);
                }
            }
            finally
            {
                arrangingToolbar = false;
            }
        }
        bar.SizeChanged += (_, _) => ArrangeToolbar();

        // The viewport fills the star row and the toolbar takes the auto row; the close button
        // shares row 0 and floats top-right over the photo.
        var layout = new Grid { RowSpacing = 8 };
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(viewport);
        layout.Children.Add(close);
        Grid.SetRow(bar, 1);
        layout.Children.Add(bar);
        // FullSizeDesired with MinWidth 0 lets ResizeDialog set the size from the root window.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = layout,
            CloseButtonText = "Закрыть",
            FullSizeDesired = true,
            MinWidth = 0,
            Padding = new Thickness(),
            Background = new SolidColorBrush(Colors.Black),
            Foreground = new SolidColorBrush(Colors.White)
        };

        // Shared by all handlers. opened tells the cancel handoff whether Hide is needed, loaded
        // gates zoom and gestures, and renderTicket holds the latest Render's ticket.
        var opened = false;
        var loaded = false;
        long renderTicket = 0;
        double photoWidth = 0;
        double photoHeight = 0;
        // Ids of non-mouse pointers that are down; multiple marks a gesture that used more than
        // one finger, which rules it out as a swipe.
        var touches = new HashSet<uint>();
        var mouseDragging = false;
        var gestureActive = false;
        var mouseStart = new Point();
        var start = model.Transform;
        var startedAtBase = false;
        var anchor = new Point();
        // pointerTicket and gestureTicket record renderTicket when a drag or gesture starts, so
        // one begun on a previous photo stops acting once a new Render begins.
        long pointerTicket = 0;
        long gestureTicket = 0;
        var hadZoom = false;
        var multiple = false;

        // Zoom 1.5 shows as "150%". Paging works only at base zoom and not at either end, and plus
        // is disabled from zoom 5 up. The toolbar is arranged again because the label widths may
        // have changed.
        void Refresh()
        {
            transform.ScaleX = transform.ScaleY = model.Zoom;
            transform.TranslateX = model.X;
            transform.TranslateY = model.Y;
            reset.Content = $"{Math.Round(model.Zoom * 100).ToString(System.Globalization.CultureInfo.InvariantCulture)}%";
            previous.Visibility = next.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
            previous.IsEnabled = model.AtBase && model.Index > 0;
            next.IsEnabled = model.AtBase && model.Index < count - 1;
            plus.IsEnabled = loaded && model.Zoom < 5;
            minus.IsEnabled = loaded && !model.AtBase;
            reset.IsEnabled = loaded && !model.AtBase;
            counter.Text = count > 1 ? $"{model.Index + 1} / {count}" : "";
            ArrangeToolbar();
        }
        // Puts the transform's center at the middle of the viewport, which matches the
        // center-relative anchors that the wheel and gesture handlers pass to the model. The model
        // gets both the viewport and the photo pixel sizes before the redraw.
        void Measure()
        {
            var width = viewport.ActualWidth;
            var height = viewport.ActualHeight;
            image.Width = Math.Max(0, width);
            image.Height = Math.Max(0, height);
            transform.CenterX = width / 2;
            transform.CenterY = height / 2;
            clip.Rect = new Rect(0, 0, Math.Max(0, width), Math.Max(0, height));
            model.Measure(width, height, photoWidth, photoHeight);
            Refresh();
        }
        // For example, a 1280 by 800 root gives a 1232 by 670 layout, with the dialog's maximums
        // at 1264 by 784; every value is at least 1.
        void ResizeDialog()
        {
            var width = Math.Max(1, root.Size.Width - 48);
            var height = Math.Max(1, root.Size.Height - 130);
            dialog.Resources["ContentDialogMinWidth"] = 1d;
            dialog.Resources["ContentDialogMaxWidth"] = Math.Max(1, root.Size.Width - 16);
            dialog.Resources["ContentDialogMaxHeight"] = Math.Max(1, root.Size.Height - 16);
            layout.Width = width;
            layout.Height = height;
        }
        // async void because it is called from Click and KeyDown handlers. It renders only when
        // model.Page reports true.
        async void ShowAt(int delta)
        {
            if (!model.Page(delta))
                return;
            await Render();
        }
        async Task Render()
        {
            if (!model.Active || lifetime.IsCancellationRequested)
                return;
            // A new ticket makes any earlier load or image event for this viewer fail
            // model.CanApply.
            var ticket = model.BeginLoad();
            renderTicket = ticket;
            var selected = model.Index;
            loaded = false;
            // The old frame is emptied and removed, and a fresh Image is inserted at index 0 so it
            // stays under the message and retry button. Events from older frames then fail the
            // ReferenceEquals check.
            image.Source = null;
            image.RenderTransform = null;
            viewport.Children.Remove(image);
            var frame = image = new Image
            {
                Stretch = Stretch.Uniform,
                RenderTransform = transform,
                IsHitTestVisible = false
            };
            viewport.Children.Insert(0, frame);
            void Opened(object sender, RoutedEventArgs _)
            {
                if (!model.CanApply(ticket) || !ReferenceEquals(image, frame) || lifetime.IsCancellationRequested)
                    return;
                // A BitmapImage built from a URI reports its pixel size only once decoded, so for
                // URL photos this is where loaded becomes true.
                if (frame.Source is BitmapSource bitmap)
                {
                    photoWidth = bitmap.PixelWidth;
                    photoHeight = bitmap.PixelHeight;
                    loaded = photoWidth > 0 && photoHeight > 0;
                    message.Text = loaded ? "" : "Фото недоступно";
                    retry.Visibility = loaded ? Visibility.Collapsed : Visibility.Visible;
                    Measure();
                }
            }
            void Failed(object sender, ExceptionRoutedEventArgs _)
            {
                if (!model.CanApply(ticket) || !ReferenceEquals(image, frame) || lifetime.IsCancellationRequested)
                    return;
                loaded = false;
                message.Text = "Фото недоступно";
                retry.Visibility = Visibility.Visible;
                Refresh();
            }
            frame.ImageOpened += Opened;
            frame.ImageFailed += Failed;
            // Clears the previous photo's size and zoom before the new load so the model never
            // measures with stale dimensions.
            photoWidth = photoHeight = 0;
            model.Reset();
            message.Text = "Загрузка…";
            retry.Visibility = Visibility.Collapsed;
            Measure();
            try
            {
                // selected was captured before the await, so the result belongs to the index that
                // was current when the load began.
                var loadedImage = await load(selected, lifetime.Token);
                if (!model.CanApply(ticket) || lifetime.IsCancellationRequested)
                    return;
                // A null result falls into the general catch below, which shows the unavailable
                // message and the retry button.
                if (loadedImage is null)
                    throw new InvalidOperationException("Empty image source");
                frame.Source = loadedImage;
                if (loadedImage is BitmapSource bitmap)
                {
                    photoWidth = bitmap.PixelWidth;
                    photoHeight = bitmap.PixelHeight;
                }
                // When the size is not known yet, as with an undecoded URI bitmap, the loading
                // message stays until ImageOpened or ImageFailed.
                loaded = photoWidth > 0 && photoHeight > 0;
                message.Text = loaded ? "" : "Загрузка…";
                AutomationProperties.SetName(image, $"Фото {selected + 1} из {count}");
                Measure();
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch
            {
                // Only the latest render of an open viewer may show the failure; stale or
                // cancelled loads are dropped silently.
                if (model.CanApply(ticket) && !lifetime.IsCancellationRequested)
                {
                    loaded = false;
                    image.Source = null;
                    message.Text = "Фото недоступно";
                    retry.Visibility = Visibility.Visible;
                    Refresh();
                }
            }
        }
        previous.Click += (_, _) => ShowAt(-1);
        next.Click += (_, _) => ShowAt(1);
        retry.Click += async (_, _) => await Render();
        // Each step multiplies or divides by 1.5, so 1 goes to 1.5 and then 2.25.
        minus.Click += (_, _) => { model.SetZoom(model.Zoom / 1.5); Refresh(); };
        plus.Click += (_, _) => { model.SetZoom(model.Zoom * 1.5); Refresh(); };
        reset.Click += (_, _) => { model.Reset(); Refresh(); };
        close.Click += (_, _) => dialog.Hide();
        viewport.SizeChanged += (_, _) => Measure();

        // The left mouse button starts a drag: it records the ticket, the start point, the
        // transform and whether zoom is at base, and captures the pointer so moves outside the
        // viewport still arrive. Touch pointers are only counted here; the manipulation handlers
        // process them.
        viewport.PointerPressed += (_, e) =>
        {
            if (!loaded)
                return;
            if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse)
            {
                var point = e.GetCurrentPoint(viewport);
                if (!point.Properties.IsLeftButtonPressed)
                    return;
                mouseDragging = true;
                pointerTicket = renderTicket;
                mouseStart = point.Position;
                start = model.Transform;
                startedAtBase = model.AtBase;
                viewport.CapturePointer(e.Pointer);
                e.Handled = true;
            }
            else
            {
                touches.Add(e.Pointer.PointerId);
                if (touches.Count > 1)
                    multiple = true;
            }
        };
        viewport.PointerMoved += (_, e) =>
        {
            // A drag that began at base zoom does not pan; its movement is only judged as a swipe
            // on release.
            if (!mouseDragging || startedAtBase || pointerTicket != renderTicket)
                return;
            var point = e.GetCurrentPoint(viewport).Position;
            // The new offset is the starting offset plus the total mouse movement, so a start X of
            // 10 and a move of +30 gives 40.
            model.Pan(start.X + point.X - mouseStart.X, start.Y + point.Y - mouseStart.Y);
            Refresh();
            e.Handled = true;
        };
        viewport.PointerReleased += (_, e) =>
        {
            touches.Remove(e.Pointer.PointerId);
            if (!mouseDragging)
                return;
            mouseDragging = false;
            var point = e.GetCurrentPoint(viewport).Position;
            viewport.ReleasePointerCapture(e.Pointer);
            // The total drag distance goes to model.Swipe as a single-pointer, no-zoom move; when
            // it reports true a new photo is rendered.
            if (pointerTicket == renderTicket &&
                model.Swipe(point.X - mouseStart.X, point.Y - mouseStart.Y, true, startedAtBase, false))
                _ = Render();
            e.Handled = true;
        };
        viewport.PointerCanceled += (_, e) =>
        {
            touches.Remove(e.Pointer.PointerId);
            mouseDragging = false;
            gestureActive = false;
        };
        viewport.PointerCaptureLost += (_, e) =>
        {
            mouseDragging = false;
            if (e.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse)
                gestureActive = false;
        };
        viewport.PointerWheelChanged += (_, e) =>
        {
            if (!loaded)
                return;
            var point = e.GetCurrentPoint(viewport);
            // The wheel scales by 1.25 per notch around the cursor, given relative to the viewport
            // center like the transform origin.
            model.SetZoom(
                model.Zoom * (point.Properties.MouseWheelDelta > 0 ? 1.25 : 1 / 1.25),
                point.Position.X - viewport.ActualWidth / 2,
                point.Position.Y - viewport.ActualHeight / 2);
            Refresh();
            e.Handled = true;
        };
        viewport.ManipulationStarted += (_, e) =>
        {
            // Ignored during a mouse drag or when no touch is down, so only touch drives gestures.
            if (mouseDragging || touches.Count == 0 || !loaded)
                return;
            gestureActive = true;
            gestureTicket = renderTicket;
            start = model.Transform;
            startedAtBase = model.AtBase;
            hadZoom = false;
            multiple = touches.Count > 1;
            anchor = new Point(
                e.Position.X - viewport.ActualWidth / 2,
                e.Position.Y - viewport.ActualHeight / 2);
        };
        viewport.ManipulationDelta += (_, e) =>
        {
            if (!gestureActive || !loaded || gestureTicket != renderTicket)
                return;
            // Any pinch beyond 1% from the start, such as a scale of 1.02, marks the gesture as a
            // zoom.
            if (Math.Abs(e.Cumulative.Scale - 1) > 0.01)
                hadZoom = true;
            // Cumulative scale and translation are applied to the start transform each time, not
            // added step by step.
            model.Gesture(
                start,
                e.Cumulative.Scale,
                e.Cumulative.Translation.X,
                e.Cumulative.Translation.Y,
                anchor.X,
                anchor.Y);
            Refresh();
            e.Handled = true;
        };
        viewport.ManipulationCompleted += (_, e) =>
        {
            if (!gestureActive)
                return;
            gestureActive = false;
            // Ends the gesture and may page, judging the whole translation, whether only one
            // finger was used, the starting zoom and whether a pinch happened.
            if (gestureTicket == renderTicket &&
                model.Swipe(
                    e.Cumulative.Translation.X,
                    e.Cumulative.Translation.Y,
                    !multiple,
                    startedAtBase,
                    hadZoom))
                _ = Render();
            // Cleared so the next gesture counts its touches from zero.
            touches.Clear();
            e.Handled = true;
        };
        // Handled on the layout, which gets keys once the viewport has focus. Zoom keys need a
        // loaded photo, but 0 resets the zoom in any state.
        layout.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Escape)
            {
                dialog.Hide();
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Left)
            {
                ShowAt(-1);
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Right)
            {
                ShowAt(1);
                e.Handled = true;
            }
            else if (loaded && e.Key == VirtualKey.Add)
            {
                model.SetZoom(model.Zoom * 1.5);
                Refresh();
                e.Handled = true;
            }
            else if (loaded && e.Key == VirtualKey.Subtract)
            {
                model.SetZoom(model.Zoom / 1.5);
                Refresh();
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Number0)
            {
                model.Reset();
                Refresh();
                e.Handled = true;
            }
        };
        // Root size changes resize the dialog and the photo only while the model is active.
        void ResizeForRoot(XamlRoot sender, XamlRootChangedEventArgs _)
        {
            if (model.Active)
            {
                ResizeDialog();
                Measure();
            }
        }
        root.Changed += ResizeForRoot;
        // Captured on the UI thread, because the token callback can run on another thread and must
        // hand Hide back to the UI queue.
        var uiQueue = dialog.DispatcherQueue;
        // Cancellation can be triggered from a worker; never block that thread
        // waiting for the UI-thread Hide handoff.
        using var cancellationRegistration = lifetime.Token.Register(() => uiQueue.TryEnqueue(() =>
        {
            if (opened)
                dialog.Hide();
        }));
        // A cancel that arrives before opening finds opened false and skips Hide, so the dialog
        // hides itself here.
        dialog.Opened += async (sender, args) =>
        {
            opened = true;
            if (lifetime.IsCancellationRequested)
            {
                dialog.Hide();
                return;
            }
            ResizeDialog();
            viewport.Focus(FocusState.Programmatic);
            await Render();
        };
        // Closing by any route stops in-flight loads through the linked source and releases the
        // displayed image.
        dialog.Closed += (sender, args) =>
        {
            opened = false;
            model.Close();
            lifetime.Cancel();
            image.Source = null;
        };
        // ShowAsync finishes when the dialog closes. The finally block repeats the cleanup even if
        // showing throws, and detaches the root handler so the root no longer holds these
        // closures.
        try
        {
            ResizeDialog();
            await dialog.ShowAsync();
            return model.Index;
        }
        finally
        {
            root.Changed -= ResizeForRoot;
            opened = false;
            model.Close();
            lifetime.Cancel();
            image.Source = null;
        }
    }
}
