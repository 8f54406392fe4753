/*
 * Holds the outcome of checking client input as per-field errors and warnings, with helpers that
 * never leave either list null.
 */
using System;
using System.Collections.Generic;
using PantryDeskCore.Models;
using PantryDeskCore.Security;

namespace PantryDeskCore.Services;

public sealed record ValidationFieldError(string Field, string Message);

public sealed record ValidationResult(
    IReadOnlyList<ValidationFieldError> Errors,
    IReadOnlyList<ValidationFieldError> Warnings)
{
    /// <summary>
    /// Only errors count here; a result carrying warnings but no errors is still valid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    public static ValidationResult Success { get; } = new(
        Array.Empty<ValidationFieldError>(),
        Array.Empty<ValidationFieldError>());

    /// <summary>
    /// Null arguments become empty arrays, so callers can read Count without null checks.
    /// </summary>
    public static ValidationResult Create(
        IReadOnlyList<ValidationFieldError>? errors,
        IReadOnlyList<ValidationFieldError>? warnings) =>
        new(errors ?? Array.Empty<ValidationFieldError>(),
            warnings ?? Array.Empty<ValidationFieldError>());
}
