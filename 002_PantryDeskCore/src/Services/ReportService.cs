using System.Globalization;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;
using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;

namespace PantryDeskCore.Services;

/// <summary>
/// Writes the printable PDFs: client ID cards, the monthly activity report, the reporting-period
/// statistics report and the blank registration and deck sign-in forms. Every page is US letter;
/// sizes are in points (72 to the inch).
/// </summary>
public static class ReportService
{
    /// <summary>
    /// Arial where it is installed (Windows, macOS); elsewhere DejaVu Sans (Debian's
    /// fonts-dejavu-core), since PdfSharpCore's resolver otherwise falls back to an arbitrary font.
    /// </summary>
    private static readonly string FontFamily =
        new FontResolver { NullIfFontNotFound = true }.ResolveTypeface("Arial", false, false) != null
            ? "Arial"
            : "DejaVu Sans";

    private const double Margin = 54;

    /// <summary>
    /// Wallet size, 3.375in x 2.125in, laid out two across and four down on a letter page.
    /// </summary>
    private const double CardWidth = 3.375 * 72;
    private const double CardHeight = 2.125 * 72;
    private const int CardColumns = 2;
    private const int CardRows = 4;
    private const int CardsPerPage = CardColumns * CardRows;

    private const int DeckSignInRows = 25;
    private const int RegistrationMemberRows = 10;

    private static readonly XFont TitleFont = new(FontFamily, 18, XFontStyle.Bold);
    private static readonly XFont SubtitleFont = new(FontFamily, 12, XFontStyle.Regular);
    private static readonly XFont HeadingFont = new(FontFamily, 13, XFontStyle.Bold);
    private static readonly XFont BodyFont = new(FontFamily, 10, XFontStyle.Regular);
    private static readonly XFont BodyBoldFont = new(FontFamily, 10, XFontStyle.Bold);
    private static readonly XFont TableHeaderFont = new(FontFamily, 9, XFontStyle.Bold);
    private static readonly XFont SmallFont = new(FontFamily, 7, XFontStyle.Regular);
    private static readonly XFont CardNameFont = new(FontFamily, 11, XFontStyle.Bold);
    private static readonly XFont CardCodeFont = new(FontFamily, 13, XFontStyle.Bold);

    /// <summary>
    /// Code 39 patterns: five bars and four spaces alternating, starting with a bar; 'w' is a wide
    /// element and 'n' a narrow one. '*' is the start/stop character.
    /// </summary>
    private static readonly Dictionary<char, string> Code39Patterns = new()
    {
        ['0'] = "nnnwwnwnn", ['1'] = "wnnwnnnnw", ['2'] = "nnwwnnnnw", ['3'] = "wnwwnnnnn",
        ['4'] = "nnnwwnnnw", ['5'] = "wnnwwnnnn", ['6'] = "nnwwwnnnn", ['7'] = "nnnwnnwnw",
        ['8'] = "wnnwnnwnn", ['9'] = "nnwwnnwnn", ['A'] = "wnnnnwnnw", ['B'] = "nnwnnwnnw",
        ['C'] = "wnwnnwnnn", ['D'] = "nnnnwwnnw", ['E'] = "wnnnwwnnn", ['F'] = "nnwnwwnnn",
        ['G'] = "nnnnnwwnw", ['H'] = "wnnnnwwnn", ['I'] = "nnwnnwwnn", ['J'] = "nnnnwwwnn",
        ['K'] = "wnnnnnnww", ['L'] = "nnwnnnnww", ['M'] = "wnwnnnnwn", ['N'] = "nnnnwnnww",
        ['O'] = "wnnnwnnwn", ['P'] = "nnwnwnnwn", ['Q'] = "nnnnnnwww", ['R'] = "wnnnnnwwn",
        ['S'] = "nnwnnnwwn", ['T'] = "nnnnwnwwn", ['U'] = "wwnnnnnnw", ['V'] = "nwwnnnnnw",
        ['W'] = "wwwnnnnnn", ['X'] = "nwnnwnnnw", ['Y'] = "wwnnwnnnn", ['Z'] = "nwwnwnnnn",
        ['-'] = "nwnnnnwnw", ['.'] = "wwnnnnwnn", [' '] = "nwwnnnwnn", ['*'] = "nwnnwnwnn",
    };

    /// <summary>
    /// Writes <paramref name="cardCount"/> identical cards for one household code.
    /// </summary>
    /// <param name="pantryName">Name printed on the cards; null uses the layout's pantry name.</param>
    public static void GenerateIdCardsPdf(string path, string householdCode, int cardCount, string? pantryName, IdCardLayoutContext layout)
    {
        WriteIdCards(path, Enumerable.Repeat(householdCode, cardCount), pantryName, layout);
    }

    /// <summary>
    /// Writes cards for every household code from <paramref name="startCode"/> to
    /// <paramref name="endCode"/> inclusive (H00010 to H00012 is three codes), each repeated
    /// <paramref name="cardsPerHousehold"/> times so a household's cards sit together.
    /// </summary>
    /// <param name="pantryName">Name printed on the cards; null uses the layout's pantry name.</param>
    public static void GenerateBulkIdCardsPdf(string path, string startCode, string endCode, int cardsPerHousehold, string? pantryName, IdCardLayoutContext layout)
    {
        // Codes are a letter followed by a zero-padded number, as CodeCounter issues them.
        var prefix = startCode[..1];
        var start = int.Parse(startCode[1..], CultureInfo.InvariantCulture);
        var end = int.Parse(endCode[1..], CultureInfo.InvariantCulture);

        var codes = Enumerable.Range(start, Math.Max(0, end - start + 1))
            .SelectMany(n => Enumerable.Repeat($"{prefix}{n:D5}", cardsPerHousehold));
        WriteIdCards(path, codes, pantryName, layout);
    }

    /// <summary>
    /// One-page report of the month's activity: the header fields, the month's totals and the
    /// demographic lines the caller built (a null line prints as "No data").
    /// </summary>
    public static void GenerateMonthlyActivityReportPdf(
        SqliteConnection connection,
        int year,
        int month,
        MonthlyActivityReportHeader header,
        string path,
        string? cityLine,
        string? raceLine,
        string? veteranLine,
        string? disabilityLine)
    {
        var householdsServed = ServiceEventRepository.GetUniqueHouseholdsServedForMonth(connection, year, month);
        var peopleServed = HouseholdMemberRepository.GetTotalPeopleServedForMonth(connection, year, month);
        var completedServices = ServiceEventRepository.GetCompletedServicesForMonth(connection, year, month);
        var newHouseholds = ServiceEventRepository.GetNewHouseholdsThisMonthCount(connection, year, month);
        var deckTotal = StatisticsService.GetDeckTotalForMonth(connection, year, month);

        using var document = new PdfDocument();
        var writer = new PageWriter(document);

        writer.Title("Monthly Activity Report");
        writer.Text(new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture), SubtitleFont);
        writer.Gap(10);
        writer.Row("Food bank", header.FoodBankName);
        writer.Row("County", header.County);
        writer.Row("Phone", header.Phone);
        writer.Row("Prepared by", header.PreparedBy);
        writer.Row("Date prepared", DateTime.Today.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture));

        writer.Heading("Activity");
        writer.Row("Households served", Count(householdsServed));
        writer.Row("People served", Count(peopleServed));
        writer.Row("Completed services", Count(completedServices));
        writer.Row("New households", Count(newHouseholds));
        writer.Row("Deck (self-serve) total", Count(deckTotal));

        writer.Heading("Demographics");
        writer.LabeledText("Cities", cityLine);
        writer.LabeledText("Race", raceLine);
        writer.LabeledText("Veteran status", veteranLine);
        writer.LabeledText("Disability status", disabilityLine);

        writer.Save(path);
    }

    /// <summary>
    /// Statistics for a reporting period: overall totals, completions by event type, household
    /// composition and the city, race, veteran, disability and visit-type breakdowns.
    /// </summary>
    public static void GenerateStatisticsPdf(
        SqliteConnection connection,
        DateTime startDate,
        DateTime endDate,
        string path,
        DateOnly periodStart,
        DateOnly periodEnd)
    {
        var overall = StatisticsService.GetStatsForDateRange(connection, startDate, endDate);
        var composition = StatisticsService.GetCompositionServed(connection, startDate, endDate);
        var cities = StatisticsService.GetStatsByCity(connection, startDate, endDate);
        var races = StatisticsService.GetDemographicsByRace(connection, startDate, endDate);
        var veterans = StatisticsService.GetDemographicsByVeteranStatus(connection, startDate, endDate);
        var disabilities = StatisticsService.GetDemographicsByDisabledStatus(connection, startDate, endDate);
        var visitTypes = StatisticsService.GetVisitTypeBreakdown(connection, startDate, endDate);

        using var document = new PdfDocument();
        var writer = new PageWriter(document);

        writer.Title("Statistics Report");
        writer.Text($"Reporting period: {ReportingPeriodHelper.FormatReportingPeriodDisplay(periodStart, periodEnd)}", SubtitleFont);

        writer.Heading("Overall");
        writer.Row("Households served", Count(overall.UniqueHouseholdsServed));
        writer.Row("People served", Count(overall.TotalPeople));
        writer.Row("Completed services", Count(overall.CompletedServices));
        writer.Row("Deck (self-serve) total", Count(overall.DeckTotal));

        writer.Heading("Completed services by event type");
        writer.Row("Pantry Day", Count(overall.PantryDayCompletions));
        writer.Row("Appointment", Count(overall.AppointmentCompletions));
        writer.Row("Self Serve", Count(overall.SelfServeCompletions));

        writer.Heading("Household composition");
        writer.Row("Infant (0-2)", Count(composition.Infant));
        writer.Row("Child (2-18)", Count(composition.Children));
        writer.Row("Adult (18-55)", Count(composition.Adult));
        writer.Row("Senior (55+)", Count(composition.Senior));

        writer.Heading("Households by city");
        writer.Rows(cities.OrderByDescending(c => c.HouseholdsServed)
            .Select(c => (AddressHelper.ToDisplayTitleCase(c.City), Count(c.HouseholdsServed))));

        writer.Heading("Race");
        writer.Rows(races.Select(r => (r.Label, Count(r.Count))));

        writer.Heading("Veteran status");
        writer.Rows(veterans.Select(v => (v.Label, Count(v.Count))));

        writer.Heading("Disability status");
        writer.Rows(disabilities.Select(d => (d.Label, Count(d.Count))));

        writer.Heading("Visit type");
        writer.Rows(visitTypes.Select(v => (v.Label, Count(v.Count))));

        writer.Save(path);
    }

    /// <summary>
    /// Blank household registration form: household fields with write-in lines, then a member
    /// table.
    /// </summary>
    public static void GenerateRegistrationFormPdf(string path)
    {
        using var document = new PdfDocument();
        var page = AddLetterPage(document);
        using (var gfx = XGraphics.FromPdfPage(page))
        {
            double width = page.Width.Point - 2 * Margin;
            double y = Margin;
            gfx.DrawString("Household Registration Form", TitleFont, XBrushes.Black, new XRect(Margin, y, width, 24), XStringFormats.TopCenter);
            y += 44;

            y = DrawFieldLine(gfx, "Household name", Margin, y, width);
            y = DrawFieldLine(gfx, "Street address", Margin, y, width);
            y = DrawFieldLine(gfx, "City / State / ZIP", Margin, y, width);
            y = DrawFieldLine(gfx, "Phone", Margin, y, width);
            y = DrawFieldLine(gfx, "Email", Margin, y, width);

            y += 14;
            gfx.DrawString("Household members", HeadingFont, XBrushes.Black, Margin, y + HeadingFont.Height);
            y += 26;

            DrawTable(
                gfx,
                Margin,
                y,
                [("First name", 95), ("Last name", 95), ("Birthday", 70), ("Race", 124), ("Veteran?", 60), ("Disabled?", 60)],
                RegistrationMemberRows,
                28);
        }

        document.Save(path);
    }

    /// <summary>
    /// Deck sign-in sheet: the pantry name (left off when null), a date line and ruled rows.
    /// </summary>
    public static void GenerateDeckSignInFormPdf(string path, string? foodPantryName)
    {
        using var document = new PdfDocument();
        var page = AddLetterPage(document);
        using (var gfx = XGraphics.FromPdfPage(page))
        {
            double width = page.Width.Point - 2 * Margin;
            double y = Margin - 18;
            if (!string.IsNullOrWhiteSpace(foodPantryName))
            {
                gfx.DrawString(foodPantryName, HeadingFont, XBrushes.Black, new XRect(Margin, y, width, 18), XStringFormats.TopCenter);
                y += 20;
            }

            gfx.DrawString("Deck Sign-In Sheet", TitleFont, XBrushes.Black, new XRect(Margin, y, width, 24), XStringFormats.TopCenter);
            y += 34;
            y = DrawFieldLine(gfx, "Date", Margin, y, 200);
            y += 4;

            DrawTable(
                gfx,
                Margin,
                y,
                [("Name", 140), ("Household code", 90), ("Adults", 45), ("Children", 50), ("Seniors", 50), ("Signature", 129)],
                DeckSignInRows,
                23);
        }

        document.Save(path);
    }

    private static string Count(double value) => value.ToString("N0", CultureInfo.InvariantCulture);

    private static PdfPage AddLetterPage(PdfDocument document)
    {
        var page = document.AddPage();
        page.Size = PageSize.Letter;
        return page;
    }

    private static void WriteIdCards(string path, IEnumerable<string> codes, string? pantryName, IdCardLayoutContext layout)
    {
        using var document = new PdfDocument();
        var cards = codes.ToList();
        for (int first = 0; first < cards.Count; first += CardsPerPage)
        {
            var page = AddLetterPage(document);
            // The card grid is centred on the page, which leaves about 0.9in margins on each side.
            double left = (page.Width.Point - CardColumns * CardWidth) / 2;
            double top = (page.Height.Point - CardRows * CardHeight) / 2;
            using var gfx = XGraphics.FromPdfPage(page);
            for (int i = 0; i < CardsPerPage && first + i < cards.Count; i++)
            {
                double x = left + (i % CardColumns) * CardWidth;
                double y = top + (i / CardColumns) * CardHeight;
                DrawIdCard(gfx, x, y, cards[first + i], pantryName ?? layout.PantryName, layout);
            }
        }

        document.Save(path);
    }

    private static void DrawIdCard(XGraphics gfx, double x, double y, string householdCode, string pantryName, IdCardLayoutContext layout)
    {
        // A light outline marks where to cut.
        gfx.DrawRectangle(new XPen(XColors.LightGray, 0.5), x, y, CardWidth, CardHeight);

        double pad = 8;
        double innerWidth = CardWidth - 2 * pad;
        double lineY = y + pad;

        gfx.DrawString(pantryName, CardNameFont, XBrushes.Black, new XRect(x + pad, lineY, innerWidth, 14), XStringFormats.TopCenter);
        lineY += 15;
        foreach (var scheduleLine in layout.ScheduleLines)
        {
            gfx.DrawString(scheduleLine, SmallFont, XBrushes.Black, new XRect(x + pad, lineY, innerWidth, 9), XStringFormats.TopCenter);
            lineY += 8.5;
        }

        // The code sits in the middle of the card's lower part, above the return address.
        double barcodeHeight = 36;
        double barcodeTop = Math.Max(lineY + 3, y + CardHeight - pad - 20 - 16 - barcodeHeight);
        DrawCode39(gfx, householdCode, x + CardWidth / 2, barcodeTop, innerWidth, barcodeHeight);
        gfx.DrawString(householdCode, CardCodeFont, XBrushes.Black,
            new XRect(x + pad, barcodeTop + barcodeHeight + 1, innerWidth, 15), XStringFormats.TopCenter);

        var addressLines = layout.ReturnAddress
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        double addressY = y + CardHeight - pad - addressLines.Length * 8.5;
        foreach (var addressLine in addressLines)
        {
            gfx.DrawString(addressLine, SmallFont, XBrushes.Black, new XRect(x + pad, addressY, innerWidth, 9), XStringFormats.TopCenter);
            addressY += 8.5;
        }
    }

    /// <summary>
    /// Draws a Code 39 barcode of <paramref name="text"/> (wrapped in the '*' start/stop
    /// characters) centred on <paramref name="centerX"/>, scaled to fit <paramref name="maxWidth"/>.
    /// Wide elements are 2.5 narrow ones, and characters are separated by a narrow gap.
    /// </summary>
    private static void DrawCode39(XGraphics gfx, string text, double centerX, double top, double maxWidth, double height)
    {
        const double wideRatio = 2.5;
        var patterns = ("*" + text.ToUpperInvariant() + "*")
            .Select(c => Code39Patterns.TryGetValue(c, out var p)
                ? p
                : throw new ArgumentException($"'{c}' cannot be encoded in Code 39.", nameof(text)))
            .ToList();

        // Units per character: 6 narrow + 3 wide elements, plus one narrow gap between characters.
        // Ten narrow units of quiet zone are kept clear on each side.
        double units = patterns.Count * (6 + 3 * wideRatio) + (patterns.Count - 1) + 20;
        double narrow = Math.Min(1.5, maxWidth / units);
        double x = centerX - (units - 20) * narrow / 2;

        foreach (var pattern in patterns)
        {
            for (int i = 0; i < pattern.Length; i++)
            {
                double elementWidth = pattern[i] == 'w' ? narrow * wideRatio : narrow;
                // Even positions are bars, odd positions are spaces.
                if (i % 2 == 0)
                    gfx.DrawRectangle(XBrushes.Black, x, top, elementWidth, height);
                x += elementWidth;
            }

            x += narrow;
        }
    }

    /// <summary>
    /// Label followed by a write-in line to the right edge; returns the y for the next field.
    /// </summary>
    private static double DrawFieldLine(XGraphics gfx, string label, double x, double y, double width)
    {
        double baseline = y + 16;
        gfx.DrawString(label + ":", BodyBoldFont, XBrushes.Black, x, baseline);
        double lineStart = x + gfx.MeasureString(label + ":", BodyBoldFont).Width + 6;
        gfx.DrawLine(XPens.Black, lineStart, baseline + 2, x + width, baseline + 2);
        return y + 28;
    }

    /// <summary>
    /// A ruled table with a shaded header row and <paramref name="rowCount"/> empty rows.
    /// </summary>
    private static void DrawTable(XGraphics gfx, double x, double y, (string Header, double Width)[] columns, int rowCount, double rowHeight)
    {
        double totalWidth = columns.Sum(c => c.Width);
        double headerHeight = 22;
        gfx.DrawRectangle(XPens.Black, XBrushes.LightGray, x, y, totalWidth, headerHeight);

        double columnX = x;
        foreach (var (header, width) in columns)
        {
            gfx.DrawString(header, TableHeaderFont, XBrushes.Black, new XRect(columnX, y, width, headerHeight), XStringFormats.Center);
            columnX += width;
        }

        double bottom = y + headerHeight + rowCount * rowHeight;
        for (int row = 1; row <= rowCount; row++)
        {
            double rowY = y + headerHeight + row * rowHeight;
            gfx.DrawLine(XPens.Black, x, rowY, x + totalWidth, rowY);
        }

        columnX = x;
        gfx.DrawLine(XPens.Black, x, y, x, bottom);
        foreach (var (_, width) in columns)
        {
            columnX += width;
            gfx.DrawLine(XPens.Black, columnX, y, columnX, bottom);
        }
    }

    /// <summary>
    /// Writes report lines down the page, starting a new page when the next line would cross the
    /// bottom margin.
    /// </summary>
    private sealed class PageWriter
    {
        private const double ValueColumn = 260;

        private readonly PdfDocument _document;
        private XGraphics _gfx = null!;
        private double _width;
        private double _bottom;
        private double _y;

        public PageWriter(PdfDocument document)
        {
            _document = document;
            NewPage();
        }

        public void Title(string text)
        {
            Text(text, TitleFont);
            Gap(2);
        }

        public void Heading(string text)
        {
            Gap(12);
            EnsureSpace(HeadingFont.Height + BodyFont.Height * 2);
            Text(text, HeadingFont);
            _gfx.DrawLine(XPens.Gray, Margin, _y, Margin + _width, _y);
            Gap(4);
        }

        public void Gap(double height) => _y += height;

        /// <summary>Label in the left column, value in the right; one line.</summary>
        public void Row(string label, string value)
        {
            double lineHeight = BodyFont.Height + 3;
            EnsureSpace(lineHeight);
            _gfx.DrawString(label, BodyFont, XBrushes.Black, new XRect(Margin, _y, ValueColumn, lineHeight), XStringFormats.TopLeft);
            _gfx.DrawString(value, BodyBoldFont, XBrushes.Black, new XRect(Margin + ValueColumn, _y, _width - ValueColumn, lineHeight), XStringFormats.TopLeft);
            _y += lineHeight;
        }

        /// <summary>One row per item, or a "No data" line when there are none.</summary>
        public void Rows(IEnumerable<(string Label, string Value)> rows)
        {
            bool any = false;
            foreach (var (label, value) in rows)
            {
                Row(label, value);
                any = true;
            }

            if (!any)
                Text("No data", BodyFont);
        }

        /// <summary>A bold label line, then the text wrapped to the page width.</summary>
        public void LabeledText(string label, string? text)
        {
            Text(label, BodyBoldFont);
            Text(string.IsNullOrWhiteSpace(text) ? "No data" : text, BodyFont);
            Gap(4);
        }

        /// <summary>Text wrapped at word boundaries to the page width.</summary>
        public void Text(string text, XFont font)
        {
            double lineHeight = font.Height + 2;
            var line = string.Empty;
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && _gfx.MeasureString(candidate, font).Width > _width)
                {
                    DrawLine(line, font, lineHeight);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }

            DrawLine(line, font, lineHeight);
        }

        public void Save(string path)
        {
            _gfx.Dispose();
            _document.Save(path);
        }

        private void DrawLine(string line, XFont font, double lineHeight)
        {
            EnsureSpace(lineHeight);
            _gfx.DrawString(line, font, XBrushes.Black, new XRect(Margin, _y, _width, lineHeight), XStringFormats.TopLeft);
            _y += lineHeight;
        }

        private void EnsureSpace(double height)
        {
            if (_y + height > _bottom)
                NewPage();
        }

        private void NewPage()
        {
            _gfx?.Dispose();
            var page = AddLetterPage(_document);
            _gfx = XGraphics.FromPdfPage(page);
            _width = page.Width.Point - 2 * Margin;
            _bottom = page.Height.Point - Margin;
            _y = Margin;
        }
    }
}
