/*
 * Config store keys for pantry settings, plus default values. The default name and addresses equal
 * those in PantrySetupDefaults.
 */
namespace PantryDeskCore.Configuration;

public static class PantryConfigKeys
{
    public const string FoodBankName = "food_bank_name";

    public const string County = "county";

    public const string Manager = "manager";

    public const string Phone = "phone";

    public const string StreetAddress = "street_address";

    public const string MailingAddress = "mailing_address";

    /// <summary>
    /// First-run provisioning sets this key to the trimmed street address.
    /// </summary>
    public const string IdCardReturnAddress = "id_card_return_address";

    public const string GeocodeBiasLatitude = "geocode_bias_latitude";

    public const string GeocodeBiasLongitude = "geocode_bias_longitude";

    public const string GeocodeBiasSourceAddress = "geocode_bias_source_address";

    public const string DefaultFoodBankName = "Riverside Community Pantry";

    public const string DefaultStreetAddress = "100 Main St, Springfield, ST 00000";

    public const string DefaultMailingAddress = "PO Box 100, Springfield, ST 00000";
}
