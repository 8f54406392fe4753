/*
 * Provisions a new or repaired installation from a setup draft. It opens the database, sets the
 * Entry, Admin and Deck role passwords, and then passes the admin password to the cloud backup
 * coordinator as the backup passphrase. CommitCreate also writes the pantry details to the config
 * store between those two steps. CommitRepair skips that step, so stored pantry details are left
 * as they are. The role and config writes share one connection, and the passphrase step runs after
 * both.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Services;

namespace PantryDeskCore.Application;

public static class FirstRunProvisioningService
{
    public static void CommitCreate(
        FirstRunSetupDraft draft,
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore passphraseStore)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(passphraseService);

        // The using declaration keeps this connection open until the method returns, so it is
        // still open during the passphrase step.
        using var connection = DatabaseManager.InitializeDatabase();
        ProvisionRoles(connection, draft);
        WritePantryConfig(connection, draft);
        PersistAdminPassphrase(passphraseService, passphraseStore, draft.AdminPassword);
    }

    public static void CommitRepair(
        FirstRunSetupDraft draft,
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore passphraseStore)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(passphraseService);

        using var connection = DatabaseManager.InitializeDatabase();
        // Repair resets all three role passwords but writes no config values.
        ProvisionRoles(connection, draft);
        PersistAdminPassphrase(passphraseService, passphraseStore, draft.AdminPassword);
    }

    private static void ProvisionRoles(SqliteConnection connection, FirstRunSetupDraft draft)
    {
        AuthRoleRepository.SetRolePasswordForProvisioning(connection, "Entry", draft.EntryPassword);
        // The same admin password is later stored as the backup passphrase, so it controls both
        // Admin sign-in and backup encryption.
        AuthRoleRepository.SetRolePasswordForProvisioning(connection, "Admin", draft.AdminPassword);
        AuthRoleRepository.SetRolePasswordForProvisioning(connection, "Deck", draft.DeckPassword);
    }

    private static void WritePantryConfig(SqliteConnection connection, FirstRunSetupDraft draft)
    {
        // Each address is trimmed once and reused. The street address is also written as the ID
        // card return address, so those two keys start out equal.
        var streetAddress = draft.StreetAddress.Trim();
        var mailingAddress = draft.MailingAddress.Trim();

        ConfigRepository.SetValue(connection, PantryConfigKeys.FoodBankName, draft.FoodBankName.Trim());
        ConfigRepository.SetValue(connection, PantryConfigKeys.County, draft.County.Trim());
        ConfigRepository.SetValue(connection, PantryConfigKeys.Manager, draft.Manager.Trim());
        ConfigRepository.SetValue(connection, PantryConfigKeys.Phone, draft.Phone.Trim());
        ConfigRepository.SetValue(connection, PantryConfigKeys.StreetAddress, streetAddress);
        ConfigRepository.SetValue(connection, PantryConfigKeys.MailingAddress, mailingAddress);
        ConfigRepository.SetValue(connection, PantryConfigKeys.IdCardReturnAddress, streetAddress);

        // This refresh is reached only on the create path, after every address key has been
        // written.
        GeocodeBiasService.RefreshBiasInBackground();
    }

    private static void PersistAdminPassphrase(
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore passphraseStore,
        string adminPassword)
    {
        CloudBackupCoordinator.PersistAdminPassphrase(passphraseService, passphraseStore, adminPassword);
    }
}
