/*
 * Tests database upkeep: the integrity check, restoring a damaged file from backup, the database
 * key file, and rebuilding a till from a backup folder with its recovery key. A settings value is
 * written first and read back afterwards to show the data came back.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Hardening;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Data;
using Jaldevio.Hospitality.Tests.Support;
using Microsoft.Data.Sqlite;

namespace Jaldevio.Hospitality.Tests.Data;

public class MaintenanceTests
{
    [Fact]
    public async Task Damaged_file_is_found_and_the_newest_good_backup_put_in_its_place()
    {
        using var till = new TestDatabase();
        var settings = till.Get<ISettingsStore>();
        await settings.SetAsync("receipt.footer", "Thank you", default);
        var maintenance = till.Get<DatabaseMaintenance>();
        // On a sound file CheckIntegrity reports success with the message ok.
        Assert.Equal(new IntegrityResult(true, "ok"), maintenance.CheckIntegrity());

        var folder = Path.Combine(till.Folder, "backups");
        var backup = maintenance.Backup(folder, BackupWhy.Manual);
        // ListBackups reads the reason back from the file name.
        var listed = Assert.Single(maintenance.ListBackups(folder));
        Assert.Equal((backup.Path, BackupWhy.Manual), (listed.Path, listed.Why));
        // A newer backup that does not open is passed over.
        File.WriteAllText(Path.Combine(folder, BackupPolicy.FileName(listed.At.AddHours(1), BackupWhy.Auto)), "not a database");

        // Pools are cleared first so no open connection still holds the file. Then 8,192 zero
        // bytes written mid-file damage it.
        SqliteConnection.ClearAllPools();
        using (var file = File.OpenWrite(till.Options.DatabasePath))
        {
            file.Position = file.Length / 2;
            file.Write(new byte[8192]);
        }
        Assert.False(maintenance.CheckIntegrity().Ok);

        // RestoreLatest passes over the newer backup that will not open and restores the manual
        // one. The damaged file is kept under another name.
        var restored = maintenance.RestoreLatest([folder]);
        Assert.True(restored.Restored, restored.Message);
        Assert.Equal(backup.Path, restored.From);
        Assert.True(File.Exists(restored.DamagedKeptAs));
        Assert.True(maintenance.CheckIntegrity().Ok);
        Assert.Equal("Thank you", await settings.GetAsync("receipt.footer", default));
    }

    [Fact]
    public void Database_key_is_made_once_read_back_and_an_unreadable_one_reported()
    {
        using var till = new TestDatabase();
        // GetOrCreate gives back the key made with the database, 64 lowercase hex characters. It
        // is stored sealed by the protector, so the plain key never appears in the file.
        var key = DatabaseKey.GetOrCreate(till.Options.KeyFilePath, new TestSecretProtector());
        Assert.Matches("^[0-9a-f]{64}$", key);
        Assert.DoesNotContain(key, File.ReadAllText(till.Options.KeyFilePath));
        using (var connection = new SqliteConnection($"Data Source={till.Options.DatabasePath};Password={key};Pooling=False"))
        {
            connection.Open();   // the key read back is the one the database was made with
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT MAX(Version) FROM SchemaVersion";
            Assert.Equal(1L, cmd.ExecuteScalar());
        }

        // When the protector cannot unseal the key file, opening the database throws
        // DatabaseKeyUnreadableException.
        File.WriteAllText(till.Options.KeyFilePath, "sealed under another Windows account");
        Assert.Throws<DatabaseKeyUnreadableException>(() => new TestDatabase(till.Folder));
    }

    [Fact]
    public async Task Till_is_restored_from_its_backups_with_its_recovery_key_only()
    {
        using var till = new TestDatabase();
        await till.PairAsync("device-secret");
        await till.Get<ISettingsStore>().SetAsync("receipt.footer", "Thank you", default);
        var usb = Path.Combine(till.Folder, "usb");
        till.Get<DatabaseMaintenance>().Backup(usb, BackupWhy.Manual);
        var code = RecoveryCode.Generate();
        var protector = new TestSecretProtector();
        // The recovery file sits beside the backup and holds the database key and the device
        // secret, sealed under the recovery code.
        File.WriteAllText(Path.Combine(usb, RecoveryVault.FileName), RecoveryVault.Create(
            code, DatabaseKey.GetOrCreate(till.Options.KeyFilePath, protector), "device-secret", "Till 1", DateTimeOffset.UtcNow));

        var replacement = Path.Combine(till.Folder, "replacement");
        // Restore takes the backup folder, a key, and the database, key and recovery paths the
        // replacement till will use.
        RecoveryRestoreResult Restore(string key) => RecoveryRestore.Restore(usb, key,
            Path.Combine(replacement, "till.db"), Path.Combine(replacement, "till.key"), Path.Combine(replacement, "till.recovery"), protector);

        // A wrong key is refused before anything is written, so the replacement folder is never
        // created.
        var refused = Restore(RecoveryCode.Generate());
        Assert.False(refused.Restored);
        Assert.Contains("does not open this recovery file", refused.Message);
        Assert.False(Directory.Exists(replacement));

        var restored = Restore(code);
        Assert.True(restored.Restored, restored.Message);
        Assert.True(File.Exists(Path.Combine(replacement, "till.recovery")));
        // The replacement opens with the key file the restore wrote, and it still has the device
        // secret and the settings value.
        using var reopened = new TestDatabase(replacement);
        Assert.Equal("device-secret", await reopened.Get<IDeviceStore>().GetSecretAsync(default));
        Assert.Equal("Thank you", await reopened.Get<ISettingsStore>().GetAsync("receipt.footer", default));
    }
}
