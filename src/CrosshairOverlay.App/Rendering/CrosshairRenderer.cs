/*
 * Draws a crosshair at the centre of a WPF Canvas using the shape, size, gap, thickness and colour
 * in CrosshairSettings. Render works out the centre, then passes it to DrawDot or DrawCross, and
 * each of these adds new shapes to canvas.Children. Render only adds shapes and never removes any.
 * If the caller does not clear the canvas first, repeated calls stack the crosshairs on top of
 * each other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CrosshairOverlay.App.Models;

namespace CrosshairOverlay.App.Rendering
{
    public sealed class CrosshairRenderer
    {
        public void Render(Canvas canvas, CrosshairSettings settings)
        {
            // Use fallback dimensions if Canvas hasn't been laid out yet
            double width = double.IsNaN(canvas.ActualWidth) || canvas.ActualWidth <= 0 
                ? (canvas.Width > 0 ? canvas.Width : 300) 
                : canvas.ActualWidth;
            // If the canvas has not been laid out yet and has no explicit size, the fallback is
            // 300 by 200. An unset Width is NaN, NaN > 0 is false, so the fallback applies and the
            // centre lands at (150, 100).
            double height = double.IsNaN(canvas.ActualHeight) || canvas.ActualHeight <= 0 
                ? (canvas.Height > 0 ? canvas.Height : 200) 
                : canvas.ActualHeight;
            
            double cx = width / 2.0;
            double cy = height / 2.0;

            // The switch has no default branch, so any shape other than Dot or Cross draws
            // nothing.
            switch (settings.Shape)
            {
                case CrosshairShape.Dot:
                    DrawDot(canvas, cx, cy, settings);
                    break;
                case CrosshairShape.Cross:
                    DrawCross(canvas, cx, cy, settings);
                    break;
            }
        }

        /// <summary>
        /// Size is the circle's diameter, so the circle is offset by half of it to sit on the
        /// centre. With Size 12 and centre (150, 100), the top-left corner is at (144, 94).
        /// </summary>
        private void DrawDot(Canvas canvas, double cx, double cy, CrosshairSettings settings)
        {
            var dot = new Ellipse
            {
                Width = settings.Size,
                Height = settings.Size,
                Fill = new SolidColorBrush(settings.Color),
                StrokeThickness = 0
            };

            Canvas.SetLeft(dot, cx - (settings.Size / 2));
            Canvas.SetTop(dot, cy - (settings.Size / 2));
            canvas.Children.Add(dot);
        }

        private void DrawCross(Canvas canvas, double cx, double cy, CrosshairSettings settings)
        {
            // Defensive: ensure non-negative dimensions
            var brush = new SolidColorBrush(settings.Color);
            // Size and Gap are clamped to zero so the arm offsets cannot cross the centre.
            // Thickness is used as given, and a single brush is shared by all four arms.
            double size = Math.Max(0, settings.Size);
            double gap = Math.Max(0, settings.Gap);

            // Horizontal left
            var hLeft = new Rectangle
            {
                Width = size,
                Height = settings.Thickness,
                Fill = brush
            };
            // Each arm starts gap pixels from the centre and extends size pixels outward. With the
            // defaults (size 12, gap 4) and cx 150, the left arm covers 134 to 146 and the right
            // arm covers 154 to 166.
            Canvas.SetLeft(hLeft, cx - gap - size);
            // Subtracting half the thickness centres the bar on cy. For example, thickness 2 at cy
            // 100 puts the top at 99.
            Canvas.SetTop(hLeft, cy - (settings.Thickness / 2));
            canvas.Children.Add(hLeft);

            // Horizontal right
            var hRight = new Rectangle
            {
                Width = size,
                Height = settings.Thickness,
                Fill = brush
            };
            Canvas.SetLeft(hRight, cx + gap);
            Canvas.SetTop(hRight, cy - (settings.Thickness / 2));
            canvas.Children.Add(hRight);

            // Vertical top
            var vTop = new Rectangle
            {
                Width = settings.Thickness,
                Height = size,
                Fill = brush
            };
            Canvas.SetLeft(vTop, cx - (settings.Thickness / 2));
            // The vertical arms mirror the horizontal ones, with x and y swapped.
            Canvas.SetTop(vTop, cy - gap - size);
            canvas.Children.Add(vTop);

            // Vertical bottom
            var vBottom = new Rectangle
            {
                Width = settings.Thickness,
                Height = size,
                Fill = brush
            };
            Canvas.SetLeft(vBottom, cx - (settings.Thickness / 2));
            Canvas.SetTop(vBottom, cy + gap);
            canvas.Children.Add(vBottom);
        }
    }
}
