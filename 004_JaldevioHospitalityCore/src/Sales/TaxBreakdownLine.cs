using Jaldevio.Contracts.Domain;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>One VAT slice of what was sold: gross, plus the VAT included in it.</summary>
public sealed record TaxBreakdownLine(TaxClassification TaxClass, long GrossMinor, long VatMinor);
