/*
 * Keeps the signed-in cashier in memory; Role is parsed anew from that record on each read.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Staff;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>Holds who is at this till right now.</summary>
public sealed class TillSession
{
    public CashierRecord? Person { get; private set; }
    /// <summary>
    /// With nobody signed in, Role is the enum's default value.
    /// </summary>
    public TillRole Role => Person is null ? default : TillRoles.Parse(Person.Role);

    public void SignIn(CashierRecord person) => Person = person;
    public void SignOut() => Person = null;
}
