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
/// Draws a LiveCharts pie chart as a picture, through LiveCharts' in-memory <see cref="SKPieChart"/>.
/// LiveCharts 2.0.0-rc5.4's own Avalonia PieChart was built for Avalonia 11: under Avalonia 12 its
/// draw operation throws TypeLoadException (Avalonia.Platform.OptionalFeatureProviderExtensions) on
/// every frame, which leaves the whole window black.
/// </summary>
public sealed class StaticPieChart : Control
{
    private Bitmap? _picture;

    public static readonly StyledProperty<IEnumerable<ISeries>?> SeriesProperty =
        AvaloniaProperty.Register<StaticPieChart, IEnumerable<ISeries>?>(nameof(Series));

    public static readonly StyledProperty<LegendPosition> LegendPositionProperty =
        AvaloniaProperty.Register<StaticPieChart, LegendPosition>(nameof(LegendPosition));

    static StaticPieChart()
    {
        AffectsRender<StaticPieChart>(SeriesProperty, LegendPositionProperty);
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

    public override void Render(DrawingContext context)
    {
        var width = (int)Bounds.Width;
        var height = (int)Bounds.Height;
        if (Series is null || width <= 0 || height <= 0)
        {
            return;
        }

        var chart = new SKPieChart
        {
            Width = width,
            Height = height,
            Background = SKColors.Transparent,
            Series = Series,
            LegendPosition = LegendPosition
        };

        using var png = new MemoryStream();
        chart.SaveImage(png, SKEncodedImageFormat.Png, 100);
        png.Position = 0;
        // As in StaticCartesianChart: the previous picture is released only when replaced.
        _picture?.Dispose();
        _picture = new Bitmap(png);
        context.DrawImage(_picture, new Rect(0, 0, width, height));
    }
}
