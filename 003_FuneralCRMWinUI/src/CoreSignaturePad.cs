/*
 * Shows a modal dialog where the customer draws a signature with the pointer on a fixed-size white
 * canvas and returns it as encoded image bytes. Each press starts a stroke that is recorded twice,
 * as a point list for encoding and as a rounded Polyline for display. Moves append clamped points,
 * and release or lost capture ends the stroke. The Clear button wipes both records, and Save is
 * refused until CoreSignatureRaster.HasInk accepts the strokes. On Save, every point is doubled
 * and passed to CoreSignatureRaster.Encode; any other result gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FuneralCRM.Application.CoreApi;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace FuneralCRM.WinUI;

/// <summary>Нативный диалог подписи заказчика: тонкая скруглённая линия
/// на белом холсте, результат — PNG.</summary>
public static class CoreSignaturePad
{
    /// <summary>
    /// Canvas size in device-independent units and the on-screen stroke thickness; Clamp uses the
    /// size to keep every point inside the canvas.
    /// </summary>
    private const double PadWidth = 560, PadHeight = 240, Ink = 3;

    /// <summary>RAW-PNG подписи или null при отмене.</summary>
    public static async System.Threading.Tasks.Task<byte[]?> ShowAsync(
        Microsoft.UI.Xaml.XamlRoot root)
    {
        // State shared by the handlers: current and line are the stroke in progress and are null
        // between strokes, so moves without a press are ignored.
        var strokes = new List<List<(double X, double Y)>>();
        List<(double X, double Y)>? current = null;
        Polyline? line = null;

        var canvas = new Canvas { Width = PadWidth, Height = PadHeight,
            Background = new SolidColorBrush(Colors.White) };
        var hint = new TextBlock { Text = "Распишитесь в рамке", Opacity = 0.7 };
        canvas.PointerPressed += (_, e) =>
        {
            // Capture keeps moves arriving after the pointer leaves the canvas; Clamp then pins
            // them to the edge.
            canvas.CapturePointer(e.Pointer);
            var p = Clamp(e.GetCurrentPoint(canvas).Position);
            // The stroke joins strokes already on press, so a tap with no movement still counts as
            // one point.
            current = [(p.X, p.Y)];
            strokes.Add(current);
            line = new Polyline
            {
                Stroke = new SolidColorBrush(Colors.Black), StrokeThickness = Ink,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            line.Points.Add(p);
            line.Points.Add(p); // штрих уже виден при касании, не на первом MOVE
            canvas.Children.Add(line);
            e.Handled = true;
        };
        canvas.PointerMoved += (_, e) =>
        {
            if (current == null || line == null) return;
            // промежуточные точки: пропуски MOVE при быстрой проводке
            // не оставляют «выпавших» отрезков
            foreach (var pp in e.GetIntermediatePoints(canvas).Reverse()) // oldest first
            {
                // The list and the polyline get the same clamped points in the same order, so the
                // saved image matches what was drawn.
                var p = Clamp(pp.Position);
                current.Add((p.X, p.Y));
                line.Points.Add(p);
            }
            e.Handled = true;
        };
        // отпускание/потеря захвата — сброс штриха: второй штрих
        // не слипается с предыдущим
        void EndStroke() { current = null; line = null; }
        canvas.PointerReleased += (_, e) =>
        {
            canvas.ReleasePointerCapture(e.Pointer);
            EndStroke();
        };
        canvas.PointerCaptureLost += (_, _) => EndStroke();

        var clear = new Button { Content = "Очистить" };
        clear.Click += (_, _) =>
        {
            // Clearing the model, the visuals and the stroke in progress together keeps them in
            // step.
            strokes.Clear();
            canvas.Children.Clear();
            EndStroke();
        };

        var dialog = new ContentDialog
        {
            Title = "Подпись заказчика",
            Content = new StackPanel { Spacing = 10, Children =
            {
                hint,
                new Border { Child = canvas, BorderBrush = new SolidColorBrush(Colors.Gray),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) },
                clear,
            } },
            PrimaryButtonText = "Сохранить", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = root,
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (!CoreSignatureRaster.HasInk(strokes))
            {
                args.Cancel = true; // без подписи нет сохранения
                // The hint tells the user why Save did nothing; the dialog stays open.
                hint.Text = "Нарисуйте подпись.";
            }
        };
        // Closing or dismissing the dialog yields null, and the strokes are discarded.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // холст 560×240 масштабируется ×2 до 1120×480
        return CoreSignatureRaster.Encode(
            strokes.Select(s => (IReadOnlyList<(double X, double Y)>)
                s.Select(p => (p.X * 2, p.Y * 2)).ToList()).ToList(),
            1120, 480, 6);
    }

    /// <summary>
    /// Example: (600, -10) becomes (560, 0).
    /// </summary>
    internal static Point Clamp(Point p) => new(Math.Clamp(p.X, 0, PadWidth), Math.Clamp(p.Y, 0, PadHeight));
}
