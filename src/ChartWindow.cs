/*
 * Shows one host's saved scores as a line chart drawn directly on a Canvas and can export that
 * canvas as a PNG. The constructor loads the scans once from ScanHistory, passing a limit of 20.
 * Draw rebuilds every shape from scratch whenever the canvas changes size, mapping score 0–100 to
 * height and scan order to horizontal position inside fixed margins. SaveImage renders the canvas
 * as it currently appears into a double-resolution bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace BrabeDor;

/// <summary>
/// Draws a website's saved scan scores as a small line chart, so change over time is
/// visible at a glance. It is pure lines and shapes – there is no charts library – so
/// it can be saved as a PNG just by rendering the same drawing again.
/// </summary>
public sealed class ChartWindow : Window
{
    private readonly Canvas _canvas;
    private readonly List<HistoryEntry> _scans;
    private readonly string _host;

    public ChartWindow(string host)
    {
        _host = host;
        // The list order sets the left-to-right order of the points and which dates are labelled
        // as first and last.
        _scans = ScanHistory.ForHost(host, 20);

        Title = "Score chart – " + host;
        Width = 700;
        Height = 440;
        MinWidth = 440;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Page");

        _canvas = new Canvas { Background = Brushes.White, ClipToBounds = true };

        var save = new Button
        {
            Content = "Save as image",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
            IsEnabled = _scans.Count > 0
        };
        save.Click += (_, _) => SaveImage();

        var note = new TextBlock
        {
            Text = _scans.Count == 0
                ? "No saved scans for this website yet."
                : $"Score out of 100 for the last {_scans.Count} saved scan(s) of {host}. Point at a dot for details.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var layout = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(note, Dock.Top);
        DockPanel.SetDock(save, Dock.Bottom);
        layout.Children.Add(note);
        layout.Children.Add(save);
        layout.Children.Add(_canvas);
        Content = layout;

        // Drawing is driven only by size changes; the canvas's first layout gives it a size, which
        // fires this handler and produces the first drawing.
        _canvas.SizeChanged += (_, _) => Draw();
    }

    private void Draw()
    {
        // Cleared first because each redraw adds a fresh set of children.
        _canvas.Children.Clear();
        // The margins leave room for the score labels on the left and the date labels below.
        const double left = 40, right = 20, top = 20, bottom = 34;
        double width = _canvas.ActualWidth - left - right;
        double height = _canvas.ActualHeight - top - bottom;
        // A canvas too small for the margins, or an empty history, leaves the canvas blank.
        if (width <= 0 || height <= 0 || _scans.Count == 0)
        {
            return;
        }

        // Inverted so 100 sits at the top and 0 at the bottom, with scores clamped to that range;
        // for a height of 300, score 75 maps to 20 + 300 × 25 / 100 = 95.
        double Y(int score) => top + (height * (100 - Math.Clamp(score, 0, 100)) / 100.0);
        // Points are spread evenly, and a single scan is centred, which also avoids dividing by
        // zero; with 3 scans and a width of 600 they fall at 40, 340 and 640.
        double X(int index) => _scans.Count == 1 ? left + width / 2 : left + width * index / (_scans.Count - 1);

        var accent = (Brush)Application.Current.FindResource("Accent");
        var grid = (Brush)Application.Current.FindResource("Line");
        var muted = (Brush)Application.Current.FindResource("Muted");

        // Horizontal guides at fixed scores, each labelled.
        foreach (int guide in new[] { 0, 40, 60, 75, 90, 100 })
        {
            _canvas.Children.Add(new Line { X1 = left, X2 = left + width, Y1 = Y(guide), Y2 = Y(guide), Stroke = grid, StrokeThickness = 1 });
            Label(guide.ToString(), 8, Y(guide) - 8, muted);
        }

        // The line is added before the dots, so the dots are drawn on top of it.
        var line = new Polyline { Stroke = accent, StrokeThickness = 2 };
        for (int i = 0; i < _scans.Count; i++)
        {
            line.Points.Add(new Point(X(i), Y(_scans[i].Score)));
        }
        _canvas.Children.Add(line);

        // A dot per scan, with its grade and date on hover.
        for (int i = 0; i < _scans.Count; i++)
        {
            var scan = _scans[i];
            var dot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = accent,
                ToolTip = $"{scan.Completed:d MMMM yyyy HH:mm}: {scan.Grade} ({scan.Score}/100)"
            };
            // Offset by half the 10-unit size so each dot is centred on its point.
            Canvas.SetLeft(dot, X(i) - 5);
            Canvas.SetTop(dot, Y(scan.Score) - 5);
            _canvas.Children.Add(dot);
        }

        // The first and last dates, so the scale has a reference point.
        Label($"{_scans[0].Completed:d MMM yyyy}", left, top + height + 10, muted);
        // A single scan gets only one date label, because the first and last dates would be the
        // same.
        if (_scans.Count > 1)
        {
            Label($"{_scans[^1].Completed:d MMM yyyy}", left + width - 74, top + height + 10, muted);
        }
    }

    private void Label(string text, double x, double y, Brush brush)
    {
        var label = new TextBlock { Text = text, FontSize = 11, Foreground = brush };
        Canvas.SetLeft(label, x);
        Canvas.SetTop(label, y);
        _canvas.Children.Add(label);
    }

    private void SaveImage()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png",
            FileName = $"BrabeDor-chart-{_host}-{DateTime.Now:yyyyMMdd}.png"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Uses the current on-screen size, so the image matches what is visible.
        var size = new Size(_canvas.ActualWidth, _canvas.ActualHeight);
        if (size.Width < 1 || size.Height < 1)
        {
            return;
        }

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Painting the canvas through a VisualBrush into a new visual places it at the origin,
            // so its position inside the window's margin does not shift the image.
            context.DrawRectangle(new VisualBrush(_canvas), null, new Rect(size));
        }

        // Twice the pixel count at 192 dpi, double the usual 96, keeps the same logical size with
        // sharper output; a 600 × 380 canvas gives 1200 × 760 pixels.
        var bitmap = new RenderTargetBitmap((int)(size.Width * 2), (int)(size.Height * 2), 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        try
        {
            using var stream = System.IO.File.Create(dialog.FileName);
            encoder.Save(stream);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported; any other exception propagates.
            MessageBox.Show(this, ex.Message, "Could not save the image", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
