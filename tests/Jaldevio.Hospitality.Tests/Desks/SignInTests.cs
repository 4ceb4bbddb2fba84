/*
 * Checks PIN sign-in against a real test database that holds a three-person roster. A manager with
 * no PIN can bootstrap one. Wrong PINs count down the tries left and then lock the person out
 * until the fake clock moves on. A manager can set other people's PINs, and an override approval
 * depends on the approver's role. Each test builds its own database through RosterAsync, so only
 * the fixed person ids are shared between tests.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Tests.Support;
using Microsoft.Extensions.Time.Testing;

namespace Jaldevio.Hospitality.Tests.Desks;

public class SignInTests
{
    /// <summary>
    /// The ids are made once and reused by every test, but each test gets a fresh database, so
    /// PINs, tries and lockouts never carry from one test to the next.
    /// </summary>
    static readonly (Guid Mary, Guid Sue, Guid Sam) People = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

    /// <summary>The roster as the sync applies it: Mary manages, Sue supervises, Sam is a cashier.</summary>
    static async Task<TestDatabase> RosterAsync()
    {
        // The fake clock moves only when a test advances it. It is handed to TestDatabase, so the
        // services there read the same clock, and the lockout test can fetch it back as
        // TimeProvider and advance it.
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero));
        var till = new TestDatabase(time: clock);
        // Roles go in as plain strings, as the sync delivers them, and the roster is stamped with
        // the fake clock's current time.
        await till.Get<ICashierStore>().ApplyRosterAsync(
            [new(People.Mary, "Mary", "manager"), new(People.Sue, "Sue", "supervisor"), new(People.Sam, "Sam", "cashier")],
            clock.GetUtcNow(), default);
        return till;
    }

    [Fact]
    public async Task The_first_manager_sets_a_pin_and_signs_in_with_it()
    {
        using var till = await RosterAsync();
        var signIn = till.Get<SignInService>();
        // A cashier cannot bootstrap. The manager can while she has no PIN, and signing in before
        // any PIN exists reports NoPin rather than WrongPin.
        Assert.False(await signIn.CanBootstrapAsync(People.Sam));
        Assert.True(await signIn.CanBootstrapAsync(People.Mary));
        Assert.Equal(SignInStatus.NoPin, (await signIn.SignInAsync(People.Mary, "2580", default)).Status);

        // The actor and the target are the same person here, which is the bootstrap path.
        Assert.Equal(SetPinStatus.Ok, (await signIn.SetPinAsync(People.Mary, People.Mary, "2580")).Status);

        // Once Mary has a PIN, she can no longer bootstrap.
        Assert.False(await signIn.CanBootstrapAsync(People.Mary));
        var result = await signIn.SignInAsync(People.Mary, "2580", default);
        Assert.Equal((SignInStatus.Ok, "Mary"), (result.Status, result.Person!.DisplayName));
        // A successful sign-in is also written to the cashier store as LastSignInAt.
        Assert.NotNull((await till.Get<ICashierStore>().GetAsync(People.Mary, default))!.LastSignInAt);
    }

    [Fact]
    public async Task Wrong_pins_lock_the_person_out_for_a_while()
    {
        using var till = await RosterAsync();
        var signIn = till.Get<SignInService>();
        await signIn.SetPinAsync(People.Mary, People.Mary, "2580");

        var wrong = await signIn.SignInAsync(People.Mary, "1111", default);
        // One wrong try leaves 4, so five wrong PINs in all lock her out: this one plus the four
        // in the loop. After that, even the right PIN returns Locked.
        Assert.Equal((SignInStatus.WrongPin, 4), (wrong.Status, wrong.TriesLeft));
        for (var i = 0; i < 4; i++) await signIn.SignInAsync(People.Mary, "1111", default);
        Assert.Equal(SignInStatus.Locked, (await signIn.SignInAsync(People.Mary, "2580", default)).Status);

        ((FakeTimeProvider)till.Get<TimeProvider>()).Advance(TimeSpan.FromMinutes(5));
        // After the clock is advanced by five minutes, the right PIN works again, so the lockout
        // lasts no more than five minutes.
        Assert.Equal(SignInStatus.Ok, (await signIn.SignInAsync(People.Mary, "2580", default)).Status);
    }

    [Fact]
    public async Task A_manager_sets_anothers_pin_and_a_supervisor_approves_an_override()
    {
        using var till = await RosterAsync();
        var signIn = till.Get<SignInService>();
        await signIn.SetPinAsync(People.Mary, People.Mary, "2580");

        // Once the manager has her own PIN, she can set a supervisor's PIN and a cashier's PIN. A
        // cashier trying to set the supervisor's PIN is refused with NotAllowed.
        Assert.Equal(SetPinStatus.Ok, (await signIn.SetPinAsync(People.Mary, People.Sue, "1357")).Status);
        Assert.Equal(SetPinStatus.Ok, (await signIn.SetPinAsync(People.Mary, People.Sam, "2468")).Status);
        Assert.Equal(SetPinStatus.NotAllowed, (await signIn.SetPinAsync(People.Sam, People.Sue, "3579")).Status);

        // Approval checks both the PIN and the role. The supervisor's right PIN passes and a wrong
        // one gives WrongPin. The cashier gets NotAllowed even with her correct PIN, 2468.
        Assert.Equal(SignInStatus.Ok, (await signIn.ApproveAsync(People.Sue, "1357")).Status);
        Assert.Equal(SignInStatus.WrongPin, (await signIn.ApproveAsync(People.Sue, "3579")).Status);
        Assert.Equal(SignInStatus.NotAllowed, (await signIn.ApproveAsync(People.Sam, "2468")).Status);
        // An approval does not count as a sign-in, so the supervisor's LastSignInAt stays null.
        Assert.Null((await till.Get<ICashierStore>().GetAsync(People.Sue, default))!.LastSignInAt);
    }
}
