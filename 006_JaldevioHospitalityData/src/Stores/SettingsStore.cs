/*
 * Keeps the till's settings as string values looked up by key, opening a fresh context on each
 * call. Reading an absent key yields null, while writing either updates the existing row or
 * inserts a new one.
 */
using Jaldevio.Hospitality.Core.Printing;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

/// <summary>The key/value bag of the till's settings.</summary>
public sealed class SettingsStore : ISettingsStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory;
    public SettingsStore(IDbContextFactory<HospitalityDbContext> factory) => _factory = factory;

    public async Task<string?> GetAsync(string key, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).FirstOrDefaultAsync(ct);
    }

    public async Task SetAsync(string key, string value, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The row is loaded tracked, so assigning Value on an existing row is picked up by
        // SaveChangesAsync.
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (row is null) db.Settings.Add(new SettingRow { Key = key, Value = value });
        else row.Value = value;
        await db.SaveChangesAsync(ct);
    }
}
