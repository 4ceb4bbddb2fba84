using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Jaldevio.Hospitality.Data;

/// <summary>Thrown when the database was made by a newer version of the app than this one.</summary>
public sealed class SchemaTooNewException(int found, int known)
    : Exception($"This till's database is version {found}, but this app only understands up to version {known}. Install the latest Jaldevio Hospitality.");

/// <summary>
/// A schema never changes once it ships. Every change lands in a new
/// numbered script, the app tells what it understands, and a till refuses a
/// database newer than itself rather than mixing generations.
/// </summary>
public static partial class SchemaMigrator
{
    /// <summary>One numbered script, read from the assembly's embedded resources.</summary>
    public sealed record Script(int Version, string Name, string Sql);

    /// <summary>
    /// Matches resource names ending ".NNN_name.sql" with at least three digits, e.g.
    /// ".007_returns.sql" gives version 7, name "returns"; other resources are ignored.
    /// </summary>
    [GeneratedRegex(@"\.(?<v>\d{3,})_(?<n>[^.]+)\.sql$")]
    private static partial Regex ScriptName();

    /// <summary>The embedded scripts, in version order.</summary>
    public static IReadOnlyList<Script> LoadScripts(Assembly? assembly = null)
    {
        assembly ??= typeof(SchemaMigrator).Assembly;
        var scripts = new List<Script>();
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            var match = ScriptName().Match(resource);
            if (!match.Success) continue;
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);
            // Two resources with the same version would both be applied, in no set order.
            scripts.Add(new Script(int.Parse(match.Groups["v"].Value), match.Groups["n"].Value, reader.ReadToEnd()));
        }
        // Sorted numerically, so version 10 follows 9 even without leading zeros.
        return scripts.OrderBy(s => s.Version).ToList();
    }

    /// <summary>Applies every script newer than the database, each in its own transaction; returns the version reached.</summary>
    public static int Migrate(SqliteConnection connection, IReadOnlyList<Script> scripts, DateTimeOffset now)
    {
        if (connection.State != ConnectionState.Open)
            connection.Open();
        // First run on a fresh database creates the tracking table, so current starts at 0.
        Exec(connection, "CREATE TABLE IF NOT EXISTS SchemaVersion (Version INTEGER NOT NULL PRIMARY KEY, Name TEXT NOT NULL, AppliedAt TEXT NOT NULL)");

        int current;
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT COALESCE(MAX(Version), 0) FROM SchemaVersion";
            current = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // The highest version known is the last script, relying on the list being in order as
        // LoadScripts returns it.
        var known = scripts.Count == 0 ? 0 : scripts[scripts.Count - 1].Version;
        // Refuse rather than run an older app against a newer schema.
        if (current > known)
            throw new SchemaTooNewException(current, known);

        // Each script and its version row commit together, so a failing script leaves the database
        // at the last good version and a rerun resumes there.
        foreach (var script in scripts.Where(s => s.Version > current))
        {
            using var tx = connection.BeginTransaction();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = script.Sql;
                cmd.ExecuteNonQuery();
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO SchemaVersion (Version, Name, AppliedAt) VALUES ($v, $n, $t)";
                cmd.Parameters.AddWithValue("$v", script.Version);
                cmd.Parameters.AddWithValue("$n", script.Name);
                // Round-trip format keeps the offset and sorts as text.
                cmd.Parameters.AddWithValue("$t", now.ToString("O"));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            current = script.Version;
        }
        return current;
    }

    /// <summary>DDL cannot be parameterised; these are fixed identifiers, never user input.</summary>
    private static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
