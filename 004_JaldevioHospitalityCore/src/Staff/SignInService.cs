using Jaldevio.Hospitality.Core.Security;

namespace Jaldevio.Hospitality.Core.Staff;

/// <summary>
/// Accountable sign-in: the PIN is the person's own, and their role comes from the till's person
/// list. Every sign-in, approval and failed attempt is written to the audit log against that person.
///
/// Rules:
/// • An inactive person cannot sign in (deactivate staff to stop their PIN).
/// • A person without a PIN cannot sign in.
/// • Too many wrong PINs locks the person for a while.
///
/// Where the person list comes from is <see cref="ICashierStore"/>'s business.
/// </summary>
public sealed class SignInService
{
    private readonly ICashierStore _people;
    private readonly IAuditLog _audit;
    private readonly TimeProvider _clock;

    public SignInService(ICashierStore people, IAuditLog audit, TimeProvider clock)
    {
        _people = people; _audit = audit; _clock = clock;
    }

    /// <summary>
    /// Approve an override as ANOTHER person (manager-on-duty model): validates that person's PIN
    /// (which carries their own role) without opening a shift for them.
    /// </summary>
    public async Task<SignInResult> ApproveAsync(Guid approverId, string pin, CancellationToken ct = default)
    {
        var approver = await _people.GetAsync(approverId, ct);
        // A missing or inactive approver skips the role check and goes through the normal checks,
        // so the result names the real reason instead of NotAllowed.
        if (approver is null || !approver.IsActive)
            return await SignInAsync(approverId, pin, ct, approval: true); // normal checks

        // Role is checked before the PIN, so a cashier's PIN is never verified here and a cashier
        // earns no failed-attempt count by trying to approve.
        if (!TillRoles.CanApproveOverrides(TillRoles.Parse(approver.Role)))
            return new SignInResult(SignInStatus.NotAllowed, approver);

        return await SignInAsync(approverId, pin, ct, approval: true);
    }

    /// <summary>An approval is not recorded as a sign-in, so the signed-in operator stays on.</summary>
    public async Task<SignInResult> SignInAsync(Guid userId, string pin, CancellationToken ct, bool approval = false)
    {
        var person = await _people.GetAsync(userId, ct);
        // Unknown people return before any lockout state is touched, so there is no record to
        // count failures against.
        if (person is null)
            return new SignInResult(SignInStatus.UnknownPerson, null);
        if (!person.IsActive)
            return new SignInResult(SignInStatus.Inactive, person);
        if (!person.HasPin)
            return new SignInResult(SignInStatus.NoPin, person);     // cannot sign in until a PIN is set

        var now = _clock.GetUtcNow();
        // Lockout is checked before the hash is read, so while locked even the correct PIN is
        // refused.
        var state = new LockoutState(person.FailedPinCount, person.LockedUntil);
        if (PinLockout.IsLocked(state, now))
            return new SignInResult(SignInStatus.Locked, person, LockedFor: PinLockout.Remaining(state, now));

        var stored = await _people.GetPinHashAsync(userId, ct);
        if (PinHasher.Verify(pin, stored))
        {
            // Correct — rehash if the stored hash needs it, otherwise clear the lockout.
            if (PinHasher.NeedsRehash(stored))
                await _people.SetPinAsync(userId, PinHasher.Hash(pin), ct);
            else
                await _people.SaveLockoutAsync(userId, failedCount: 0, lockedUntil: null, ct);

            // Approvals skip RecordSignInAsync so the operator already signed in stays the
            // recorded one.
            if (!approval)
                await _people.RecordSignInAsync(userId, now, ct);

            await _audit.WriteAsync(approval ? "approval" : "signin", userId, person.DisplayName, now, ct);
            return new SignInResult(SignInStatus.Ok, person);
        }

        // The failure is saved before the reply, and the lock is checked again on the new state,
        // so the attempt that reaches the limit is reported as Locked, not WrongPin.
        var next = PinLockout.OnFailure(state, now);
        await _people.SaveLockoutAsync(userId, next.FailedCount, next.LockedUntil, ct);
        await _audit.WriteAsync("signin_failed", userId, $"{person.DisplayName}: wrong PIN ({next.FailedCount})", now, ct);

        return PinLockout.IsLocked(next, now)
            ? new SignInResult(SignInStatus.Locked, person, LockedFor: PinLockout.Remaining(next, now))
            : new SignInResult(SignInStatus.WrongPin, person, TriesLeft: PinLockout.TriesLeft(next));
    }

    // ---- First-time PIN set (no PIN yet) ----------------------------------------------------

    /// <summary>
    /// A brand-new install has no manager PIN, which would lock everyone out of Set PIN — so
    /// while no manager on the till's roster has a PIN, a manager may set theirs without one.
    /// Once a manager has a PIN, every change re-authenticates.
    /// </summary>
    public async Task<bool> CanBootstrapAsync(Guid userId, CancellationToken ct = default)
    {
        // Inactive people are included, so an inactive manager who has a PIN still closes the
        // bootstrap path.
        var roster = await _people.ListAsync(includeInactive: true, ct);
        var target = roster.FirstOrDefault(p => p.UserId == userId);
        if (target is null) return false;
        // Only a Manager can bootstrap; anyone else always gets false.
        if (TillRoles.Parse(target.Role) != TillRole.Manager) return false;
        return !roster.Any(p => TillRoles.Parse(p.Role) == TillRole.Manager && p.HasPin);
    }

    /// <summary>
    /// Set or change a person's PIN. With <paramref name="actorUserId"/> set (signed in), the
    /// actor must be able to manage staff PINs (a manager). Without an actor, only the
    /// first-time bootstrap path is allowed (<see cref="CanBootstrapAsync"/>).
    /// </summary>
    public async Task<SetPinResult> SetPinAsync(
        Guid? actorUserId, Guid targetUserId, string pin, CancellationToken ct = default)
    {
        var target = await _people.GetAsync(targetUserId, ct);
        // Inactive targets are reported as UnknownPerson, the same as people not on the list.
        if (target is null || !target.IsActive)
            return new SetPinResult(SetPinStatus.UnknownPerson, "That person is not on this till's list.");

        // The PIN rules are checked before permission, so a bad PIN is rejected even for someone
        // who may not set it.
        var problem = PinPolicy.Validate(pin);
        if (problem is not null)
            return new SetPinResult(SetPinStatus.Invalid, problem);

        if (actorUserId is { } actorId)
        {
            var actor = await _people.GetAsync(actorId, ct);
            if (actor is null || !actor.IsActive || !TillRoles.CanManageStaffPins(TillRoles.Parse(actor.Role)))
                return new SetPinResult(SetPinStatus.NotAllowed, "Ask a manager to set your PIN.");
        }
        else if (!await CanBootstrapAsync(targetUserId, ct))
        {
            return new SetPinResult(SetPinStatus.NotAllowed, "Ask a manager to set your PIN.");
        }

        await _people.SetPinAsync(targetUserId, PinHasher.Hash(pin), ct);
        // On bootstrap the target is logged as the actor, since nobody else is signed in.
        await _audit.WriteAsync(actorUserId is null ? "pin_first" : "pin_set",
            actorUserId ?? targetUserId, $"PIN set for {target.DisplayName}", _clock.GetUtcNow(), ct);
        return new SetPinResult(SetPinStatus.Ok);
    }
}
