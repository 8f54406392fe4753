/*
 * A fixed palette of eight SkiaSharp colors, parsed from hex strings once when the class is first
 * used and shared by all callers.
 */
using SkiaSharp;

namespace PantryDeskApp.ViewModels.Reports;

public static class ChartColors
{
    public static readonly SKColor[] Colors = new[]
    {
        SKColor.Parse("#B33A3A"),
        SKColor.Parse("#4A6741"),
        SKColor.Parse("#D9A441"),
        SKColor.Parse("#7A6B3A"),
        SKColor.Parse("#4A2E5A"),
        SKColor.Parse("#2A4A5A"),
        SKColor.Parse("#8C2A2A"),
        SKColor.Parse("#2F4A2B"),
    };
}
