using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// A deposit the front desk takes before check-in, for a confirmed stay.
/// </summary>
public sealed record BookingDeposit
{
    /// <summary>
    /// A new deposit starts as Held, with no folio, nothing forfeited, and no reason or approver.
    /// Settle fills in the last three in one step.
    /// </summary>
    public BookingDeposit(
        Guid DepositId,
        Guid BookingId,
        PaymentMethod Method,
        long AmountMinor,
        string Provider,
        string Reference,
        DateTimeOffset TakenAt,
        Guid TakenBy,
        string ShiftId,
        DepositStatus Status = DepositStatus.Held,
        Guid? AppliedToFolioId = null,
        long ForfeitedMinor = 0,
        string? Reason = null,
        Guid? ApprovedBy = null)
    {
        this.DepositId = DepositId;
        this.BookingId = BookingId;
        this.Method = Method;
        this.AmountMinor = AmountMinor;
        this.Provider = Provider;
        this.Reference = Reference;
        this.TakenAt = TakenAt;
        this.TakenBy = TakenBy;
        this.ShiftId = ShiftId;
        this.Status = Status;
        this.AppliedToFolioId = AppliedToFolioId;
        this.ForfeitedMinor = ForfeitedMinor;
        this.Reason = Reason;
        this.ApprovedBy = ApprovedBy;
    }

    /// <summary>
    /// Amounts are in minor units, so 12500 is 125.00 in a two-decimal currency.
    /// </summary>
    public Guid DepositId { get; init; }
    public Guid BookingId { get; init; }
    public PaymentMethod Method { get; init; }
    public long AmountMinor { get; init; }
    public string Provider { get; init; }
    public string Reference { get; init; }
    public DateTimeOffset TakenAt { get; init; }
    public Guid TakenBy { get; init; }
    public string ShiftId { get; init; }
    public DepositStatus Status { get; init; }
    public Guid? AppliedToFolioId { get; init; }
    /// <summary>
    /// This is the part of AmountMinor the hotel keeps, from zero up to AmountMinor. Settle gives a
    /// Forfeited deposit a value above zero and a Refunded one zero.
    /// </summary>
    public long ForfeitedMinor { get; init; }
    public string? Reason { get; init; }
    public Guid? ApprovedBy { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional patterns line up with
    /// construction.
    /// </summary>
    public void Deconstruct(
        out Guid DepositId,
        out Guid BookingId,
        out PaymentMethod Method,
        out long AmountMinor,
        out string Provider,
        out string Reference,
        out DateTimeOffset TakenAt,
        out Guid TakenBy,
        out string ShiftId,
        out DepositStatus Status,
        out Guid? AppliedToFolioId,
        out long ForfeitedMinor,
        out string? Reason,
        out Guid? ApprovedBy)
    {
        // Every property is copied out. A property added to the record needs a matching out
        // parameter here.
        DepositId = this.DepositId;
        BookingId = this.BookingId;
        Method = this.Method;
        AmountMinor = this.AmountMinor;
        Provider = this.Provider;
        Reference = this.Reference;
        TakenAt = this.TakenAt;
        TakenBy = this.TakenBy;
        ShiftId = this.ShiftId;
        Status = this.Status;
        AppliedToFolioId = this.AppliedToFolioId;
        ForfeitedMinor = this.ForfeitedMinor;
        Reason = this.Reason;
        ApprovedBy = this.ApprovedBy;
    }
}

/// <summary>
/// A deposit's place in its life.
/// </summary>
public enum DepositStatus
{
    /// <summary>The guest's money, held by the hotel.</summary>
    Held = 0,

    /// <summary>It was returned to him, in whole.</summary>
    Refunded = 3,

    /// <summary>Given back in part, and the rest kept.</summary>
    Partial = 2,

    /// <summary>Kept, in whole or in part, when the stay did not go ahead.</summary>
    Forfeited = 4,

    // Its money came off the stay after all — at check-in, or because the stay
    // went ahead despite a cancellation. It was the guest's in the first place; it
    // owes nothing further either way.
    Applied = 1,
}
