/*
 * Sets the empty-state messages for the report charts by passing each chart's setter, together
 * with the kind of chart it belongs to, to EmptyChartMessages.AssignDistinct. The two arrays are
 * written in matching order, one kind for each setter, so adding or reordering a chart means
 * editing both lists together.
 */
using System;
using PantryDeskApp.Helpers;

namespace PantryDeskApp.ViewModels.Reports;

internal static class ReportChartEmptyMessageMixin
{
    /// <summary>Default copy for shared demographic pie charts on report screens.</summary>
    public static void DealDemographicsPieCharts(
        Action<string> setCity,
        Action<string> setAgeGroup,
        Action<string> setRace,
        Action<string> setVeteran,
        Action<string> setDisability)
    {
        // All five demographic charts are pies, listed in city, age group, race, veteran and
        // disability order.
        EmptyChartMessages.AssignDistinct(
            new EmptyChartKind[]
            {
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
            },
            [
                setCity,
                setAgeGroup,
                setRace,
                setVeteran,
                setDisability,
            ]);
    }

    /// <summary>
    /// Shared copy for full analytics charts. Visit and event type are pies; pantry volume and the
    /// secondary report are bar charts.
    /// </summary>
    public static void DealFullStatisticsCharts(
        Action<string> setCity,
        Action<string> setAgeGroup,
        Action<string> setRace,
        Action<string> setVeteran,
        Action<string> setDisability,
        Action<string> setVisitType,
        Action<string> setEventType,
        Action<string> setPantryDayVolume,
        Action<string> setSecondaryBarChart)
    {
        // Nine charts are listed: the five demographic pies, then the visit-type and event-type
        // pies, then the two bar charts.
        EmptyChartMessages.AssignDistinct(
            new EmptyChartKind[]
            {
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
                EmptyChartKind.Pie,
                EmptyChartKind.Bar,
                EmptyChartKind.Bar,
            },
            [
                setCity,
                setAgeGroup,
                setRace,
                setVeteran,
                setDisability,
                setVisitType,
                setEventType,
                setPantryDayVolume,
                setSecondaryBarChart,
            ]);
    }
}
