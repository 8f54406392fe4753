using System.Reactive;
using System.Reactive.Threading.Tasks;
using PantryDeskCore.Backup;
using PantryDeskCore.Data;
using ReactiveUI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PantryDesk.Tests;

/// <summary>
/// Points the program's data folder at a fresh temporary folder for one test class.
/// </summary>
public abstract class TestDatabase : IAsyncDisposable
{
    private readonly List<Task> _running = [];
    private readonly List<IDisposable> _activations = [];

    protected TestDatabase(bool createDatabase = true)
    {
        DataDir = Directory.CreateTempSubdirectory("pantrydesk-test-").FullName;
        Environment.SetEnvironmentVariable(DatabaseManager.DataDirectoryEnvironmentVariable, DataDir);
        if (createDatabase)
        {
            DatabaseManager.InitializeDatabase().Dispose();
        }
    }

    protected string DataDir { get; }

    /// <summary>Runs the command as its button does; the test ends only once the command has finished.</summary>
    protected void Run<TParam, TResult>(ReactiveCommand<TParam, TResult> command, TParam parameter) =>
        _running.Add(command.Execute(parameter).ToTask());

    protected void Run<TResult>(ReactiveCommand<Unit, TResult> command) => Run(command, Unit.Default);

    /// <summary>The test ends only once this work, started as the program starts it, has finished.</summary>
    protected void Run(Task work) => _running.Add(work);

    /// <summary>Activates the view model as its view does; it is deactivated when the test ends.</summary>
    protected void Activate(IActivatableViewModel viewModel) => _activations.Add(viewModel.Activator.Activate());

    /// <summary>
    /// The commands the test ran finish and the view models it activated are deactivated before the
    /// data folder goes, so no work of this test reaches the next test's application or database.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_running.Count > 0)
        {
            await App.StartupFlowTests.WaitFor<string>(() => _running.All(t => t.IsCompleted) ? "" : null,
                "a command this test ran to finish; close the modal it waits on");
            await Task.WhenAll(_running);
        }
        _activations.ForEach(a => a.Dispose());
        Dispose();
    }

    public virtual void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(DatabaseManager.DataDirectoryEnvironmentVariable, null);
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }

    /// <summary>Passphrase store kept in memory for tests.</summary>
    protected sealed class MemoryPassphraseStore : IBackupPassphraseStore
    {
        public string? Value { get; private set; }
        public bool TryLoad(out string? passphrase) { passphrase = Value; return Value is not null; }
        public void Save(string passphrase) => Value = passphrase;
        public void Clear() => Value = null;
    }
}
