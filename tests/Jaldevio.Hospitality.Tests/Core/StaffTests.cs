/*
 * Tests PIN hashing and the lockout that grows with failed PIN entries.
 */
using Jaldevio.Hospitality.Core.Security;

namespace Jaldevio.Hospitality.Tests.Core;

public class StaffTests
{
    [Fact]
    public void Pin_hash_verifies_only_its_own_pin()
    {
        // A hash made with 1,000 as its second argument differs each time it is made and needs
        // rehashing. A hash made with the default does not.
        string stored = PinHasher.Hash("4321", 1_000);
        Assert.NotEqual(stored, PinHasher.Hash("4321", 1_000));
        Assert.True(PinHasher.Verify("4321", stored));
        Assert.False(PinHasher.Verify("4322", stored));
        // A malformed stored string simply fails to verify.
        Assert.False(PinHasher.Verify("4321", "v1$x$y$z"));
        Assert.True(PinHasher.NeedsRehash(stored));
        Assert.False(PinHasher.NeedsRehash(PinHasher.Hash("4321")));
    }

    [Fact]
    public void Lockout_escalates_after_five_tries()
    {
        var now = DateTimeOffset.UnixEpoch;
        var state = LockoutState.Clear;
        // Four failures leave one try. From the fifth failure on, each locks for longer, 5, then
        // 15, then 30 minutes, counted from the failure.
        for (int i = 0; i < 4; i++) state = PinLockout.OnFailure(state, now);
        Assert.False(PinLockout.IsLocked(state, now));
        Assert.Equal(1, PinLockout.TriesLeft(state));
        var minutes = new List<double>();
        for (int i = 0; i < 3; i++)
        {
            state = PinLockout.OnFailure(state, now);
            minutes.Add(PinLockout.Remaining(state, now)!.Value.TotalMinutes);
        }
        Assert.Equal([5, 15, 30], minutes);
        Assert.False(PinLockout.IsLocked(state, now.AddMinutes(30)));
    }
}
