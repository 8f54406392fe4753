/*
 * Wraps one member search result for a grid, working out its display name and city/zip text once
 * when it is built.
 */
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskApp.ViewModels;

public sealed class MemberSearchGridRow
{
    public MemberSearchGridRow(MemberSearchResult source)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        DisplayName = FormatDisplayName(source);
        CityZip = FormatCityZip(source.Household);
    }

    public MemberSearchResult Source { get; }

    public string DisplayName { get; }

    public string CityZip { get; }

    /// <summary>
    /// A primary member shows the full name. Any other member shows the name, a bullet, then the
    /// primary member's name followed by Household.
    /// </summary>
    private static string FormatDisplayName(MemberSearchResult result) =>
        result.Member.IsPrimary
            ? result.Member.FullName
            : $"{result.Member.FullName} • {result.PrimaryName} Household";

    private static string FormatCityZip(Household household) =>
        AddressHelper.FormatCityZipForDisplay(household.City, household.Zip);
}
