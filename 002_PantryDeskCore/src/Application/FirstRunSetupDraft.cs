/*
 * Holds the values gathered by the first-run wizard. The passwords start empty. The pantry details
 * start at the sample values in PantrySetupDefaults, so any field left untouched carries a sample
 * value into provisioning.
 */
namespace PantryDeskCore.Application;

public sealed class FirstRunSetupDraft
{
    /// <summary>
    /// Passed to provisioning as is, with no check here.
    /// </summary>
    public string EntryPassword { get; set; } = string.Empty;

    public string AdminPassword { get; set; } = string.Empty;

    public string DeckPassword { get; set; } = string.Empty;

    public string FoodBankName { get; set; } = PantrySetupDefaults.FoodBankName;

    public string County { get; set; } = PantrySetupDefaults.County;

    public string Manager { get; set; } = PantrySetupDefaults.Manager;

    public string Phone { get; set; } = PantrySetupDefaults.Phone;

    public string StreetAddress { get; set; } = PantrySetupDefaults.StreetAddress;

    public string MailingAddress { get; set; } = PantrySetupDefaults.MailingAddress;
}
