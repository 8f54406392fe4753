/*
 * The soil brand color, given both as a hex string and as matching RGB bytes.
 */
namespace PantryDeskCore.Branding;

public static class BrandColors
{
    public const string SoilHex = "#3D2F22";
    public const byte SoilRed = 0x3D;
    public const byte SoilGreen = 0x2F;
    public const byte SoilBlue = 0x22;
}
