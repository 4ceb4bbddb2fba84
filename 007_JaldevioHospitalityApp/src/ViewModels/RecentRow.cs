namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>One receipt in the "recent sales" list.</summary>
public sealed record RecentRow(
    string ReceiptNo,
    string TimeText,
    string Cashier,
    string TotalText,
    bool Voided = false)
{
    /// <summary>
    /// A sale that is not voided shows no status text.
    /// </summary>
    public string StatusText => Voided ? "VOIDED" : "";
}
