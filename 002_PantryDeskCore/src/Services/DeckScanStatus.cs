/*
 * Status codes for a deck barcode scan, and a record that carries a status with its optional
 * payload. Each factory fills only the field that fits its status: the created event on success,
 * the household name for a duplicate, or the message for an error.
 */
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

public enum DeckScanStatus
{
    Success,
    DuplicateToday,
    HouseholdNotFound,
    InvalidBarcode,
    Error
}

public sealed record DeckScanResult(
    DeckScanStatus Status,
    ServiceEvent? CreatedEvent = null,
    string? HouseholdName = null,
    string? ErrorMessage = null)
{
    public static DeckScanResult Success(ServiceEvent createdEvent) =>
        new(DeckScanStatus.Success, createdEvent);
    public static DeckScanResult DuplicateToday(string householdName) =>
        new(DeckScanStatus.DuplicateToday, HouseholdName: householdName);
    public static DeckScanResult HouseholdNotFound() =>
        new(DeckScanStatus.HouseholdNotFound);
    public static DeckScanResult InvalidBarcode() =>
        new(DeckScanStatus.InvalidBarcode);
    public static DeckScanResult Error(string message) =>
        new(DeckScanStatus.Error, ErrorMessage: message);
}
