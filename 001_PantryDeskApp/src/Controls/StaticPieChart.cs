using System.Collections.Generic;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace PantryDeskApp.Controls;

/// <summary>
/// Draws a LiveCharts pie chart as a picture, through LiveCharts' in-memory <see cref="SKPieChart"/>.
/// LiveCharts 2.0.0-rc5.4's own Avalonia PieChart was built for Avalonia 11: under Avalonia 12 its
/// draw operation throws TypeLoadException (Avalonia.Platform.OptionalFeatureProviderExtensions) on
/// every frame, which leaves the whole window black.
/// </summary>
public sealed class StaticPieChart : StaticChart
{
    protected override InMemorySkiaSharpChart CreateChart(IEnumerable<ISeries> series) =>
        new SKPieChart { Series = series, LegendPosition = LegendPosition };
}
