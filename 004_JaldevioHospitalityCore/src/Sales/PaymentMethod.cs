namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>The till's payment methods. The wire name is the enum name, uppercase.</summary>
public enum PaymentMethod
{
    /// <summary>
    /// The wire name comes from the member name, so renaming a member changes what the server
    /// receives.
    /// </summary>
    Cash = 1,
    MobileMoney = 2,
    Card = 3,

    /// <summary>A deposit applied — it is with the business already, so no fiscal receipt line.</summary>
    Deposit = 4,
}
