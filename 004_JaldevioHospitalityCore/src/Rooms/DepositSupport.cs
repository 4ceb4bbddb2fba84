namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>Which kinds of deposit the hotel takes.</summary>
public sealed record DepositSupport(bool NonCashDeposits, bool DepositTender, bool DepositRefunds)
{
    public static readonly DepositSupport None = new(false, false, false);
    public static readonly DepositSupport All = new(true, true, true);

    /// <summary>Whether a deposit can be taken as tender.</summary>
    public bool CanTake => DepositTender;
}
