using System.Data.Common;
using System.IO;
using Jaldevio.Hospitality.Core;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldevio.Hospitality.Data;

/// <summary>Options for the EF data layer — where the encrypted file lives and where its key is sealed.</summary>
/// <param name="DatabasePath">The SQLite file.</param>
/// <param name="KeyFilePath">The sealed file holding the database key.</param>
public sealed record HospitalityDatabaseOptions(string DatabasePath, string KeyFilePath);

/// <summary>
/// Owns the encrypted SQLite file and the EF Core <c>DbContext</c> in it. Schema changes are
/// applied by <see cref="SchemaMigrator"/>.
/// </summary>
public sealed class HospitalityDatabase : IDbContextFactory<HospitalityDbContext>
{
    /// <summary>
    /// Loads the native SQLite provider once per process, before any connection in this type is
    /// opened.
    /// </summary>
    static HospitalityDatabase() => SQLitePCL.Batteries_V2.Init();
    private readonly string _connectionString;
    private readonly string _key;
    private readonly DbContextOptions<HospitalityDbContext> _options;
    private readonly TimeProvider _clock;

    /// <summary>The encrypted database file.</summary>
    public string DatabasePath { get; }

    /// <summary>Opens (or initializes) the database behind <paramref name="options"/>, sealing its key under <paramref name="protector"/>.</summary>
    public HospitalityDatabase(HospitalityDatabaseOptions options, ISecretProtector protector, TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        // Resolving to a full path first keeps the directory name non-null for a bare file name;
        // the directory must exist before SQLite can create the file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.DatabasePath))!);

        // The key is read from the sealed file or generated and sealed there, and becomes the
        // SQLite password for every connection.
        var key = DatabaseKey.GetOrCreate(options.KeyFilePath, protector);
        _key = key;
        DatabasePath = options.DatabasePath;

        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = options.DatabasePath,
            Password = key,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            Pooling = true,
        }.ToString();
        _connectionString = connectionString;

        // Contexts share this connection string, including pooling, with the setup connection in
        // Initialize.
        _options = new DbContextOptionsBuilder<HospitalityDbContext>().UseSqlite(connectionString).Options;
    }

    /// <summary>
    /// Opens a fresh, non-pooled connection to <see cref="DatabasePath"/> (or <paramref name="path"/>
    /// when given). The file is created only when <paramref name="create"/> is set.
    /// </summary>
    public SqliteConnection OpenConnection(string? path = null, bool create = false)
    {
        // A missing file here throws instead of being created unless create is set, so a mistyped
        // path cannot leave an empty encrypted file behind.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path ?? DatabasePath,
            Password = _key,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            ForeignKeys = true,

            // Plain (non-pooled) connection every time.
            Pooling = false,
        }.ToString();

        var connection = new SqliteConnection(connectionString);
        // The connection is returned open and owned by the caller, who must dispose it.
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Configures WAL journaling and brings the schema up to date on the same connection.
    /// </summary>
    /// <returns>The result of <see cref="SchemaMigrator.Migrate"/>.</returns>
    public int Initialize()
    {
        using (var setupConnection = new SqliteConnection(_connectionString))
        {
            setupConnection.Open();
            using (var walCommand = setupConnection.CreateCommand())
            {
                // WAL mode persists in the file, so setting it once lets readers run alongside a
                // writer on later connections.
                walCommand.CommandText = "PRAGMA journal_mode=WAL;";
                walCommand.ExecuteNonQuery();
            }

            // Migration runs on the connection that just set WAL, so schema scripts apply after
            // the journal mode change.
            return SchemaMigrator.Migrate(setupConnection, SchemaMigrator.LoadScripts(null), _clock.GetUtcNow());
        }
    }

    /// <summary>Creates a new context over the database.</summary>
    public HospitalityDbContext CreateDbContext() => new(_options);

    /// <inheritdoc />
    public Task<HospitalityDbContext> CreateDbContextAsync(CancellationToken ct = default) =>
        Task.FromResult(CreateDbContext());
}
