/*
 * Holds a calendar date together with the text shown for it.
 */
using System;

namespace PantryDeskApp.ViewModels.Reports;

/// <summary>
/// Equality compares both fields, so equal dates with different text differ.
/// </summary>
public sealed record PantryDayOption(DateOnly Date, string Display);
