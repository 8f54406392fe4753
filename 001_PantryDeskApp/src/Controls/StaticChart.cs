using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace PantryDeskApp.Controls;

/// <summary>
/// Draws a LiveCharts chart as a picture, through one of LiveCharts' in-memory charts. LiveCharts
/// 2.0.0-rc5.4's own Avalonia controls were built for Avalonia 11 and fail under Avalonia 12 (see
/// <see cref="StaticCartesianChart"/> and <see cref="StaticPieChart"/>).
/// </summary>
public abstract class StaticChart : Control
{
    private Bitmap? _picture;

    public static readonly StyledProperty<IEnumerable<ISeries>?> SeriesProperty =
        AvaloniaProperty.Register<StaticChart, IEnumerable<ISeries>?>(nameof(Series));

    public static readonly StyledProperty<LegendPosition> LegendPositionProperty =
        AvaloniaProperty.Register<StaticChart, LegendPosition>(nameof(LegendPosition));

    static StaticChart()
    {
        AffectsRender<StaticChart>(SeriesProperty, LegendPositionProperty);
    }

    public IEnumerable<ISeries>? Series
    {
        get => GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public LegendPosition LegendPosition
    {
        get => GetValue(LegendPositionProperty);
        set => SetValue(LegendPositionProperty, value);
    }

    /// <summary>The in-memory chart holding <paramref name="series"/> and the subclass's own settings.</summary>
    protected abstract InMemorySkiaSharpChart CreateChart(IEnumerable<ISeries> series);

    public override void Render(DrawingContext context)
    {
        var width = (int)Bounds.Width;
        var height = (int)Bounds.Height;
        if (Series is null || width <= 0 || height <= 0)
        {
            return;
        }

        var chart = CreateChart(Series);
        chart.Width = width;
        chart.Height = height;
        chart.Background = SKColors.Transparent;

        using var png = new MemoryStream();
        chart.SaveImage(png, SKEncodedImageFormat.Png, 100);
        png.Position = 0;
        // The drawing context keeps the picture until the next frame, so the previous one is
        // released only when it is replaced.
        _picture?.Dispose();
        _picture = new Bitmap(png);
        context.DrawImage(_picture, new Rect(0, 0, width, height));
    }
}
