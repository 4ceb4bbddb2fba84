namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>One settled tender line on a receipt's payment breakdown.</summary>
public sealed record PaymentRow(int Index, string Label, string AmountText);
