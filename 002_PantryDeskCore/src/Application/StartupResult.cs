/*
 * Immutable record pairing the main shell with a role string.
 */
namespace PantryDeskCore.Application;

public sealed record StartupResult(MainShell Shell, string Role);
