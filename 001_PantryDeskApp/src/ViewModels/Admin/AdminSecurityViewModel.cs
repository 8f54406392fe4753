/*
 * Backs the admin security screen: changing a role's password and setting the idle timeout. The
 * current password is checked against the database for the selected role. The new password must
 * reach the minimum length and the confirmation must match it, and these three flags together
 * enable ChangePasswordCommand. Changing the Admin password also stores it as the backup
 * passphrase and fires a callback. Idle-timeout edits are written through at once and reported to
 * AppViewModel. The validation subscriptions are created on activation and disposed on
 * deactivation.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Security;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

public sealed class AdminSecurityViewModel : ViewModelBase
{
    /// <summary>
    /// Applied to both the new-password check and the confirm check.
    /// </summary>
    private const int MinPasswordLength = 4;

    /// <summary>
    /// Defaults to DatabaseManager.GetConnection. Each verification or change opens its own
    /// connection and disposes it afterwards.
    /// </summary>
    private readonly Func<SqliteConnection> _connectionFactory;
    private readonly BackupPassphraseService? _passphraseService;
    private readonly IBackupPassphraseStore? _passphraseStore;
    private readonly Action? _onAdminPassphraseChanged;
    private readonly AppViewModel _app;

    private bool _isCurrentPasswordValid;
    private bool _isNewPasswordValid;
    private bool _isConfirmPasswordValid;
    private bool _passwordStatusIsSuccess;
    private string _selectedRole = "Entry";
    private string _currentPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _confirmPassword = string.Empty;
    private string _passwordStatusMessage = string.Empty;
    private string _idleTimeoutText = CloudBackupSettings.DefaultIdleTimeoutMinutes.ToString(CultureInfo.InvariantCulture);
    private bool _idleTimeoutEnabled = true;

    public AdminSecurityViewModel(
        AppViewModel app,
        BackupPassphraseService? passphraseService = null,
        IBackupPassphraseStore? passphraseStore = null,
        Func<SqliteConnection>? connectionFactory = null,
        Action? onAdminPassphraseChanged = null)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _passphraseService = passphraseService;
        _passphraseStore = passphraseStore;
        _onAdminPassphraseChanged = onAdminPassphraseChanged;
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;

        // Persisted values are written to the backing fields, so the setters' write-back and the
        // app notification do not run during construction. Failures leave the defaults in place.
        if (!AppFirstRunDetector.IsFirstRun(DatabaseManager.GetDatabasePath()))
        {
            try
            {
                _idleTimeoutText = CloudBackupSettings.GetIdleTimeoutMinutes().ToString(CultureInfo.InvariantCulture);
                var machine = MachineLocalState.Load();
                // A missing machine-local value counts as enabled.
                _idleTimeoutEnabled = machine.IdleTimeoutEnabled ?? true;
            }
            catch
            {
            }
        }

        RoleOptions = new[] { "Entry", "Admin", "Deck" };

        // Password changes stay disabled until all three flags are true at the same time.
        var canChangePassword = this.WhenAnyValue(
                x => x.IsCurrentPasswordValid,
                x => x.IsNewPasswordValid,
                x => x.IsConfirmPasswordValid,
                (current, newPwd, confirm) => current && newPwd && confirm);

        ChangePasswordCommand = ReactiveCommand.Create(ExecuteChangePassword, canChangePassword);

        this.WhenActivated(disposables =>
        {
            // On first run this returns before the subscriptions below are made, so edits to the
            // new or confirm password fields do not refresh their flags.
            if (AppFirstRunDetector.IsFirstRun(DatabaseManager.GetDatabasePath()))
            {
                return;
            }

            try
            {
                // Goes through the setter, which also saves the parsed value again through
                // SetIdleTimeoutMinutes.
                IdleTimeoutText = CloudBackupSettings.GetIdleTimeoutMinutes().ToString(CultureInfo.InvariantCulture);
                var machine = MachineLocalState.Load();
                // Written to the field with a manual notification, so the setter neither persists
                // the value nor notifies the app.
                _idleTimeoutEnabled = machine.IdleTimeoutEnabled ?? true;
                this.RaisePropertyChanged(nameof(IdleTimeoutEnabled));
            }
            catch
            {
            }

            // Throttled because every check opens a connection and verifies the password. Throttle
            // emits on a background scheduler, so ObserveOn moves the flag updates back to the UI
            // thread.
            this.WhenAnyValue(x => x.CurrentPassword, x => x.SelectedRole)
                .Throttle(TimeSpan.FromMilliseconds(150))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => RefreshCurrentPasswordValidation())
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.NewPassword)
                .Subscribe(_ => RefreshNewPasswordValidation())
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.NewPassword, x => x.ConfirmPassword)
                .Subscribe(_ => RefreshConfirmPasswordValidation())
                .DisposeWith(disposables);
        });
    }

    public string SelectedRole
    {
        get => _selectedRole;
        set
        {
            // Clearing CurrentPassword also triggers the throttled check, but the direct refresh
            // makes IsCurrentPasswordValid false at once instead of after 150 ms.
            this.RaiseAndSetIfChanged(ref _selectedRole, value);
            // Role switch must not carry the previous role's password into
            // verification or onto the write path.
            CurrentPassword = string.Empty;
            RefreshCurrentPasswordValidation();
        }
    }

    public bool IsDemoMode => AppConfig.IsDemoMode;

    public string DemoModeSecurityNotice =>
        "These settings are unavailable in Demo Mode.";

    public IReadOnlyList<string> RoleOptions { get; }

    public string CurrentPassword
    {
        get => _currentPassword;
        set => this.RaiseAndSetIfChanged(ref _currentPassword, value);
    }

    public string NewPassword
    {
        get => _newPassword;
        set => this.RaiseAndSetIfChanged(ref _newPassword, value);
    }

    public string ConfirmPassword
    {
        get => _confirmPassword;
        set => this.RaiseAndSetIfChanged(ref _confirmPassword, value);
    }

    public bool IsCurrentPasswordValid
    {
        get => _isCurrentPasswordValid;
        private set => this.RaiseAndSetIfChanged(ref _isCurrentPasswordValid, value);
    }

    public bool CurrentPasswordShowsValid => IsCurrentPasswordValid;

    /// <summary>
    /// True only for non-empty text, so an empty field shows neither the valid nor the invalid
    /// state.
    /// </summary>
    public bool CurrentPasswordShowsInvalid =>
        !string.IsNullOrEmpty(CurrentPassword) && !IsCurrentPasswordValid;

    public bool IsNewPasswordValid
    {
        get => _isNewPasswordValid;
        private set => this.RaiseAndSetIfChanged(ref _isNewPasswordValid, value);
    }

    public bool NewPasswordShowsValid => IsNewPasswordValid;

    public bool NewPasswordShowsInvalid =>
        !string.IsNullOrEmpty(NewPassword) && !IsNewPasswordValid;

    public bool IsConfirmPasswordValid
    {
        get => _isConfirmPasswordValid;
        private set => this.RaiseAndSetIfChanged(ref _isConfirmPasswordValid, value);
    }

    public bool ConfirmPasswordShowsValid => IsConfirmPasswordValid;

    public bool ConfirmPasswordShowsInvalid =>
        !string.IsNullOrEmpty(ConfirmPassword) && !IsConfirmPasswordValid;

    public string PasswordStatusMessage
    {
        get => _passwordStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _passwordStatusMessage, value);
    }

    public bool PasswordStatusIsSuccess
    {
        get => _passwordStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _passwordStatusIsSuccess, value);
    }

    public string IdleTimeoutText
    {
        get => _idleTimeoutText;
        set
        {
            // Each edit that parses is saved immediately. Text that does not parse is marked
            // invalid but not saved, so the last saved value stays in effect, and save errors are
            // swallowed.
            this.RaiseAndSetIfChanged(ref _idleTimeoutText, value);
            RefreshIdleTimeoutValidation();
            if (CloudBackupSettings.TryParseIdleTimeoutMinutes(_idleTimeoutText, out var minutes))
            {
                try
                {
                    CloudBackupSettings.SetIdleTimeoutMinutes(minutes);
                }
                catch
                {
                }
            }
        }
    }

    public bool IdleTimeoutShowsValid => CloudBackupSettings.IsValidIdleTimeoutText(_idleTimeoutText);

    public bool IdleTimeoutShowsInvalid => !IdleTimeoutShowsValid;

    public bool IdleTimeoutEnabled
    {
        get => _idleTimeoutEnabled;
        set
        {
            // The app is notified even when the machine-local write fails, so the running session
            // uses the new value either way.
            this.RaiseAndSetIfChanged(ref _idleTimeoutEnabled, value);
            try
            {
                MachineLocalState.SetIdleTimeoutEnabled(value);
            }
            catch
            {
            }

            _app.NotifyIdleTimeoutSettingsChanged();
        }
    }

    public ReactiveCommand<Unit, Unit> ChangePasswordCommand { get; }

    /// <summary>
    /// The equality check needs no database and runs before the admin check. The current password
    /// is verified again because the flag may come from a throttled check of older text. Changing
    /// Admin also updates the backup passphrase, and a failure there still leaves the new password
    /// in place but reports failure.
    /// </summary>
    private void ExecuteChangePassword()
    {
        PasswordStatusMessage = string.Empty;

        if (NewPassword == CurrentPassword)
        {
            SetPasswordStatus("New password must be different from the current password.", false);
            return;
        }

        try
        {
            PermissionChecker.RequireAdmin();

            using var connection = _connectionFactory();
            if (!AuthRoleRepository.VerifyPassword(connection, SelectedRole, CurrentPassword))
            {
                SetPasswordStatus("Current password is incorrect.", false);
                return;
            }

            AuthRoleRepository.ChangeRolePasswordAsAdmin(connection, SelectedRole, NewPassword);
            string? passphraseError = null;

            if (string.Equals(SelectedRole, "Admin", StringComparison.Ordinal) && _passphraseService is not null)
            {
                try
                {
                    CloudBackupCoordinator.PersistAdminPassphrase(_passphraseService, _passphraseStore, NewPassword);
                    _onAdminPassphraseChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    passphraseError = ex.Message;
                }
            }

            // The fields are cleared through their setters. The direct refresh calls set all three
            // flags false at once, which disables the command without waiting for the
            // subscriptions.
            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            RefreshCurrentPasswordValidation();
            RefreshNewPasswordValidation();
            RefreshConfirmPasswordValidation();
            var successMessage = $"Password for {SelectedRole} role changed successfully.";
            if (string.Equals(SelectedRole, "Admin", StringComparison.Ordinal))
            {
                // Only the passphrase for new backups changes, which is why Admin gets this extra
                // note.
                successMessage += " Older encrypted backups still require the previous Admin password to restore.";
            }

            if (passphraseError is not null)
            {
                SetPasswordStatus(
                    $"Password for {SelectedRole} role changed, but the backup passphrase could not be updated: " + passphraseError,
                    false);
                return;
            }

            SetPasswordStatus(successMessage, true);
        }
        catch (UnauthorizedAccessException)
        {
            // Any UnauthorizedAccessException gets this fixed text; other exceptions have their
            // own message appended.
            SetPasswordStatus("This action requires Admin privileges.", false);
        }
        catch (Exception ex)
        {
            SetPasswordStatus("Could not change password: " + ex.Message, false);
        }
    }

    private void RefreshCurrentPasswordValidation()
    {
        // An empty field is invalid without a database call, and any exception during verification
        // also counts as invalid.
        if (string.IsNullOrEmpty(CurrentPassword))
        {
            IsCurrentPasswordValid = false;
        }
        else
        {
            try
            {
                using var connection = _connectionFactory();
                IsCurrentPasswordValid = AuthRoleRepository.VerifyPassword(connection, SelectedRole, CurrentPassword);
            }
            catch
            {
                IsCurrentPasswordValid = false;
            }
        }

        // The Shows properties are computed, so they are raised by hand after each flag update.
        this.RaisePropertyChanged(nameof(CurrentPasswordShowsValid));
        this.RaisePropertyChanged(nameof(CurrentPasswordShowsInvalid));
    }

    private void RefreshNewPasswordValidation()
    {
        // With a minimum of 4, "abc" is invalid and "abcd" is valid. The confirm check is rerun
        // because it also depends on NewPassword.
        IsNewPasswordValid = NewPassword.Length >= MinPasswordLength;
        this.RaisePropertyChanged(nameof(NewPasswordShowsValid));
        this.RaisePropertyChanged(nameof(NewPasswordShowsInvalid));
        RefreshConfirmPasswordValidation();
    }

    private void RefreshConfirmPasswordValidation()
    {
        // New "abcd" with confirm "abcd" is valid, but new "abc" with confirm "abc" is not,
        // because the length rule is applied again here.
        IsConfirmPasswordValid = ConfirmPassword.Length > 0
                                 && ConfirmPassword == NewPassword
                                 && NewPassword.Length >= MinPasswordLength;
        this.RaisePropertyChanged(nameof(ConfirmPasswordShowsValid));
        this.RaisePropertyChanged(nameof(ConfirmPasswordShowsInvalid));
    }

    private void RefreshIdleTimeoutValidation()
    {
        // Both properties are computed from _idleTimeoutText, so each text change raises them by
        // hand.
        this.RaisePropertyChanged(nameof(IdleTimeoutShowsValid));
        this.RaisePropertyChanged(nameof(IdleTimeoutShowsInvalid));
    }

    private void SetPasswordStatus(string message, bool success)
    {
        PasswordStatusMessage = message;
        PasswordStatusIsSuccess = success;
    }
}
