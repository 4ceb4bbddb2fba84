using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// Read-only row for the shop-display product board. Wrapping keeps WPF binding
/// simple and avoids CatalogueEntry needing UI concerns.
/// </summary>
public sealed record ProductRow(CatalogueEntry Entry, string PriceText, string StockText, bool Low)
{
    public string Name => Entry.Name;
    public string Sku => Entry.Sku;
    public string Unit => Entry.RetailUnit;

    // Stock and "Low" are separate states. An item can be out of stock without
    // being "Low" (Low means > 0 but at/under the reorder point). Keeping them
    // independent keeps the wording and colour honest: 0 left shows "OUT OF
    // STOCK" in the red state, not "Low: 0" in the amber one.
    public bool IsOut => Entry.OnHand is { } h && h <= 0;

    /// <summary>
    /// An untracked item yields an empty line here, so HasStockLine is false and the row shows no
    /// stock text.
    /// </summary>
    public string StockLine => Entry.OnHand is null
        ? ""
        : IsOut ? "Out of stock" : Low ? $"Low: {StockText}" : $"{StockText} in stock";

    // Stock column text; items whose stock is not tracked say so.
    public string StockCell => Entry.OnHand is null ? "Not tracked" : StockLine;

    public bool HasStockLine => StockLine.Length > 0;

    // Colour key for the stock figure. Three states, not two, so an item
    // that is out of stock renders red rather than the same amber as "low".
    public string StockKey => Entry.OnHand is null ? "Unknown" : IsOut ? "Out" : Low ? "Low" : "Ok";

    // "0 Unit" / "0 Pieces" both read the same, and the empty string the
    // catalogue falls back to is no better. Suppress the word any of those
    // generics becomes and show the bare number.
    private static readonly string[] GenericUnits = ["", "Unit", "Units", "Piece", "Pieces", "Each", "Item", "Items"];

    public static ProductRow From(CatalogueEntry e)
    {
        // A generic or blank unit shows only the number, so "3 Pieces" becomes "3" while "3 kg"
        // keeps its unit; the unit is trimmed and compared ignoring case.
        var stock = e.OnHand is { } h
            ? MoneyText.Quantity(h) + (GenericUnits.Contains((e.RetailUnit ?? "").Trim(), StringComparer.OrdinalIgnoreCase) ? "" : " " + e.RetailUnit)
            : "";

        // The price is converted to minor units before formatting, so the board and the cart go
        // through the same MoneyText.Format path.
        return new ProductRow(e, MoneyText.Format(MinorUnits.ToMinor(e.Price)), stock, e.LowStock);
    }
}

/// <summary>
/// One cart line as the till sees it.
/// </summary>
public sealed class CartRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private System.Action<Guid, string> commitQuantity;
    private string _quantityText;

    public CartRow(CartLine line, System.Action<Guid, string> commitQuantity)
    {
        this.commitQuantity = commitQuantity;
        LineId = line.LineId;
        Name = line.Name;
        UnitText = string.Concat(MoneyText.Format(line.UnitPriceMinor), " / ", line.Unit);
        TotalText = MoneyText.Format(line.NetMinor);
        HasDiscount = line.DiscountPercent > 0;
        DiscountText = line.DiscountPercent > 0 ? $"-{line.DiscountPercent:0.##}%  (-{MoneyText.Format(line.DiscountMinor)})" : "";
        // The backing field is set directly, so building a row never calls the commit callback.
        _quantityText = MoneyText.Quantity(line.Quantity);
    }

    public Guid LineId { get; }
    public string Name { get; }
    public string UnitText { get; }
    public string TotalText { get; }
    public bool HasDiscount { get; }
    public string DiscountText { get; }

    // Two-way target for the cart's quantity column; every changed value is
    // handed to the commit callback.
    public string QuantityText
    {
        get => _quantityText;
        set
        {
            // The callback fires only when the text actually changes; typing the same value again
            // does not commit it.
            if (SetProperty(ref _quantityText, value))
            {
                // Every changed value is passed on as raw text, including partial or empty input,
                // and the callback decides how to handle it.
                commitQuantity(LineId, value);
            }
        }
    }
}
