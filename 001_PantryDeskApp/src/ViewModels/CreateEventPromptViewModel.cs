/*
 * Backs a yes/no dialog for one household. Yes closes the dialog, switches to check-in and has the
 * check-in screen load that household and create an event; No only closes the dialog.
 */
using System;
using System.Threading.Tasks;
using ReactiveUI;

namespace PantryDeskApp.ViewModels
{
    /// <summary>Modal shown after a successful first required-step update when Create Event is off.</summary>
    public sealed class CreateEventPromptViewModel : ViewModelBase
    {
        private readonly AppViewModel _app;

        public CreateEventPromptViewModel(AppViewModel app, string householdName, int householdId)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            HouseholdName = householdName ?? string.Empty;
            HouseholdId = householdId;
            YesCommand = ReactiveCommand.CreateFromTask(ExecuteYesAsync);
            NoCommand = ReactiveCommand.Create(ExecuteNo);
        }

        public string HouseholdName { get; }

        public int HouseholdId { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> YesCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> NoCommand { get; }

        /// <summary>
        /// The navigation command is started with Subscribe and not awaited.
        /// LoadHouseholdAndCreateEvent runs only if AppViewModel already has a CheckInViewModel;
        /// otherwise the household is not loaded.
        /// </summary>
        private async Task ExecuteYesAsync()
        {
            _app.ModalService.HideCreateEventPrompt();
            _app.NavigateToCheckInCommand.Execute().Subscribe();
            if (_app.CheckInViewModel != null)
                await _app.CheckInViewModel.LoadHouseholdAndCreateEvent(HouseholdId);
        }

        private void ExecuteNo() => _app.ModalService.HideCreateEventPrompt();
    }
}
