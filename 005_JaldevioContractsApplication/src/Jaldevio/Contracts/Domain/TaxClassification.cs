namespace Jaldevio.Contracts.Domain;

/// <summary>Tax treatment of a sold item.</summary>
public enum TaxClassification
{
    /// <summary>
    /// Numbering starts at one, leaving zero as the default of an unset field rather than any real
    /// treatment.
    /// </summary>
    Standard = 1,
    Exempt = 2,
    ZeroRated = 3
}
