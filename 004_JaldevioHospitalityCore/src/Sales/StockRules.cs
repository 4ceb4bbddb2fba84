namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>
/// Folding this device's own unsynced sales and returns over the location's last
/// synced advice, so the count being taken reads truthfully before the sale syncs.
/// </summary>
public static class StockRules
{
    /// <summary>On-hand count: the location's last-synced advice less this device's own
    /// unsynced sales, plus its unsynced returns.</summary>
    public static decimal Adjusted(decimal advice, decimal soldNotYetPosted, decimal returnedNotYetPosted) =>
        advice - soldNotYetPosted + returnedNotYetPosted;

    /// <summary>
    /// Should an ACCEPTED close's counts feed the advice published at
    /// <paramref name="adviceAt"/>? Only if the close is itself eligible
    /// (<paramref name="closeAccepted"/>) and happened no later than that advice was
    /// published. A close at exactly the advice moment counts.
    /// </summary>
    public static bool InAdvice(bool closeAccepted, DateTimeOffset acceptedAt, DateTimeOffset adviceAt) =>
        closeAccepted && acceptedAt <= adviceAt;
}
