using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Hardening;
using Jaldevio.Hospitality.Data;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Makes, refreshes, and writes out this till's recovery key file, and copies it into the
/// folders it is given.
/// </summary>
public sealed class RecoveryService(ISecretProtector protector, IDeviceStore device, TimeProvider clock)
{
    /// <summary>
    /// Serialises create and refresh so two writers never interleave reads and writes of the
    /// recovery file.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    public bool IsSet => File.Exists(AppPaths.RecoveryFile);

    public DateTimeOffset? MadeAt
    {
        get
        {
            // A file that cannot be read counts as no date rather than failing the caller.
            try { return IsSet ? RecoveryVault.MadeAt(File.ReadAllText(AppPaths.RecoveryFile)) : null; }
            catch (IOException) { return null; }
        }
    }

    /// <summary>
    /// Make a key for this till from scratch. Returns the code to show once; it is not kept here.
    /// </summary>
    public async Task<string> CreateAsync(IEnumerable<string> folders)
    {
        await _one.WaitAsync();
        try
        {
            // The code exists only in memory and in the return value; losing it means making a new
            // key.
            var code = RecoveryCode.Generate();
            var key = DatabaseKey.GetOrCreate(AppPaths.KeyFile, protector);
            var secret = await device.GetSecretAsync();
            var tillName = (await device.GetAsync())?.TillName ?? "";

            // Sealing runs off the calling thread, which may be the UI thread.
            var file = await Task.Run(() => RecoveryVault.Create(code, key, secret, tillName, clock.GetUtcNow()));
            // The local copy is written before the folder copies, so a failed publish still leaves
            // this till set up.
            Write(AppPaths.RecoveryFile, file);
            Publish(file, folders);

            Serilog.Log.Information("A recovery key was made for this till");
            return code;
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>
    /// Re-seal the copy we hold with the current database key and device key. Does nothing when
    /// no recovery is set up.
    /// </summary>
    public async Task RefreshAsync(IEnumerable<string> folders)
    {
        // Checked before taking the lock, so a refresh never creates a key from nothing.
        if (!IsSet) { return; }
        await _one.WaitAsync();
        try
        {
            var key = DatabaseKey.GetOrCreate(AppPaths.KeyFile, protector);
            var secret = await device.GetSecretAsync();
            // Reseal keeps the existing recovery file's code and only swaps in the current keys.
            var file = RecoveryVault.Reseal(File.ReadAllText(AppPaths.RecoveryFile), key, secret);
            Write(AppPaths.RecoveryFile, file);
            Publish(file, folders);
        }
        finally
        {
            _one.Release();
        }
    }

    private static void Write(string path, string text)
    {
        // Temp first, then move, so a crash mid-write never leaves a half-file that looks like a
        // valid key.
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        // Overwrite is allowed, so an older key file is replaced in one step.
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Best-effort copy into each of the given folders. A folder that cannot be written is logged
    /// and skipped, and never fails the save.
    /// </summary>
    private static void Publish(string text, IEnumerable<string> folders)
    {
        foreach (var folder in folders)
        {
            // Blank entries are skipped rather than treated as the working folder.
            if (string.IsNullOrWhiteSpace(folder)) { continue; }
            try
            {
                Directory.CreateDirectory(folder);
                Write(Path.Combine(folder, RecoveryVault.FileName), text);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                Serilog.Log.Warning(failure, "The recovery file could not be copied to {Folder}", folder);
            }
        }
    }
}
