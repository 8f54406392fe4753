/*
 * Exercises the reports, printed forms and ID-card screens under the Admin role, and checks
 * on-screen figures, PDF contents and print history. Visits are recorded through the service-event
 * editor, so all figures come from stored rows. Exported files come back through a path the test
 * gives the save picker. Printed files are picked out of the opened folder by name prefix and
 * deleted after reading. A food bank name set in the constructor must appear in the generated
 * PDFs, and PATH is replaced for each test and restored in Dispose.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PantryDesk.Tests.Core;
using PantryDeskApp.ViewModels;
using PantryDeskApp.ViewModels.Admin;
using PantryDeskApp.ViewModels.Reports;
using PantryDeskApp.Views.Admin;
using PantryDeskApp.Views.Reports;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using static PantryDesk.Tests.App.StartupFlowTests;
using static PantryDesk.Tests.Core.ReportServiceTests;

namespace PantryDesk.Tests.App;

/// <summary>
/// Reports, printed forms and ID cards. "Print" hands the PDF to the system's opener (xdg-open);
/// here an xdg-open first on PATH copies the file it is given into <see cref="OpenedDir"/>.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class ReportsTests : ShellTestBase
{
    /// <summary>
    /// Kept so that Dispose can restore PATH after the constructor has prepended the opener's
    /// folder.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public ReportsTests() : base("Admin")
    {
        var bin = Directory.CreateDirectory(Path.Combine(DataDir, "bin")).FullName;
        Directory.CreateDirectory(OpenedDir);
        // In the script, $$ is the shell's process id, so each copy gets its own hidden temporary
        // name before the rename.
        var opener = Path.Combine(bin, "xdg-open");
        // Copied under a hidden name and then renamed, so a file the test sees is whole.
        File.WriteAllText(opener, $"#!/bin/sh\ncp \"$1\" \"{OpenedDir}/.$$\" && mv \"{OpenedDir}/.$$\" \"{OpenedDir}/$(basename \"$1\")\"\n");
        // Owner read, write and execute, so the shell script can be launched as a program.
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepended so that this opener is found before any system xdg-open.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _path);

        // The food bank name that exported and printed PDFs are checked for.
        using (var connection = DatabaseManager.GetConnection())
            ConfigRepository.SetValue(connection, "food_bank_name", "Hillside Pantry");
    }

    private string OpenedDir => Path.Combine(DataDir, "opened");

    public override void Dispose()
    {
        // PATH is process-wide, so it is restored before the base cleanup.
        Environment.SetEnvironmentVariable("PATH", _path);
        base.Dispose();
    }

    /// <summary>The text of the PDF the opener was handed whose name starts with <paramref name="prefix"/>.</summary>
    private async Task<(int Pages, string Text)> OpenedPdf(string prefix)
    {
        // Deleting the file after reading it means a later call with the same prefix waits for a
        // new print rather than finding this one.
        var file = await WaitFor<string>(() => Directory.GetFiles(OpenedDir, prefix + "*.pdf").FirstOrDefault());
        var read = Read(file);
        File.Delete(file);
        return read;
    }

    private static async Task Visit(Household household, DateTime day)
    {
        var editor = new ServiceEventEditorService();
        var visit = await editor.LoadForCreateAsync(household.Id, DateOnly.FromDateTime(day));
        // Every save passes an override reason, including a household's second visit within a
        // month.
        await editor.SaveAsync(visit with { EventStatus = "Completed", VisitType = "Shop" }, "Second visit");
    }

    /// <summary>Two households of two people (an adult and a child each).</summary>
    private static async Task<(Household Ada, Household Grace)> TwoHouseholds() =>
        (await CoreJobsTests.CreateHouseholdAsync(), await CoreJobsTests.CreateHouseholdAsync("Grace", "Hopper"));

    [AvaloniaFact]
    public async Task PantryDayStatsCountTheChosenDaysHouseholdsPeopleAndNewcomers()
    {
        IReadOnlyList<PantryDay> days;
        using (var connection = DatabaseManager.GetConnection())
        {
            // As at sign-in (StartupDatabaseBootstrap), the schedule's pantry days are laid out.
            PantryDayCalendarService.EnsurePantryDaysForYear(connection, DateTime.Today.Year - 1);
            // Pantry days for both last year and this year are laid out, so two recent days up to
            // today exist even early in the year.
            PantryDayCalendarService.EnsurePantryDaysForYear(connection, DateTime.Today.Year);
            days = PantryDayRepository.GetRecentUpToToday(connection, 2);
        }
        // days[0] is the latest. Ada visits on both days, Grace only on the latest.
        var (latest, earlier) = (days[0].PantryDate, days[1].PantryDate);
        var (ada, grace) = await TwoHouseholds();
        await Visit(ada, earlier);
        await Visit(ada, latest);
        await Visit(grace, latest);

        var stats = new ReportsViewModel(AppModel.ModalService).PantryDayStatistics;
        Activate(stats);
        Assert.Equal(DateOnly.FromDateTime(latest), stats.SelectedPantryDay!.Date);
        // On the latest day there are 2 households and 4 people. Ada counts as returning, having
        // come on the earlier day, and Grace counts as new.
        Assert.Equal((2, 4, 1, 1), (stats.UniqueHouseholdsServed, stats.TotalPeople, stats.ReturningHouseholds, stats.NewHouseholds));
        Assert.Equal("Spokane", Assert.Single(stats.CityDistributionSeries).Name);
        // There are two age groups because each household has an adult and a child.
        Assert.Equal(2, stats.AgeGroupDistributionSeries.Length);

        stats.SelectedPantryDay = stats.AvailablePantryDays[1];
        await WaitFor<string>(() => stats.UniqueHouseholdsServed == 1 ? "" : null);
        // On the earlier day only Ada came: 2 people, no earlier visit so not returning, and
        // therefore new.
        Assert.Equal((2, 0, 1), (stats.TotalPeople, stats.ReturningHouseholds, stats.NewHouseholds));
    }

    [AvaloniaFact]
    public async Task MonthlyFiguresAreShownExportedAndPrinted()
    {
        // This is the first day of last month; visits two and nine days in fall inside it.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        var (ada, grace) = await TwoHouseholds();
        await Visit(ada, month.AddDays(2));
        await Visit(ada, month.AddDays(9));
        await Visit(grace, month.AddDays(9));

        var monthly = new ReportsViewModel(AppModel.ModalService).MonthlyStatistics;
        monthly.SelectedYear = month.Year;
        monthly.SelectedMonth = month.Month;
        Activate(monthly);
        // Households and people are counted once each, though Ada came twice, while completed
        // services count every visit: 2, 4 and 3.
        Assert.Equal((2, 4, 3), (monthly.UniqueHouseholdsServed, monthly.TotalPeople, monthly.CompletedServices));

        string? suggested = null;
        var saved = Path.Combine(DataDir, "monthly.pdf");
        // The registered handler answers the picker interaction by recording the suggested file
        // name and returning a path in the data directory.
        monthly.SaveMonthlyPdfPicker.RegisterHandler(c => { suggested = c.Input; c.SetOutput(saved); });
        await monthly.ExportPdfCommand.Execute();
        Assert.Equal($"MonthlyReport-{month:yyyy-MM}.pdf", suggested);
        var (_, text) = Read(saved);
        Assert.Contains("Hillside Pantry", text);
        // In the extracted text, each label and its value sit on separate lines.
        Assert.Contains("Households served\n2\nPeople served\n4\nCompleted services\n3\n", text);

        await monthly.PrintCommand.Execute();
        Assert.Contains("Households served\n2\n", (await OpenedPdf("MonthlyReport-")).Text);
    }

    [AvaloniaFact]
    public async Task DeckTotalsEnteredByHandAreKeptAndCountedInTheMonthAndYear()
    {
        var reports = new ReportsViewModel(AppModel.ModalService);
        var monthly = reports.MonthlyStatistics;
        Activate(monthly);
        Overlay();

        // The hand-entered totals are 12 households, 5 children and 7 adults over 3 pages.
        Run(monthly.EnterDeckStatsCommand);
        var deck = await Modal<DeckStatsViewModel>();
        (deck.HouseholdTotal, deck.ChildTotal, deck.AdultTotal, deck.NumberOfPages) = (12, 5, 7, 3);
        Run(deck.SaveCommand);
        await WaitFor<string>(() => monthly.ManualDeckTotal == 12 ? monthly.DeckStatsStatusMessage : null);
        using (var connection = DatabaseManager.GetConnection())
        {
            var row = DeckStatsRepository.Get(connection, monthly.SelectedYear, monthly.SelectedMonth)!;
            // The stored average is households per page: 12 over 3 pages gives 4.0.
            Assert.Equal((4.0, 3), (row.HouseholdTotalAvg, row.PageCount ?? 0));
        }

        // Reopening loads the saved totals into the editor; Cancel leaves them as they are.
        Run(monthly.EnterDeckStatsCommand);
        deck = await Modal(deck);
        await WaitFor<string>(() => deck.HouseholdTotal == 12 ? "" : null);
        Assert.Equal((5, 7, 3), (deck.ChildTotal, deck.AdultTotal, deck.NumberOfPages));
        Run(deck.CancelCommand);

        Activate(reports.YearlyStatistics);
        // The yearly view includes the month's hand-entered total.
        Assert.Equal(12, reports.YearlyStatistics.ManualDeckTotal);
    }

    [AvaloniaFact]
    public async Task YearlyFiguresAreShownExportedThroughTheViewsPickerAndPrinted()
    {
        var (ada, grace) = await TwoHouseholds();
        await Visit(ada, DateTime.Today);
        await Visit(grace, DateTime.Today);

        var yearly = new ReportsViewModel(AppModel.ModalService).YearlyStatistics;
        Activate(yearly);
        // Both visits are today: 2 households, 4 people, 2 services.
        Assert.Equal((2, 4, 2), (yearly.UniqueHouseholdsServed, yearly.TotalPeople, yearly.CompletedServices));

        // The view answers the picker: outside a window it has no storage provider and says "no path".
        _ = new YearlyStatisticsView { DataContext = yearly };
        Assert.Null(await yearly.SaveYearlyPdfPicker.Handle("YearlyReport.pdf").FirstAsync());

        string? suggested = null;
        var saved = Path.Combine(DataDir, "yearly.pdf");
        // ReactiveUI asks the most recently registered handler first, so this handler answers
        // instead of the view's.
        yearly.SaveYearlyPdfPicker.RegisterHandler(c => { suggested = c.Input; c.SetOutput(saved); });
        await yearly.ExportPdfCommand.Execute();
        Assert.Equal($"YearlyReport-{yearly.SelectedYear}.pdf", suggested);
        Assert.Contains("Households served\n2\nPeople served\n4\nCompleted services\n2\n", Read(saved).Text);

        await yearly.PrintCommand.Execute();
        Assert.Contains("Statistics Report", (await OpenedPdf("YearlyReport-")).Text);

        // A period that starts mid-month holds that month twice: both Julys count in the July bar.
        var firstYear = DateTime.Today.Year - 2;
        using (var connection = DatabaseManager.GetConnection())
        {
            // With the period starting on the 15th of month 7, the first year's period runs to
            // mid-month 7 of the next year. Visits on the 20th and on the next year's 10th both
            // fall inside it.
            ConfigRepository.SetValue(connection, "reporting_period_start_month", "7");
            ConfigRepository.SetValue(connection, "reporting_period_start_day", "15");
        }
        await Visit(ada, new DateTime(firstYear, 7, 20));
        await Visit(grace, new DateTime(firstYear + 1, 7, 10));
        yearly.SelectedYear = firstYear;
        // Figures are read only once the period label shows the new start.
        await WaitFor<string>(() => yearly.ReportingPeriodDisplay.StartsWith($"Jul 15, {firstYear}", StringComparison.Ordinal) ? "" : null);
        Assert.Equal(2, yearly.CompletedServices);
        // Index 6 is the bar for month 7, and it holds both visits.
        Assert.Equal(2, ((LiveChartsCore.SkiaSharpView.ColumnSeries<double>)yearly.MonthlyVisitsSeries[0]).Values!.ElementAt(6));
    }

    [AvaloniaFact]
    public async Task PrintFormsExportTheRegistrationFormAndPrintTheDeckSignInSheet()
    {
        Overlay();
        Run(AppModel.PrintFormsCommand);
        var forms = await Modal<PrintFormsViewModel>();

        // The export goes to the form's suggested name in the data directory. StatusMessage is the
        // assert message if the export fails.
        var saved = Path.Combine(DataDir, forms.BuildSuggestedFileName());
        forms.SaveFilePicker.RegisterHandler(c => c.SetOutput(saved));
        await forms.ExportPdfCommand.Execute();
        Assert.True(forms.StatusIsSuccess, forms.StatusMessage);
        Assert.Contains("Registration", Read(saved).Text);

        // Switching forms prints the deck sign-in sheet, which is found by its own prefix.
        forms.SelectedForm = "Deck Sign In";
        await forms.PrintCommand.Execute();
        var (pages, text) = await OpenedPdf("DeckSignIn_");
        Assert.Equal(1, pages);
        Assert.Contains("Hillside Pantry", text);
    }

    [AvaloniaFact]
    public async Task HouseholdIdCardsPrintOneToEightAreRecordedAndHistoryLinesAreDeletedAndCleared()
    {
        var ada = await CoreJobsTests.CreateHouseholdAsync();
        // The shell is initialised as Admin here, whereas the Entry test finds delete and clear
        // refused.
        await AppModel.Shell.InitialiseAsync("Admin", null);
        var profile = await OpenProfileAsync(ada.Id);
        Run(profile.SwitchTabCommand, "IdCards");

        // The card count stays within 1 to 8: ten increments stop at 8, and ten decrements stop at
        // 1.
        for (var i = 0; i < 10; i++) Run(profile.IncrementCardCountCommand);
        Assert.Equal(8, profile.CardCount);
        for (var i = 0; i < 10; i++) Run(profile.DecrementCardCountCommand);
        Assert.Equal(1, profile.CardCount);

        Run(profile.IncrementCardCountCommand);
        Run(profile.IncrementCardCountCommand);
        Run(profile.PrintIdCardsCommand);
        var (pages, text) = await OpenedPdf("IdCards_");
        Assert.Equal(1, pages);
        // Three cards each carry the household code. Splitting on the code gives one more piece
        // than there are occurrences.
        Assert.Equal(3, text.Split("H00001").Length - 1);
        // One decrement gives 2 cards, so the history then holds a 3-card print and a 2-card
        // print.
        Run(profile.DecrementCardCountCommand);
        Run(profile.PrintIdCardsCommand);
        await OpenedPdf("IdCards_");
        await WaitFor<string>(() => profile.IdCardPrintHistory.Count == 2 ? "" : null);
        Assert.Equal(new[] { 2, 3 }, profile.IdCardPrintHistory.Select(r => r.CardCount).Order());

        // Deleting takes two steps: the request marks the line, and the confirm removes it.
        Run(profile.RequestDeletePrintLineCommand, profile.IdCardPrintHistory.Single(r => r.CardCount == 2).LineId);
        Run(profile.ConfirmDeletePrintLineCommand);
        Assert.Equal(3, Assert.Single(profile.IdCardPrintHistory).CardCount);

        Run(profile.ShowClearIdCardHistoryCommand);
        Assert.True(profile.IsConfirmClearIdCardHistoryVisible);
        // Clearing the history after its confirmation also empties the household's history in the
        // service.
        Run(profile.ConfirmClearIdCardHistoryCommand);
        Assert.Empty(profile.IdCardPrintHistory);
        Assert.Empty(new IdCardPrintService().ListHouseholdHistory("H00001"));
        Run(profile.CancelCommand);
    }

    [AvaloniaFact]
    public async Task AdminBulkCardsCoverTheRangeWithTheSavedReturnAddressAndHistoryIsDeletedAndReset()
    {
        Overlay();
        var admin = new AdminViewModel(AppModel);
        var cards = admin.PrintIdCards;
        Activate(cards);
        // The starting code is 1 when nothing has been printed.
        Assert.Equal(1, cards.StartingCode);

        cards.IdCardReturnAddress = "PO Box 9, Cheney WA";
        Run(cards.SaveSettingsCommand);
        using (var connection = DatabaseManager.GetConnection())
            Assert.Equal("PO Box 9, Cheney WA", ConfigRepository.GetValue(connection, "id_card_return_address"));

        // Sixteen cards from code 1 cover H00001 to H00016 over 2 pages, after which the next
        // starting code becomes 17.
        cards.CommitNumberToPrint(16);
        Run(cards.PrintIdCardsCommand);
        var (pages, text) = await OpenedPdf("IdCards_");
        Assert.Equal(2, pages);
        Assert.Contains("H00016", text);
        Assert.DoesNotContain("H00017", text);
        Assert.Contains("PO Box 9, Cheney WA", text);
        await WaitFor<string>(() => cards.StartingCode == 17 ? "" : null);

        cards.SelectHistoryEntry(Assert.Single(cards.PrintHistory).SelectionKey);
        Run(cards.RequestDeleteHistoryEntryCommand);
        var confirm = await WaitFor<IdCardPrintDeleteConfirmModal>(() => Overlay().Children.OfType<IdCardPrintDeleteConfirmModal>().FirstOrDefault());
        // Pending UI jobs are run so that the modal's text blocks are filled before they are
        // searched.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(confirm.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Delete print job H00001") == true);
        // The Delete button's command is executed directly instead of raising Click.
        confirm.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Delete")).Command!.Execute(null);
        await WaitFor<string>(() => cards.PrintHistory.Count == 0 ? "" : null);
        // Deleting the only print job puts the starting code back to 1.
        Assert.Equal(1, cards.StartingCode);

        // A fresh print gives the reset something to clear.
        Run(cards.PrintIdCardsCommand);
        await OpenedPdf("IdCards_");
        Run(cards.ShowResetAllConfirmCommand);
        var reset = await Modal<IdCardPrintResetAllConfirmViewModel>();
        reset.ConfirmInput = "reset";
        // Confirm stays disabled unless the input is RESET in capitals.
        Assert.False(await reset.ConfirmCommand.CanExecute.FirstAsync());
        reset.ConfirmInput = "RESET";
        Run(reset.ConfirmCommand);
        await WaitFor<string>(() => cards.PrintHistory.Count == 0 ? "" : null);
        Assert.Empty(new IdCardPrintService().ListFullIdCardPrintHistory());
    }

    [AvaloniaFact]
    public async Task EntryUsersPrintCardsButCannotDeleteOrClearTheirHistory()
    {
        SessionManager.Logout();
        SessionManager.Login("Entry");
        // The old model's backup interval is stopped before a fresh app model is built for the
        // Entry session.
        AppModel.StopCloudBackupInterval();
        AppModel = new AppViewModel();
        await AppModel.Shell.InitialiseAsync("Entry", null);
        var ada = await CoreJobsTests.CreateHouseholdAsync();
        var profile = await OpenProfileAsync(ada.Id);

        Run(profile.PrintIdCardsCommand);
        await OpenedPdf("IdCards_");
        var row = await WaitFor<IdCardPrintHistoryRowViewModel>(() => profile.IdCardPrintHistory.FirstOrDefault());
        // Entry users get the history row but cannot delete it, and the clear command cannot run,
        // so the line remains.
        Assert.False(row.CanDelete);
        Assert.False(await profile.ConfirmClearIdCardHistoryCommand.CanExecute.FirstAsync());
        Assert.Single(new IdCardPrintService().ListHouseholdHistory("H00001"));
        Run(profile.CancelCommand);
    }

    [AvaloniaFact]
    public async Task CancellingTheSavePickerWritesNoReport()
    {
        var monthly = new ReportsViewModel(AppModel.ModalService).MonthlyStatistics;
        // Answering the picker with null is the cancel path, and no PDF is written anywhere under
        // the data directory.
        monthly.SaveMonthlyPdfPicker.RegisterHandler(c => c.SetOutput(null!));
        await monthly.ExportPdfCommand.Execute();
        Assert.Empty(Directory.GetFiles(DataDir, "*.pdf", SearchOption.AllDirectories));
    }
}
