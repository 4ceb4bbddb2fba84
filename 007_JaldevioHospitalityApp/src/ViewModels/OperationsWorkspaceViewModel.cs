namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>Money movement row.</summary>
public sealed record MovementRow(string Label, string AmountText, string Note, bool MoneyIn);

/// <summary>Till status row.</summary>
public sealed record CloseRow(Guid Id, string ShiftId, string StatusText, string Detail, bool IsPending, bool NeedsAttention);
