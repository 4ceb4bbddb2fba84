/*
 * Tests the till's SQLite database. The file must be encrypted and open only with its key, hold
 * every table and column of the EF Core model with its counters seeded, and refuse a schema
 * version newer than the app. TestDatabase builds the migrated database each test works on.
 */
using System.Text;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Data;
using Jaldevio.Hospitality.Tests.Core;
using Jaldevio.Hospitality.Tests.Support;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Tests.Data;

public class DatabaseTests
{
    [Fact]
    public void New_database_is_encrypted_and_opens_with_its_key_only()
    {
        using var till = new TestDatabase();
        // Clearing the pools closes pooled connections, so the file can be read directly.
        SqliteConnection.ClearAllPools();
        var header = new byte[16];
        using (var file = File.OpenRead(till.Options.DatabasePath)) file.ReadExactly(header);
        // An unencrypted SQLite file begins with this 16-byte header, so a different start shows
        // the file is encrypted.
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));

        // With an empty or wrong password, Open and the first query both run inside the lambda,
        // and the refusal comes as a SqliteException saying the file is not a database.
        foreach (var password in new[] { "", "wrong" })
        {
            using var other = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = till.Options.DatabasePath, Password = password, Pooling = false }.ToString());
            var error = Assert.Throws<SqliteException>(() =>
            {
                other.Open();
                using var cmd = other.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM SchemaVersion";
                cmd.ExecuteScalar();
            });
            Assert.Contains("not a database", error.Message);
        }
        // Initialize returns the schema version, which is 1 here.
        Assert.Equal(1, till.Database.Initialize());   // opened again with its sealed key, already migrated
    }

    [Fact]
    public async Task New_database_holds_every_table_of_the_model_and_the_counters_the_stores_take()
    {
        using var till = new TestDatabase();
        await using (var db = till.Database.CreateDbContext())
        using (var connection = till.Database.OpenConnection())
        {
            foreach (var entity in db.Model.GetEntityTypes())
            {
                using var cmd = connection.CreateCommand();
                // Naming every mapped column of every table fails if any table or column is
                // missing.
                cmd.CommandText = $"SELECT {string.Join(", ", entity.GetProperties().Select(p => $"\"{p.GetColumnName()}\""))} FROM \"{entity.GetTableName()}\"";
                cmd.ExecuteReader().Dispose();
            }
            Assert.Equal(0, db.ReturnCounters.Single().LastSequence);
        }

        await till.PairAsync();
        var cart = new Cart();
        cart.Add(SaleTests.Item("Soda", 100m));
        var draft = SaleBuilder.Build(cart, [new PaymentEntry(PaymentMethod.Cash, 10_000)], Guid.NewGuid(), DateTimeOffset.UnixEpoch, Guid.NewGuid(), "Ann")!;
        // The first number from each store is 1, so every counter starts at zero.
        Assert.Equal(1, (await till.Get<ISaleStore>().SaveAsync(draft, default)).Sequence);
        Assert.Equal(1, await till.Get<IOrderStore>().NextNumberAsync(default));
        Assert.Equal(1, await till.Get<IFolioStore>().NextNumberAsync(default));
        Assert.Equal(1, await till.Get<IBookingStore>().NextNumberAsync(default));
    }

    [Fact]
    public void Database_newer_than_the_app_is_refused()
    {
        using var till = new TestDatabase();
        using (var connection = till.Database.OpenConnection())
        using (var cmd = connection.CreateCommand())
        {
            // Recording version 2 makes the schema newer than the version 1 this app understands.
            cmd.CommandText = "INSERT INTO SchemaVersion (Version, Name, AppliedAt) VALUES (2, 'later', '')";
            cmd.ExecuteNonQuery();
        }
        var error = Assert.Throws<SchemaTooNewException>(() => till.Database.Initialize());
        Assert.Contains("version 2, but this app only understands up to version 1", error.Message);
    }
}
