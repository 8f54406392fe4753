/*
 * Contract for loading, saving and clearing the backup passphrase. TryLoad returns the passphrase
 * through its out parameter.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;

namespace PantryDeskCore.Backup;

public interface IBackupPassphraseStore
{
    bool TryLoad(out string? passphrase);

    void Save(string passphrase);

    void Clear();
}
