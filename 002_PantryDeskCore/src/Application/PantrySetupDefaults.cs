/*
 * Sample pantry details used as draft initial values. The name and address strings equal the
 * Default constants in PantryConfigKeys, so change both together.
 */
namespace PantryDeskCore.Application;

public static class PantrySetupDefaults
{
    public const string FoodBankName = "Riverside Community Pantry";

    public const string County = "Example";

    public const string Manager = "Jordan Sample";

    public const string Phone = "(555) 010-0100";

    public const string StreetAddress = "100 Main St, Springfield, ST 00000";

    public const string MailingAddress = "PO Box 100, Springfield, ST 00000";
}
