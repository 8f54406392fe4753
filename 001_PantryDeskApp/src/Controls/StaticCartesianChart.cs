using System.Collections.Generic;
using Avalonia;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace PantryDeskApp.Controls;

/// <summary>
/// Draws a LiveCharts cartesian chart as a picture, through LiveCharts' in-memory
/// <see cref="SKCartesianChart"/>. LiveCharts 2.0.0-rc5.4's own Avalonia CartesianChart was built
/// for Avalonia 11 and throws MissingFieldException (Avalonia.Input.Gestures.PinchEvent) under
/// Avalonia 12 as soon as it is created.
/// </summary>
public sealed class StaticCartesianChart : StaticChart
{
    public static readonly StyledProperty<IEnumerable<ICartesianAxis>?> XAxesProperty =
        AvaloniaProperty.Register<StaticCartesianChart, IEnumerable<ICartesianAxis>?>(nameof(XAxes));

    public static readonly StyledProperty<IEnumerable<ICartesianAxis>?> YAxesProperty =
        AvaloniaProperty.Register<StaticCartesianChart, IEnumerable<ICartesianAxis>?>(nameof(YAxes));

    static StaticCartesianChart()
    {
        AffectsRender<StaticCartesianChart>(XAxesProperty, YAxesProperty);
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

    protected override InMemorySkiaSharpChart CreateChart(IEnumerable<ISeries> series)
    {
        var chart = new SKCartesianChart { Series = series, LegendPosition = LegendPosition };
        if (XAxes is not null)
        {
            chart.XAxes = XAxes;
        }

        if (YAxes is not null)
        {
            chart.YAxes = YAxes;
        }

        return chart;
    }
}
