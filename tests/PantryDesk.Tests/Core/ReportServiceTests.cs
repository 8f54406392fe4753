/*
 * Generates each PDF through ReportService into the test's temporary data folder and reads the
 * file back to check page counts and drawn text. Read parses the PDF directly. For each page it
 * builds a glyph-to-character table from every font's ToUnicode map, then decodes the hex strings
 * drawn with Tj, writing one line per run. Because every run ends in a newline, an expectation
 * such as "Households served\n1\n" means the label and its value were drawn as consecutive runs.
 * The report test seeds one completed visit for the two-member household from CoreJobsTests.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using PdfSharpCore.Pdf.IO;

namespace PantryDesk.Tests.Core;

public sealed class ReportServiceTests : TestDatabase
{
    /// <summary>
    /// Output goes under DataDir, so the base class deletes it when the test class is disposed.
    /// </summary>
    private string PdfPath(string name) => Path.Combine(DataDir, name);

    /// <summary>
    /// Page count and the text drawn on every page, read back from the file: the fonts are
    /// embedded with glyph ids, so each font's ToUnicode map turns them back into characters.
    /// </summary>
    internal static (int Pages, string Text) Read(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
        var text = new StringBuilder();
        foreach (var page in document.Pages)
        {
            // A fresh table is built for each page. If two fonts on a page map the same glyph id,
            // the later font's entry wins.
            var glyphs = new Dictionary<int, char>();
            // The null-forgiving operators make a page without a Resources or Font dictionary
            // throw.
            var fonts = page.Elements.GetDictionary("/Resources")!.Elements.GetDictionary("/Font")!;
            foreach (var key in fonts.Elements.Keys)
            {
                var map = fonts.Elements.GetDictionary(key)!.Elements.GetDictionary("/ToUnicode");
                var cmap = Encoding.ASCII.GetString(map!.Stream.UnfilteredValue);
                // Matches both pairs (<src> <dst>) and range triples (<lo> <hi> <dst>). For
                // example, <0003> <0005> <0041> maps glyphs 3, 4 and 5 to 'A', 'B' and 'C', while
                // the pair <0007> <0041> maps only glyph 7 to 'A'.
                foreach (Match m in Regex.Matches(cmap, @"<([0-9A-Fa-f]{4})>\s*<([0-9A-Fa-f]{4})>(?:\s*<([0-9A-Fa-f]{4})>)?"))
                {
                    int from = Convert.ToInt32(m.Groups[1].Value, 16), first = Convert.ToInt32(m.Groups[2].Value, 16);
                    // For a pair, the upper bound equals the lower one, so the loop below runs
                    // once.
                    int to = m.Groups[3].Success ? first : from;
                    int target = m.Groups[3].Success ? Convert.ToInt32(m.Groups[3].Value, 16) : first;
                    for (var g = from; g <= to; g++) glyphs[g] = (char)(target + g - from);
                }
            }
            // All of the page's content streams are merged and unfiltered, so the regex sees the
            // plain operators.
            var content = Encoding.ASCII.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue);
            foreach (Match run in Regex.Matches(content, @"<([0-9A-Fa-f\s]+)>\s*Tj"))
            {
                var hex = Regex.Replace(run.Groups[1].Value, @"\s", "");
                // Each glyph id takes four hex digits. A trailing partial group is skipped, and an
                // id with no mapping becomes '?'.
                for (var i = 0; i + 4 <= hex.Length; i += 4)
                    text.Append(glyphs.GetValueOrDefault(Convert.ToInt32(hex.Substring(i, 4), 16), '?'));
                text.Append('\n');
            }
        }
        return (document.PageCount, text.ToString());
    }

    [Fact]
    public void RegistrationFormIsAOnePagePdf()
    {
        var path = PdfPath("registration.pdf");
        ReportService.GenerateRegistrationFormPdf(path);
        var (pages, text) = Read(path);
        Assert.Equal(1, pages);
        Assert.Contains("Registration", text);
    }

    [Fact]
    public void DeckSignInSheetCarriesThePantryName()
    {
        var path = PdfPath("deck.pdf");
        ReportService.GenerateDeckSignInFormPdf(path, "Hillside Pantry");
        var (pages, text) = Read(path);
        Assert.Equal(1, pages);
        Assert.Contains("Hillside Pantry", text);
    }

    [Fact]
    public void IdCardsAreEightToAPageWithCodeAndPantryName()
    {
        var layout = new IdCardLayoutContext { PantryName = "Hillside Pantry", ReturnAddress = "PO Box 9, Cheney WA" };
        var path = PdfPath("cards.pdf");
        // A single household code is expected to lay out on one page, alongside the pantry name
        // and return address.
        ReportService.GenerateIdCardsPdf(path, "H00007", 8, null, layout);
        var (pages, text) = Read(path);
        Assert.Equal(1, pages);
        Assert.Contains("H00007", text);
        Assert.Contains("Hillside Pantry", text);
        Assert.Contains("PO Box 9, Cheney WA", text);

        var bulk = PdfPath("bulk.pdf");
        // The range H00001 to H00005 is expected to fill exactly two pages and to stop at H00005.
        ReportService.GenerateBulkIdCardsPdf(bulk, "H00001", "H00005", 2, null, layout);
        (pages, text) = Read(bulk);
        Assert.Equal(2, pages);
        Assert.Contains("H00001", text);
        Assert.Contains("H00005", text);
        Assert.DoesNotContain("H00006", text);
    }

    [Fact]
    public async Task MonthlyAndPeriodReportsHoldTheFigures()
    {
        var household = await CoreJobsTests.CreateHouseholdAsync();
        var editor = new ServiceEventEditorService();
        var today = DateOnly.FromDateTime(DateTime.Today);
        // One completed visit today gives the month one household and two people.
        await editor.SaveAsync(await editor.LoadForCreateAsync(household.Id, today), null);

        using var connection = DatabaseManager.GetConnection();
        DatabaseManager.OpenWithForeignKeys(connection);
        var header = new MonthlyActivityReportHeader { FoodBankName = "Hillside Pantry", County = "Spokane", Phone = "509-555-0100", PreparedBy = "Ada" };
        var monthly = PdfPath("monthly.pdf");
        // The "Spokane (1)" string is passed in, and the test expects it to appear verbatim in the
        // PDF.
        ReportService.GenerateMonthlyActivityReportPdf(connection, today.Year, today.Month, header, monthly, "Spokane (1)", null, null, null);
        var (_, text) = Read(monthly);
        Assert.Contains("Hillside Pantry", text);
        Assert.Contains("Households served\n1\n", text);
        Assert.Contains("People served\n2\n", text);
        Assert.Contains("Spokane (1)", text);

        var period = PdfPath("period.pdf");
        var start = new DateOnly(today.Year, 1, 1);
        var end = new DateOnly(today.Year, 12, 31);
        // The period spans the whole current year and is passed both as midnight DateTime values
        // and as DateOnly bounds.
        ReportService.GenerateStatisticsPdf(connection, start.ToDateTime(TimeOnly.MinValue), end.ToDateTime(TimeOnly.MinValue), period, start, end);
        (_, text) = Read(period);
        Assert.Contains("Completed services\n1\n", text);
        // The member born in 2015 is expected in the Child (2-18) band.
        Assert.Contains("Child (2-18)\n1\n", text);
    }
}
