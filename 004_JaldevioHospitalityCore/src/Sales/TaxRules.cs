using Jaldevio.Contracts.Domain;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>
/// Uganda VAT is 18%, and most retail line prices are VAT-inclusive — the tag is what
/// the customer pays. This helper extracts the VAT *embedded* in such a gross amount,
/// for display and for stamping a VAT-inclusive line with its VAT liability. Pure and
/// deterministic, so the register, a replayed sale and the receipt print all compute
/// the same figure.
/// </summary>
public static class TaxRules
{
    /// <summary>The standard Uganda VAT rate.</summary>
    public const decimal StandardRate = 0.18m;

    /// <summary>
    /// The VAT embedded in a VAT-inclusive <paramref name="grossMinor"/> amount at a 18%
    /// rate: gross × 18/118, rounded half-away-from-zero to whole minor units. Returns 0
    /// for anything not VAT-standard-rated (exempt, zero-rated, etc.).
    /// </summary>
    public static long VatIncluded(long grossMinor, TaxClassification taxClass)
    {
        // Every class other than standard-rated carries no embedded VAT, including any classes
        // added later.
        if (taxClass != TaxClassification.Standard) return 0;
        // Example: a gross of 11,800 gives 11,800 × 0.18 / 1.18 = 1,800 VAT. Decimal arithmetic
        // avoids binary-fraction drift, and rounding away from zero keeps negative grosses
        // symmetric with positive ones.
        return (long)Math.Round(grossMinor * StandardRate / (1 + StandardRate), MidpointRounding.AwayFromZero);
    }

    /// <summary>Human label for a tax class, for receipts and screens.</summary>
    public static string Label(TaxClassification taxClass) => taxClass switch
    {
        TaxClassification.Standard => $"Standard ({StandardRate * 100:0.##}%)",
        TaxClassification.Exempt => "Exempt",
        TaxClassification.ZeroRated => "Zero-rated",
        _ => "Other",
    };
}
