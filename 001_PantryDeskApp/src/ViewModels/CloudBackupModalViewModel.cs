/*
 * Holds the title, message and button flags for a cloud-backup dialog that moves through progress,
 * result, shutdown-prompt and shutdown-failed phases. Each Show method sets every flag for its
 * phase in one go. Each button command is enabled only while its matching Show flag is true. Every
 * command, and RequestSessionDismiss, reports the user's choice by raising ChoiceRequested;
 * whoever subscribes acts on it.
 */
using System;
using ReactiveUI;

namespace PantryDeskApp.ViewModels
{
    public sealed class CloudBackupModalViewModel : ReactiveObject
    {
        /// <summary>
        /// Only changed by the Show methods here. It starts at the enum's default value until one
        /// of them runs.
        /// </summary>
        private CloudBackupModalPhase _phase;
        private string _title = "Backing up…";
        private string _message = string.Empty;
        private bool _showRetry;
        /// <summary>
        /// Before any Show method runs, Dismiss and Close are visible and Retry and Backup are
        /// hidden.
        /// </summary>
        private bool _showDismiss = true;
        private bool _showBackup;
        private bool _showClose = true;
        /// <summary>
        /// Stored for binding only; nothing in this class reads it.
        /// </summary>
        private bool _isDismissible;

        public CloudBackupModalViewModel()
        {
            // Each command's can-execute follows its Show flag, so a hidden button's command
            // cannot run. ShowProgress sets all four flags false, which disables every command
            // during an upload.
            var showBackup = this.WhenAnyValue(x => x.ShowBackup);
            var showRetry = this.WhenAnyValue(x => x.ShowRetry);
            var showDismiss = this.WhenAnyValue(x => x.ShowDismiss);
            var showClose = this.WhenAnyValue(x => x.ShowClose);
            BackupCommand = ReactiveCommand.Create(() => ChoiceRequested?.Invoke(CloudBackupDialogChoice.Backup), showBackup);
            RetryCommand = ReactiveCommand.Create(() => ChoiceRequested?.Invoke(CloudBackupDialogChoice.Retry), showRetry);
            DismissCommand = ReactiveCommand.Create(() => ChoiceRequested?.Invoke(CloudBackupDialogChoice.Dismiss), showDismiss);
            CloseCommand = ReactiveCommand.Create(() => ChoiceRequested?.Invoke(CloudBackupDialogChoice.Close), showClose);
        }

        /// <summary>
        /// Raised with ?.Invoke, so a choice made while nothing is subscribed is dropped.
        /// </summary>
        public event Action<CloudBackupDialogChoice>? ChoiceRequested;

        public CloudBackupModalPhase Phase
        {
            get => _phase;
            set => this.RaiseAndSetIfChanged(ref _phase, value);
        }

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public string Message
        {
            get => _message;
            set => this.RaiseAndSetIfChanged(ref _message, value);
        }

        public bool ShowRetry
        {
            get => _showRetry;
            set => this.RaiseAndSetIfChanged(ref _showRetry, value);
        }

        public bool ShowDismiss
        {
            get => _showDismiss;
            set => this.RaiseAndSetIfChanged(ref _showDismiss, value);
        }

        public bool ShowBackup
        {
            get => _showBackup;
            set => this.RaiseAndSetIfChanged(ref _showBackup, value);
        }

        public bool ShowClose
        {
            get => _showClose;
            set => this.RaiseAndSetIfChanged(ref _showClose, value);
        }

        public bool IsDismissible
        {
            get => _isDismissible;
            set => this.RaiseAndSetIfChanged(ref _isDismissible, value);
        }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> BackupCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RetryCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DismissCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CloseCommand { get; }

        /// <summary>
        /// Raises Dismiss without checking ShowDismiss, so it works even in phases where
        /// DismissCommand is disabled.
        /// </summary>
        internal void RequestSessionDismiss() =>
            ChoiceRequested?.Invoke(CloudBackupDialogChoice.Dismiss);

        /// <summary>
        /// A null status keeps the default "Backing up…" title. No button is available in this
        /// phase.
        /// </summary>
        public void ShowProgress(string? status = null)
        {
            Phase = CloudBackupModalPhase.Progress;
            Title = status ?? "Backing up…";
            Message = "Uploading encrypted backup to cloud storage. Please wait.";
            ShowRetry = false;
            ShowDismiss = false;
            ShowBackup = false;
            ShowClose = false;
            IsDismissible = false;
        }

        /// <summary>
        /// The message is filled only when retry is offered; otherwise it is cleared. Dismiss is
        /// always available here.
        /// </summary>
        public void ShowResult(string title, bool showRetry = false)
        {
            Phase = CloudBackupModalPhase.Result;
            Title = title;
            Message = showRetry ? "Try again or dismiss." : string.Empty;
            ShowRetry = showRetry;
            ShowDismiss = true;
            ShowBackup = false;
            ShowClose = false;
            IsDismissible = true;
        }

        /// <summary>
        /// Offers Backup and Close but not Dismiss. IsDismissible is false.
        /// </summary>
        public void ShowShutdownDirtyPrompt()
        {
            Phase = CloudBackupModalPhase.ShutdownDirtyPrompt;
            Title = "Are you sure?";
            Message = "Changes are not backed up to cloud.";
            ShowRetry = false;
            ShowDismiss = false;
            ShowBackup = true;
            ShowClose = true;
            IsDismissible = false;
        }

        /// <summary>
        /// A blank failureMessage gives the title "Backup failed". autoEnabled only changes the
        /// wording of the message; Retry and Close are shown in both cases.
        /// </summary>
        public void ShowShutdownFailed(bool autoEnabled, string? failureMessage = null)
        {
            Phase = CloudBackupModalPhase.ShutdownFailed;
            Title = string.IsNullOrWhiteSpace(failureMessage) ? "Backup failed" : failureMessage!;
            Message = autoEnabled
                ? "Cloud backup could not complete. You can retry or close without backing up."
                : "Cloud backup could not complete. You can retry or close the app without backing up.";
            ShowRetry = true;
            ShowDismiss = false;
            ShowBackup = false;
            ShowClose = true;
            IsDismissible = false;
        }
    }
}
