using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// One sold line of the return dialog, with the quantity being returned
/// beside it and what that means for the refund.
public sealed partial class ReturnPickRow : ObservableObject
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly Action _changed;

    public ReturnPickRow(ReturnableLine line, Action changed)
    {
        Line = line;
        _changed = changed;
        Name = line.Line.Name;
        SoldText = "Sold " + MoneyText.Quantity(line.Line.Quantity) +
                   " at " + MoneyText.Format(line.Line.UnitPriceMinor) +
                   (line.Line.DiscountMinor > 0
                       ? $" (discount {line.Line.DiscountPercent:0.##}%)"
                       : "");
        // Three cases: nothing returned yet, partly returned, or fully returned and no longer
        // returnable.
        LeftText = line.CanReturn
            ? (line.ReturnedQuantity > 0m
                ? MoneyText.Quantity(line.RemainingQuantity) + " left to return (" +
                  MoneyText.Quantity(line.ReturnedQuantity) + " already returned)"
                : MoneyText.Quantity(line.RemainingQuantity) + " can be returned")
            : "All of this has already been returned";
    }

    public ReturnableLine Line { get; }

    public string Name { get; }

    public string SoldText { get; }

    public string LeftText { get; }

    public bool CanReturn => Line.CanReturn;

    [ObservableProperty]
    private string _quantityText = "0";

    [ObservableProperty]
    private string _refundText = "";

    [ObservableProperty]
    private bool _hasProblem;

    /// Null while the box holds something a number cannot be made of.
    public decimal? Quantity =>
        string.IsNullOrWhiteSpace(QuantityText) ? 0m :
        decimal.TryParse(QuantityText.Trim(), NumberStyles.Number, Inv, out decimal n) ? n : null;

    public void TakeAll() => QuantityText = MoneyText.Quantity(Line.RemainingQuantity);

    public void TakeNone() => QuantityText = "0";

    /// <summary>
    /// Every keystroke tells the owner, which is expected to call Refresh on the rows and sum them.
    /// </summary>
    partial void OnQuantityTextChanged(string value) => _changed();

    /// What this line refunds right now, for the list's running total. Zero
    /// while the box holds something that is not a number or that no price
    /// can be built from.
    public long Refresh()
    {
        decimal? quantity = Quantity;
        // Negative quantities are treated like unreadable text.
        if (quantity is null || quantity < 0m)
        {
            RefundText = "Type a number";
            HasProblem = true;
            return 0;
        }
        if (quantity == 0m)
        {
            RefundText = "";
            HasProblem = false;
            return 0;
        }
        // A null price means the quantity exceeds what remains or the line cannot be returned; the
        // message says which.
        ReturnLineRecord? line = ReturnRules.Price(Line, quantity.Value);
        if (line is null)
        {
            RefundText = Line.CanReturn
                ? "At most " + MoneyText.Quantity(Line.RemainingQuantity)
                : "Already returned";
            HasProblem = true;
            return 0;
        }
        RefundText = "Refund " + MoneyText.Format(line.NetMinor);
        HasProblem = false;
        // Returns minor units, e.g. 150 for 1.50, so the running total stays an exact integer sum.
        return line.NetMinor;
    }
}
