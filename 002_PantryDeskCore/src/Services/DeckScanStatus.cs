namespace PantryDeskCore.Services;

/// <summary>
/// DuplicateToday reports a household that was already scanned today.
/// </summary>
public enum DeckScanStatus
{
    Success,
    DuplicateToday,
    HouseholdNotFound,
    InvalidBarcode,
    Error
}
