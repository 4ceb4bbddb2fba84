using System.Text.Json;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Printing;

/// <summary>What goes on the receipt itself.</summary>
public sealed record ReceiptSettings(
    string BusinessName = "",
    string Address = "",
    string Phone = "",
    string TaxNumber = "",
    string Footer = "Thank you for visiting us.",
    bool ShowVat = true)
{
    /// <summary>
    /// Empty or unreadable JSON gives the defaults, including the standard footer and VAT shown.
    /// </summary>
    public static ReceiptSettings FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<ReceiptSettings>(json) ?? new(); }
        catch (JsonException) { return new(); } // bad settings must not stop a sale printing
    }
    public static string ToJson(ReceiptSettings s) => JsonSerializer.Serialize(s);
}
