using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace PantryDeskApp.Controls;

/// <summary>
/// Draws a LiveCharts cartesian chart as a picture, through LiveCharts' in-memory
/// <see cref="SKCartesianChart"/>. LiveCharts 2.0.0-rc5.4's own Avalonia CartesianChart was built
/// for Avalonia 11 and throws MissingFieldException (Avalonia.Input.Gestures.PinchEvent) under
/// Avalonia 12 as soon as it is created; the pie chart is not affected.
/// </summary>
public sealed class StaticCartesianChart : Control
{
    private Bitmap? _picture;

    public static readonly StyledProperty<IEnumerable<ISeries>?> SeriesProperty =
        AvaloniaProperty.Register<StaticCartesianChart, IEnumerable<ISeries>?>(nameof(Series));

    public static readonly StyledProperty<IEnumerable<ICartesianAxis>?> XAxesProperty =
        AvaloniaProperty.Register<StaticCartesianChart, IEnumerable<ICartesianAxis>?>(nameof(XAxes));

    public static readonly StyledProperty<IEnumerable<ICartesianAxis>?> YAxesProperty =
        AvaloniaProperty.Register<StaticCartesianChart, IEnumerable<ICartesianAxis>?>(nameof(YAxes));

    public static readonly StyledProperty<LegendPosition> LegendPositionProperty =
        AvaloniaProperty.Register<StaticCartesianChart, LegendPosition>(nameof(LegendPosition));

    static StaticCartesianChart()
    {
        AffectsRender<StaticCartesianChart>(SeriesProperty, XAxesProperty, YAxesProperty, LegendPositionProperty);
    }

    public IEnumerable<ISeries>? Series
    {
        get => GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? YAxes
    {
        get => GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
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

        var chart = new SKCartesianChart
        {
            Width = width,
            Height = height,
            Background = SKColors.Transparent,
            Series = Series,
            LegendPosition = LegendPosition
        };
        if (XAxes is not null)
        {
            chart.XAxes = XAxes;
        }

        if (YAxes is not null)
        {
            chart.YAxes = YAxes;
        }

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
