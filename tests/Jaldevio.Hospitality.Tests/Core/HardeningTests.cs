/*
 * Covers the recovery key, the sealed recovery file and the backup file policy. The key is
 * generated, then checked and normalised however it is typed. The file is sealed under that key,
 * opened, and resealed with a new database key. Backups are named, parsed, pruned and timed by
 * BackupPolicy from file names and the current time alone.
 */
using Jaldevio.Hospitality.Core.Hardening;

namespace Jaldevio.Hospitality.Tests.Core;

public class HardeningTests
{
    [Fact]
    public void Recovery_key_is_checkable_and_read_back_however_typed()
    {
        string code = RecoveryCode.Generate();
        // The key is five groups of five characters, drawn from the digits and the letters other
        // than I, L, O and U, joined by dashes.
        Assert.Matches("^([0-9A-HJKMNP-TV-Z]{5}-){4}[0-9A-HJKMNP-TV-Z]{5}$", code);
        Assert.True(RecoveryCode.IsValid(code.ToLowerInvariant().Replace("-", " ")));
        // Changing the first character must fail the check, so a key carries its own check. The
        // replacement is chosen to differ from the character it replaces.
        char wrong = code[0] == '2' ? '3' : '2';
        Assert.False(RecoveryCode.IsValid(wrong + code[1..]));
        // Normalize drops dashes and spaces, upper-cases the letters, and reads i as 1 and o as 0.
        Assert.Equal("10ABC", RecoveryCode.Normalize("i-o a b c"));
    }

    [Fact]
    public void Recovery_file_opens_with_its_key_only()
    {
        string code = RecoveryCode.Generate();
        string file = RecoveryVault.Create(code, "db-key", "device-secret", "Till 1", DateTimeOffset.UnixEpoch);
        Assert.DoesNotContain("db-key", file);
        // Open accepts the key without its dashes. Both a different valid key and a malformed
        // string raise WrongRecoveryKeyException.
        Assert.Equal(new RecoveryContents("db-key", "device-secret"), RecoveryVault.Open(file, code.Replace("-", "")));
        Assert.Equal(DateTimeOffset.UnixEpoch, RecoveryVault.MadeAt(file));

        string other = RecoveryCode.Generate();
        Assert.Throws<WrongRecoveryKeyException>(() => RecoveryVault.Open(file, other));
        Assert.Throws<WrongRecoveryKeyException>(() => RecoveryVault.Open(file, "not a key"));
        // Reseal stores a new database key, and the original recovery key still opens the file.
        Assert.Equal("new-key", RecoveryVault.Open(RecoveryVault.Reseal(file, "new-key", null), code).DatabaseKey);
    }

    [Fact]
    public void Backup_names_and_pruning()
    {
        var now = new DateTimeOffset(2026, 12, 31, 12, 0, 0, TimeSpan.Zero);
        string name = BackupPolicy.FileName(now, BackupWhy.ShiftClose);
        // A name is till-, then the time to the second, then the reason, then .db. An unknown
        // reason is written as manual, and Parse takes a full path but rejects a name with an
        // unknown reason.
        Assert.Equal("till-20261231-120000-shift-close.db", name);
        Assert.Equal(new BackupName(now, "shift-close"), BackupPolicy.Parse("/x/" + name));
        Assert.Null(BackupPolicy.Parse("till-20261231-120000-mine.db"));
        Assert.Equal("till-20261231-120000-manual.db", BackupPolicy.FileName(now, "whatever"));

        // Sixty daily autos, two a day, and four before-update copies long ago, plus a foreign file.
        var names = Enumerable.Range(0, 120).Select(i => BackupPolicy.FileName(now.AddHours(-12 * i), BackupWhy.Auto))
            .Concat(Enumerable.Range(1, 4).Select(i => BackupPolicy.FileName(now.AddDays(-100 - i), BackupWhy.BeforeUpdate)))
            .Append("notes.txt").ToList();
        // ToDelete returns only names it parses, so the foreign file is never touched. Of the four
        // before-update copies, the three newest are kept and the one from 104 days back is
        // deleted.
        var delete = BackupPolicy.ToDelete(names, now);
        var kept = names.Except(delete).ToList();
        Assert.DoesNotContain("notes.txt", delete);
        Assert.Contains(BackupPolicy.FileName(now.AddDays(-101), BackupWhy.BeforeUpdate), kept);
        Assert.Contains(BackupPolicy.FileName(now.AddDays(-104), BackupWhy.BeforeUpdate), delete);
        Assert.Contains(BackupPolicy.FileName(now.AddDays(-14), BackupWhy.Auto), kept);             // newest of its day
        Assert.Contains(BackupPolicy.FileName(now.AddDays(-13).AddHours(-12), BackupWhy.Auto), delete);
        Assert.Contains(BackupPolicy.FileName(now.AddDays(-20), BackupWhy.Auto), delete);
        Assert.Equal(10 + 10 + 3 + 1, kept.Count);       // newest ten, one a day back to day 14, three updates, the foreign file

        // A backup is due when there is none at all, but not when the last one is 23 hours old. A
        // last backup dated in the future also counts as due.
        Assert.True(BackupPolicy.IsDue(null, now));
        Assert.False(BackupPolicy.IsDue(now.AddHours(-23), now));
        Assert.True(BackupPolicy.IsDue(now.AddHours(1), now));      // a clock set back
        // Latest parses the names and returns the newest time, which here is the current one.
        Assert.Equal(now, BackupPolicy.Latest(names));
    }
}
