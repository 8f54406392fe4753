/*
 * Exercises backup, restore, export and purge against an S3-compatible endpoint whose settings are
 * read from an environment file. The constructor saves the four cloud environment variables,
 * overrides them from that file, points the bucket variable at a fresh bucket, resolves the backup
 * config, creates the bucket, then provisions a database and signs in as Admin. Dispose undoes
 * this: it logs out, empties and deletes the bucket, restores the saved variables and removes
 * extra temp folders after the base cleanup. Tests drive view-model commands, poll with Until or
 * WaitFor, which both pump the UI dispatcher, and read uploads back through ListKeys.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using PantryDeskApp.Services;
using PantryDeskApp.Startup;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Application;
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using static PantryDesk.Tests.App.StartupFlowTests;

namespace PantryDesk.Tests.Core;

/// <summary>
/// Backup, restore, export and purge against the S3 stand-in (started by stubs/start.sh; its
/// settings are read from /tmp/pantrydesk-stubs/env). Each test works in a bucket of its own,
/// removed afterwards.
/// </summary>
public sealed class BackupTests : TestDatabase
{
    private const string StubEnvironmentFile = "/tmp/pantrydesk-stubs/env";

    /// <summary>
    /// The variables saved before the test and put back in Dispose.
    /// </summary>
    private static readonly string[] B2Settings =
    [
        AppConfig.B2EndpointEnvironmentVariable,
        AppConfig.B2BucketEnvironmentVariable,
        AppConfig.B2AccessKeyIdEnvironmentVariable,
        AppConfig.B2SecretAccessKeyEnvironmentVariable
    ];

    /// <summary>
    /// Holds each variable's prior value, null when it was unset, so Dispose can restore or remove
    /// it.
    /// </summary>
    private readonly Dictionary<string, string?> _savedSettings = new();
    /// <summary>
    /// Temp folders made during a test, deleted only after base.Dispose has finished.
    /// </summary>
    private readonly List<string> _extraFolders = new();
    /// <summary>
    /// The "N" format gives 32 lowercase hex digits; keeping 12 yields a 28-character name such as
    /// "pantrydesk-test-" plus 12 hex digits, a valid lowercase bucket name that no other test
    /// shares.
    /// </summary>
    private readonly string _bucket = "pantrydesk-test-" + Guid.NewGuid().ToString("N")[..12];
    private readonly AmazonS3Client _s3;
    private readonly B2BackupConfig _config;
    /// <summary>
    /// Not readonly: tests that switch to another data folder replace it with a fresh AppViewModel.
    /// </summary>
    private AppViewModel _app;

    public BackupTests()
    {
        // Drops the "export " prefix and splits on the first '=' only, so a value that itself
        // contains '=' stays whole; lines without '=' are skipped, and a duplicate name would make
        // ToDictionary throw.
        var stub = File.ReadAllLines(StubEnvironmentFile)
            .Select(line => line.Replace("export ", string.Empty).Split('=', 2))
            .Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0], pair => pair[1]);
        foreach (var name in B2Settings)
        {
            _savedSettings[name] = Environment.GetEnvironmentVariable(name);
            // Indexing the dictionary throws if the file lacks one of the variables, which fails
            // the test at construction.
            Environment.SetEnvironmentVariable(name, stub[name]);
        }
        // Set after the loop so the resolved config targets this test's bucket, while
        // _savedSettings still holds the original value.
        Environment.SetEnvironmentVariable(AppConfig.B2BucketEnvironmentVariable, _bucket);

        _config = B2BackupConfigProvider.Resolve()!;
        // Path-style addressing sends requests to the endpoint URL with the bucket in the path
        // instead of as a subdomain.
        _s3 = new AmazonS3Client(
            new BasicAWSCredentials(_config.AccessKeyId, _config.SecretAccessKey),
            new AmazonS3Config { ServiceURL = _config.EndpointUrl, ForcePathStyle = true });
        // Constructors cannot await, so the call blocks until the bucket exists.
        _s3.PutBucketAsync(_bucket).GetAwaiter().GetResult();

        _app = Provision();
        // This name marks the data as it stood when backed up; restore tests change it and then
        // check that it comes back.
        SetPantryName("Backed Up Pantry");
    }

    public override void Dispose()
    {
        SessionManager.Logout();
        // A bucket must be empty before it can be deleted, so every listed object is removed
        // first.
        foreach (var key in ListKeys())
        {
            _s3.DeleteObjectAsync(_bucket, key).GetAwaiter().GetResult();
        }
        _s3.DeleteBucketAsync(_bucket).GetAwaiter().GetResult();
        _s3.Dispose();
        foreach (var (name, value) in _savedSettings)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        base.Dispose();
        foreach (var folder in _extraFolders)
        {
            // Directory.Delete throws an IOException (or the derived DirectoryNotFoundException)
            // for a folder still in use or already gone; either is ignored so cleanup carries on.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>First-run setup with Admin password admin1, signed in as Admin.</summary>
    private static AppViewModel Provision()
    {
        var app = new AppViewModel();
        var draft = new FirstRunSetupDraft { EntryPassword = "entry1", AdminPassword = "admin1", DeckPassword = "deck1" };
        FirstRunProvisioningService.CommitCreate(draft, app.BackupPassphraseService, app.BackupPassphraseStore);
        // Signs in by role directly, without checking a password.
        SessionManager.Login("Admin");
        return app;
    }

    /// <summary>Points the program at a new, empty data folder: another computer.</summary>
    private string UseAnotherComputer()
    {
        var folder = Directory.CreateTempSubdirectory("pantrydesk-test-").FullName;
        // Recorded so Dispose deletes the folder.
        _extraFolders.Add(folder);
        Environment.SetEnvironmentVariable(DatabaseManager.DataDirectoryEnvironmentVariable, folder);
        return folder;
    }

    private static void SetPantryName(string name)
    {
        using var connection = DatabaseManager.GetConnection();
        ConfigRepository.SetValue(connection, "food_bank_name", name);
    }

    private static string? PantryName()
    {
        using var connection = DatabaseManager.GetConnection();
        return ConfigRepository.GetValue(connection, "food_bank_name");
    }

    /// <summary>
    /// Sorting ordinally puts timestamp-named keys oldest first; a null object list, as for an
    /// empty bucket, becomes an empty list.
    /// </summary>
    private List<string> ListKeys() =>
        _s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = _bucket }).GetAwaiter().GetResult()
            .S3Objects?.Select(o => o.Key).Order(StringComparer.Ordinal).ToList() ?? [];

    /// <summary>
    /// Writes a placeholder object named like a real backup, e.g. stamp 20200101T100000 gives
    /// "pantrydesk-20200101T100000.enc", older than any backup made during the test.
    /// </summary>
    private void PutOldBackup(string stamp) =>
        _s3.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = $"pantrydesk-{stamp}.enc", ContentBody = "old" })
            .GetAwaiter().GetResult();

    /// <summary>Runs the UI thread's queue until the condition holds (backups take a few seconds).</summary>
    private static async Task Until(Func<bool> condition)
    {
        // At most 3000 rounds of 10 ms, about 30 seconds; the condition is checked before each
        // round and once more by the assertion.
        for (var i = 0; i < 3000 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(condition(), "Timed out");
    }

    /// <summary>
    /// A new orchestrator each call, sharing the app's passphrase service and store and this test's
    /// config.
    /// </summary>
    private CloudBackupOrchestrator Orchestrator() =>
        new(_app.BackupPassphraseService, _app.BackupPassphraseStore, _config);

    [AvaloniaFact]
    public async Task BackUpNowUploadsAnEncryptedBackupWithItsMetadataAndTheCloudIndicatorTurnsGreen()
    {
        using var admin = new AdminViewModel(_app);
        var backup = admin.DataBackup;

        Run(backup.BackupNowCommand);
        // Waits for the exact completion text, so any other outcome runs into the timeout.
        await Until(() => backup.CloudBackupStatusMessage == "Cloud backup completed.");

        var key = Assert.Single(ListKeys());
        // Key names carry a yyyyMMddTHHmmss timestamp.
        Assert.Matches(new Regex(@"^pantrydesk-\d{8}T\d{6}\.enc$"), key);
        var metadata = await B2BackupService.TryGetBackupObjectMetadataAsync(_config, key);
        // The uploaded object's metadata carries this computer's backup machine id.
        Assert.Equal(MachineLocalState.Load().BackupMachineId, metadata!.MachineId);
        Assert.Equal(BackupIndicatorColor.Green, _app.Shell.CloudBackupIndicatorColor);
        // A successful upload clears the dirty flag.
        Assert.False(CloudBackupDirtyTracker.IsDirty());
    }

    [AvaloniaFact]
    public async Task SaveLocalBackupWritesAnEncryptedFileAndPrunesTheOldestPastTheKeptCount()
    {
        var folder = Directory.CreateTempSubdirectory("pantrydesk-usb-").FullName;
        _extraFolders.Add(folder);
        File.WriteAllText(Path.Combine(folder, "pantrydesk-20200101T090000.enc"), "old");
        File.WriteAllText(Path.Combine(folder, "pantrydesk-20200102T090000.enc"), "old");
        // The new file's name comes from the same builder the service uses, so it sorts after both
        // 2020 files.
        var target = Path.Combine(folder, LocalUsbBackupService.BuildBackupFileName());
        // A computer without cloud storage still saves and restores local backups.
        Environment.SetEnvironmentVariable(AppConfig.B2EndpointEnvironmentVariable, null);
        using var admin = new AdminViewModel(_app);
        var backup = admin.DataBackup;
        // Answers the save picker with the target path instead of showing a dialog.
        backup.SaveLocalBackupPicker.RegisterHandler(context => context.SetOutput(target));
        // With two kept, saving a third file prunes the oldest: 20200101 goes, and 20200102 stays
        // beside the new file.
        backup.LocalBackupRetentionCount = 2;

        Run(backup.SaveLocalBackupCommand);
        await Until(() => backup.LocalBackupStatusIsSuccess);

        Assert.Equal(
            ["pantrydesk-20200102T090000.enc", Path.GetFileName(target)],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal(BackupIndicatorColor.Green, _app.Shell.LocalBackupIndicatorColor);
        // The file opens with the Admin password; its first 15 bytes must be the SQLite header
        // text.
        var plaintext = BackupRestoreService.DecryptBlob(await File.ReadAllBytesAsync(target), "admin1");
        Assert.StartsWith("SQLite format 3", System.Text.Encoding.ASCII.GetString(plaintext, 0, 15));
        // Reads the current value of the CanExecute observable.
        Assert.True(await backup.RestoreFromLocalCommand.CanExecute.FirstAsync());
    }

    /// <summary>
    /// IStartupCallbacks for the next start: answers the passphrase prompts in turn and leaves at
    /// the entry screen.
    /// </summary>
    private sealed class NextStart(params string[] passphrases) : IStartupCallbacks
    {
        /// <summary>
        /// Passphrases are handed out in order; once the queue is empty the prompt answers null.
        /// </summary>
        private readonly Queue<string> _passphrases = new(passphrases);
        public List<string?> PromptErrors { get; } = [];
        public string? EntryMessage { get; private set; }

        public Task<string?> PromptForRestorePassphraseAsync(string backupLabel, string? errorMessage = null)
        {
            // Records each prompt's error so the test can see that the first prompt had none and
            // the second reported the wrong passphrase.
            PromptErrors.Add(errorMessage);
            return Task.FromResult(_passphrases.TryDequeue(out var next) ? next : null);
        }

        public Task<EntryScreenResult> ShowLoginAsync(EntryScreenContext context)
        {
            EntryMessage = context.RestoreSuccessMessage;
            // Cancelling at the entry screen ends startup there.
            return Task.FromResult(new EntryScreenResult(EntryScreenOutcome.Cancelled));
        }

        public Task<RestoreFailedPromptChoice> ShowRestoreFailedPromptAsync(string reason) =>
            Task.FromResult(RestoreFailedPromptChoice.Cancel);

        /// <summary>
        /// The paths under test must not reach these; a call fails the test.
        /// </summary>
        public Task<GetStartedWizardResult> ShowGetStartedWizardAsync(GetStartedWizardMode mode) => throw new NotSupportedException();
        public Task NotifyFirstRunProvisioningCompleteAsync() => throw new NotSupportedException();
        public Task<RestoreWizardOutcome> ShowRestoreWizardAsync(IReadOnlyList<BackupEntry> availableBackups) => throw new NotSupportedException();
    }

    [AvaloniaFact]
    public async Task CloudRestoreChosenWhileInUseIsAppliedAtTheNextStartOnceTheRightPassphraseIsGiven()
    {
        // Backs up while the name is "Backed Up Pantry", then changes it, so the later restore is
        // observable.
        Assert.True((await Orchestrator().RunAsync(CloudBackupTrigger.Manual)).IsSuccess);
        SetPantryName("Changed Since");
        var entry = Assert.Single(await new AdminBackupRestoreService().ListB2BackupsAsync(_config));
        // Downloads and stages the backup and saves a pending request that the next
        // ApplicationStartup applies.
        PendingRestoreRequest.Save(await CloudRestorePreRestartStaging.PrepareCloudColdRestoreAsync(entry, _config));
        // The Admin password changed since that backup, so the stored passphrase no longer opens it.
        _app.BackupPassphraseStore.Save("newer1");

        // "wrong1" is refused and "admin1" opens the backup, so exactly two prompts are expected.
        var nextStart = new NextStart("wrong1", "admin1");
        // A fresh passphrase service, but the same store, which now holds "newer1".
        var result = await new ApplicationStartup(new BackupPassphraseService(), _app.BackupPassphraseStore).RunAsync(nextStart);

        Assert.Equal(MainShell.Exit, result.Shell);
        Assert.Equal(2, nextStart.PromptErrors.Count);
        Assert.Null(nextStart.PromptErrors[0]);
        Assert.Contains("Incorrect passphrase", nextStart.PromptErrors[1]);
        Assert.Equal("Backup restored. Sign in to continue.", nextStart.EntryMessage);
        Assert.Equal("Backed Up Pantry", PantryName());
        // Applying the restore consumes the pending request.
        Assert.False(PendingRestoreRequest.Exists());
    }

    [AvaloniaFact]
    public async Task WrongPassphraseIsRefusedAndTheLiveDataStaysAsItWas()
    {
        var file = Path.Combine(DataDir, "local.enc");
        Assert.True((await new LocalUsbBackupService().SaveBackupAsync(file, "admin1")).Success);
        SetPantryName("Changed Since");

        // "admin2" is wrong, so the restore must stop before it touches the live database.
        var attempt = await StartupRestoreService.TryFirstRunInlineRestoreOnceAsync(
            PendingRestoreRequestFactory.FromLocalFile(file), "admin2", new BackupPassphraseService(), _app.BackupPassphraseStore, _config);

        Assert.Equal(FirstRunRestoreAttemptOutcome.WrongPassphrase, attempt.Outcome);
        Assert.Equal("Changed Since", PantryName());
    }

    [AvaloniaFact]
    public async Task FirstRunRestoreFromALocalBackupThenSignInToTheRestoredData()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("pantrydesk-usb-").FullName, "pantrydesk-20260101T090000.enc");
        _extraFolders.Add(Path.GetDirectoryName(file)!);
        Assert.True((await new LocalUsbBackupService().SaveBackupAsync(file, "admin1")).Success);
        // Logs out, moves to an empty data folder and builds a new AppViewModel, so startup finds
        // no database and offers first-run restore.
        SessionManager.Logout();
        UseAnotherComputer();
        _app = new AppViewModel();
        Run(new ApplicationStartup(_app.BackupPassphraseService, _app.BackupPassphraseStore).RunAsync(new AvaloniaStartupCallbacks(_app)));

        var entry = await WaitFor<LoginViewModel>(() => _app.CurrentViewModel);
        Assert.False(entry.HasLiveDatabase);
        Run(entry.RestoreCommand);
        var wizard = await WaitFor<RestoreWizardViewModel>(() => _app.CurrentViewModel);
        // Answers the file picker with the saved backup path.
        wizard.OpenLocalBackupPicker.RegisterHandler(context => context.SetOutput(file));
        wizard.RestoreFromLocal = true;
        Run(wizard.PickLocalFileCommand);
        // A wrong password is tried first and must produce an error message.
        wizard.AdminPassword = "wrong1";
        await Until(() => wizard.HasLocalBackupSelected);
        Run(wizard.RestoreCommand);
        await Until(() => wizard.ErrorMessage.Length > 0);

        wizard.AdminPassword = "admin1";
        Run(wizard.RestoreCommand);
        // Waits for the entry screen that now reports a live database, i.e. the restored one.
        var login = await WaitFor<LoginViewModel>(() => _app.CurrentViewModel is LoginViewModel l && l.HasLiveDatabase ? l : null);
        login.Username = "Admin";
        login.Password = "admin1";
        Run(login.LoginCommand);
        await WaitFor<CheckInViewModel>(() => _app.ActiveTab);
        Assert.Equal("Backed Up Pantry", PantryName());
        // Sign-in starts a catch-up cloud backup in the background, as this computer never backed up.
        await WaitFor<object>(() => _app.Shell.LastCloudBackupTime);
    }

    [AvaloniaFact]
    public async Task ExportWritesCsvOrJsonAndAsksBeforeOverwriting()
    {
        var folder = Directory.CreateTempSubdirectory("pantrydesk-export-").FullName;
        _extraFolders.Add(folder);
        using var admin = new AdminViewModel(_app);
        var backup = admin.DataBackup;
        backup.ExportFolderPicker.RegisterHandler(context => context.SetOutput(folder));
        Run(backup.BrowseExportFolderCommand);
        // Browsing is asynchronous, so this waits until the chosen folder is set.
        await Until(() => backup.ExportFolderPath == folder);

        Run(backup.ExportDataCommand);
        await Until(() => backup.ExportStatusIsSuccess);
        // The first export writes CSV files, one of them ending in "-households.csv".
        Assert.Contains(Directory.GetFiles(folder), f => f.EndsWith("-households.csv", StringComparison.Ordinal));

        // Exporting again into the same folder must ask before overwriting; this cancels that.
        Run(backup.ExportDataCommand);
        await Until(() => backup.IsConfirmExportVisible);
        Run(backup.CancelExportCommand);

        backup.IsExportingJson = true;
        // Awaited directly, after which exactly one .json file holding a "households" key is
        // expected.
        await backup.ExportDataCommand.Execute();
        Assert.Contains("\"households\"", await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(folder, "*.json"))));
    }

    [AvaloniaFact]
    public async Task BackupSettingsAreSavedAndShrinkingCloudRetentionIsConfirmedBeforeTheOldestAreDeleted()
    {
        // Three existing backups, so lowering retention to 2 means one deletion.
        PutOldBackup("20200101T100000");
        PutOldBackup("20200102T100000");
        PutOldBackup("20200103T100000");
        using var admin = new AdminViewModel(_app);
        var backup = admin.DataBackup;

        // Setting these properties stores the values at once, which the next two assertions read
        // back.
        backup.BackupIntervalText = "30";
        backup.AutomaticCloudBackupEnabled = false;
        Assert.Equal(30, CloudBackupSettings.GetBackupIntervalMinutes());
        Assert.False(MachineLocalState.Load().AutomaticCloudBackupEnabled);

        backup.CloudBackupRetentionCount = 2;
        // Shrinking retention from 3 to 2 asks first, and nothing is deleted until confirmed.
        await Until(() => backup.IsConfirmRetentionChangeVisible);
        Assert.Equal("This will reduce stored cloud backups from 3 to about 2. Continue?", backup.RetentionChangePrompt);
        Assert.Equal(3, ListKeys().Count);

        Run(backup.ConfirmRetentionChangeCommand);
        await Until(() => ListKeys().Count == 2);
        // Only the oldest backup, 20200101, is removed.
        Assert.Equal(["pantrydesk-20200102T100000.enc", "pantrydesk-20200103T100000.enc"], ListKeys());
        Assert.Equal(2, BackupRetentionSettings.GetCloudRetentionCount());
    }

    [AvaloniaFact]
    public async Task AutomaticBackupRunsOnlyWhenDataChangedAndStopsWhenSwitchedOff()
    {
        var orchestrator = Orchestrator();
        CloudBackupSettings.SetBackupIntervalMinutes(20);
        // The first interval run finds changed data and uploads it.
        Assert.Equal(CloudBackupRunResult.Success, (await orchestrator.RunAsync(CloudBackupTrigger.Interval)).Result);
        // Settings screens save their values again when opened; an unchanged value is no change.
        CloudBackupSettings.SetBackupIntervalMinutes(20);
        // Setting the same interval again is no change, so the next run reports AlreadyUpToDate.
        Assert.Equal(CloudBackupRunResult.AlreadyUpToDate, (await orchestrator.RunAsync(CloudBackupTrigger.Interval)).Result);

        SetPantryName("Changed Since");
        MachineLocalState.SetAutomaticCloudBackupEnabled(false);
        // With automatic backup off, both the interval and the shutdown triggers are skipped even
        // though the data changed.
        Assert.Equal(CloudBackupRunResult.Skipped, (await orchestrator.RunAsync(CloudBackupTrigger.Interval)).Result);
        Assert.Equal(CloudBackupRunResult.Skipped, (await orchestrator.RunAsync(CloudBackupTrigger.Shutdown)).Result);

        MachineLocalState.SetAutomaticCloudBackupEnabled(true);
        // With it back on, the catch-up uploads the changed data and clears the dirty flag.
        await new StartupDatabaseBootstrap(_app.BackupPassphraseService, _app.BackupPassphraseStore)
            .RunPreAuthCloudBackupCatchUpAsync(_config, coldRestoreSucceededThisSession: false);
        Assert.False(CloudBackupDirtyTracker.IsDirty());
    }

    [AvaloniaFact]
    public async Task AnotherComputersNewerBackupIsOfferedAtSignInAndStagedForRestore()
    {
        Assert.True((await Orchestrator().RunAsync(CloudBackupTrigger.Manual)).IsSuccess);
        var firstComputer = MachineLocalState.Load().BackupMachineId;
        SessionManager.Logout();
        UseAnotherComputer();
        _app = Provision();
        // The new data folder gives a different machine id, so the earlier upload counts as
        // another computer's.
        Assert.NotEqual(firstComputer, MachineLocalState.Load().BackupMachineId);

        var detection = await new NewerCloudBackupDetector().DetectAsync(_config);
        // That computer's backup is newer, so sign-in must offer to restore it.
        Assert.Equal(NewerCloudBackupDetectionKind.Prompt, detection.Kind);
        var shutdownRequested = false;
        var gate = new UpdateAvailableViewModel(
            _app.UpdateService, _app.ModalService, new PostLoginStartupGateOptions(null, detection.Entry, _config, () => shutdownRequested = true));
        await gate.RunGateAsync();
        Assert.True(gate.IsReady);
        // OK stages the backup for restore and calls the shutdown callback.
        Run(gate.OkCommand);

        Assert.True(shutdownRequested);
        var request = PendingRestoreRequest.Load()!;
        Assert.Equal(detection.Entry!.FileName, request.BackupFileName);
        Assert.True(File.Exists(request.StagedEncryptedBlobPath));
    }

    /// <summary>One household whose only visit is years old and one seen this year.</summary>
    private static void AddOldAndRecentHouseholds()
    {
        using var connection = DatabaseManager.GetConnection();
        DatabaseManager.OpenWithForeignKeys(connection);
        foreach (var (code, visit) in new[] { ("H900", "2015-03-14"), ("H901", DateTime.Today.ToString("yyyy-MM-dd")) })
        {
            // Both statements share one command; last_insert_rowid ties the visit to the household
            // just inserted, so H900 was last seen on 2015-03-14 and H901 today.
            using var command = new SqliteCommand(@"
        INSERT INTO households (household_code, primary_name, created_at, updated_at) VALUES ($code, 'Test', '2015-01-01T00:00:00Z', '2015-01-01T00:00:00Z');
        INSERT INTO service_events (household_id, event_type, event_status, event_date, event_time, created_at)
        VALUES (last_insert_rowid(), 'PantryDay', 'Completed', $visit, '12:00:00', $visit)", connection);
            command.Parameters.AddWithValue("$code", code);
            command.Parameters.AddWithValue("$visit", visit);
            command.ExecuteNonQuery();
        }
    }

    private static List<string> HouseholdCodes()
    {
        using var connection = DatabaseManager.GetConnection();
        DatabaseManager.OpenWithForeignKeys(connection);
        // Ordered so tests can compare the codes as a list.
        using var command = new SqliteCommand("SELECT household_code FROM households ORDER BY household_code", connection);
        using var reader = command.ExecuteReader();
        var codes = new List<string>();
        while (reader.Read()) codes.Add(reader.GetString(0));
        return codes;
    }

    [AvaloniaFact]
    public async Task PurgeUploadsThePrePurgeBackupAndReportBeforeDeletingOldHouseholds()
    {
        AddOldAndRecentHouseholds();
        using var admin = new AdminViewModel(_app);

        // Passing confirmed: true skips the confirmation step.
        await admin.DataPurge.ExecutePurgeAsync(confirmed: true);

        Assert.True(admin.DataPurge.StatusIsSuccess, admin.DataPurge.StatusMessage);
        Assert.Equal(["H901"], HouseholdCodes());
        var keys = ListKeys();
        Assert.Contains(keys, k => Regex.IsMatch(k, @"^pre-purge-\d{8}T\d{6}\.enc$"));
        // The report's key uses today's local date.
        Assert.Contains($"purge-report-{DateTime.Now:yyyy-MM-dd}.json", keys);
    }

    [AvaloniaFact]
    public async Task AutomaticPurgeRunsAtStartupWhenSwitchedOn()
    {
        AddOldAndRecentHouseholds();
        MachineLocalState.SetAutoPurgeEnabled(true);

        // BootstrapDatabase runs synchronously, so it runs on a pool thread.
        await Task.Run(() => new StartupDatabaseBootstrap(_app.BackupPassphraseService, _app.BackupPassphraseStore).BootstrapDatabase(_config));

        Assert.Equal(["H901"], HouseholdCodes());
        // One pre-purge backup plus one purge report: two objects.
        Assert.Equal(2, ListKeys().Count(k => k.StartsWith("pre-purge-", StringComparison.Ordinal) || k.StartsWith("purge-report-", StringComparison.Ordinal)));
    }

    [AvaloniaFact]
    public async Task PurgeIsRefusedWithoutCloudStorage()
    {
        AddOldAndRecentHouseholds();
        // Clearing the endpoint leaves cloud backup unconfigured, so the purge is refused and both
        // households remain.
        Environment.SetEnvironmentVariable(AppConfig.B2EndpointEnvironmentVariable, null);
        using var admin = new AdminViewModel(_app);

        await admin.DataPurge.ExecutePurgeAsync(confirmed: true);

        Assert.Equal("Error: Cloud backup is not configured. Configure B2 before purging data.", admin.DataPurge.StatusMessage);
        Assert.Equal(["H900", "H901"], HouseholdCodes());
    }
}
