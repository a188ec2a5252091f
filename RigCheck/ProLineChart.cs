/*
 * Draws recorded sensor samples as a line chart, with a value axis in steps of 25 starting at zero
 * and a time axis from the first sample to the last. Show stores the list and collapses the
 * element unless there are at least two samples; OnRender then draws gridlines, axis labels, one
 * polyline per entry of ProSensorRecorder.Series, and a legend along the top. Each series takes
 * its colour from Colours at the same index.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RigCheck;

public sealed class ProLineChart : FrameworkElement
{
    public void Show(IReadOnlyList<SensorSample> samples)
    {
        _samples = samples; Visibility = samples.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        InvalidateVisual();
    }
    public void Clear() => Show(Array.Empty<SensorSample>());

    protected override void OnRender(DrawingContext dc)
    {
        if (_samples.Count < 2 || ActualWidth < 80 || ActualHeight < 60) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var left = 34.0; const double Right = 8, Top = 24, Bottom = 18;
        var width = ActualWidth - left - Right;
        var height = ActualHeight - Top - Bottom;
        // The scale top is at least 100 and is rounded up to a multiple of 25. For example, a
        // highest reading of 112 gives ceil(4.48) × 25 = 125, with gridlines at 0, 25, …, 125.
        var maximum = Math.Ceiling(Math.Max(100, _samples.SelectMany(s => s.Values.Values).DefaultIfEmpty(0).Max()) / 25) * 25;
        const double minimum = 0;
        // A floor of one second avoids dividing by zero when every sample has the same Elapsed
        // time.
        var duration = Math.Max(1, _samples[^1].Elapsed.TotalSeconds - _samples[0].Elapsed.TotalSeconds);
        var grid = new Pen(GridBrush, 1); grid.Freeze();
        for (double temperature = minimum; temperature <= maximum; temperature += 25)
        {
            // Screen y grows downward, so 0 maps to the bottom of the plot (Top + height) and
            // maximum maps to Top.
            var y = Top + height - (temperature - minimum) / (maximum - minimum) * height;
            dc.DrawLine(grid, new Point(left, y), new Point(left + width, y));
            dc.DrawText(Text(temperature.ToString("0", CultureInfo.CurrentCulture), TextBrush, dpi), new Point(2, y - 8));
        }
        dc.DrawText(Text($"{duration:0} s", TextBrush, dpi), new Point(left + width - 30, Top + height + 2));
        dc.DrawText(Text("0 s", TextBrush, dpi), new Point(left, Top + height + 2));
        var legendLeft = left;
        for (var idx = 0; idx < ProSensorRecorder.Series.Length; idx++)
        {
            var (key, name) = ProSensorRecorder.Series[idx];
            // The x position is still measured from the first sample overall, so a series whose
            // key first appears later starts to the right of the axis.
            var seriesSamples = _samples.Where(s => s.Values.ContainsKey(key)).ToList();
            // A series with fewer than two points gets neither a line nor a legend entry, so the
            // legend entries after it move left.
            if (seriesSamples.Count < 2) continue;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
                for (var i = 0; i < seriesSamples.Count; i++)
                {
                    var point = new Point(left + (seriesSamples[i].Elapsed.TotalSeconds - _samples[0].Elapsed.TotalSeconds) / duration * width,
                        Top + height - Math.Clamp(seriesSamples[i].Values[key], minimum, maximum) / (maximum - minimum) * height);
                    // The figure is opened unfilled and unclosed, producing an open polyline
                    // rather than a shape.
                    if (i == 0) context.BeginFigure(point, false, false); else context.LineTo(point, true, false);
                }
            geometry.Freeze();
            var pen = new Pen(Colours[idx], 2); pen.Freeze();
            dc.DrawGeometry(null, pen, geometry);
            var legend = Text("■ " + name, Colours[idx], dpi);
            dc.DrawText(legend, new Point(legendLeft, 2));
            // Legend entries are laid out left to right using each label's measured width plus a
            // 14-unit gap.
            legendLeft += legend.Width + 14;
        }
    }
    /// <summary>
    /// Text is size 11 in Segoe UI. The pixels-per-dip value keeps glyphs sharp at the monitor's
    /// scaling.
    /// </summary>
    private static FormattedText Text(string s, Brush brush, double dpi) => new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 11, brush, dpi);
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private IReadOnlyList<SensorSample> _samples = Array.Empty<SensorSample>();
    private static readonly Brush[] Colours = { Frozen(Color.FromRgb(220, 38, 38)), Frozen(Color.FromRgb(217, 119, 6)), Frozen(Color.FromRgb(2, 132, 199)), Frozen(Color.FromRgb(124, 58, 237)) };
    private static readonly Brush GridBrush = Frozen(Color.FromRgb(226, 232, 240)), TextBrush = Frozen(Color.FromRgb(100, 116, 139));
    private static readonly Typeface Face = new("Segoe UI");
}
