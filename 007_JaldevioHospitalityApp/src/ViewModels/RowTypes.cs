using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>A line in the basket as the bar sees it.</summary>
public sealed record OrderLineRow(
    Guid LineId,
    string Name,
    string QuantityText,
    string TotalText,
    string StatusText,
    string Note,
    bool IsPending,
    bool IsSent,
    bool IsVoided,
    bool IsPaid,
    bool CanDiscount = false,
    decimal DiscountPercent = 0,
    string DiscountText = "",
    int Seat = 0)
{
    /// <summary>
    /// Empty for seat 0 or negative; HasSeat uses the same boundary, so the two always agree.
    /// </summary>
    public string SeatText => Seat <= 0 ? "" : $"Seat {Seat}";
    public bool HasSeat => Seat > 0;
    /// <summary>
    /// A discount counts as present only when its text is non-empty, whatever DiscountPercent
    /// holds.
    /// </summary>
    public bool HasDiscount => DiscountText.Length > 0;
}

public sealed record RoomGuestRow(Guid FolioId, string RoomText, string GuestName, string DetailText)
{
    public static RoomGuestRow From(FolioCard c) => new(
        c.FolioId,
        $"Room {c.RoomNumber}",
        c.GuestName,
        $"Leaves {c.Departure:ddd d MMM}  ·  folio so far {MoneyText.Format(c.TotalMinor)}");
}

/// <summary>
/// One choosable line when splitting a check. Also carries who it belongs to, because
/// splitting by seat is one click instead of one tick per line.
/// </summary>
public sealed partial class SplitItemRow : ObservableObject
{
    private readonly Action _changed;

    public SplitItemRow(OrderLine line, Action changed)
    {
        _changed = changed;
        LineId = line.LineId;
        Name = line.Name;
        QuantityText = MoneyText.Quantity(line.Quantity);
        TotalText = MoneyText.Format(line.NetMinor);
        // A null note becomes empty so bindings never see null.
        Note = line.Note ?? "";
        Seat = line.Seat;
        // Seat 0 or below means the line is not tied to anyone, shown as "Shared" here, while
        // OrderLineRow shows nothing for the same case.
        SeatText = line.Seat > 0 ? $"Seat {line.Seat}" : "Shared";
        IsOnHouse = line.IsComp;
    }

    public Guid LineId { get; }
    public string Name { get; }
    public string QuantityText { get; }
    public string TotalText { get; }
    public string Note { get; }
    public int Seat { get; }
    public string SeatText { get; }

    /// <summary>A complimentary line. Splitting by seat must keep this tag, or hospitality in the cash-up is wrong.</summary>
    public bool IsOnHouse { get; }

    [ObservableProperty] private bool _isChosen;

    /// <summary>
    /// Runs the owner's callback on every tick or untick, so the split view can recompute totals;
    /// the generator only calls this when the value actually changes, so setting the same value
    /// twice does not fire it.
    /// </summary>
    partial void OnIsChosenChanged(bool value) => _changed();
}

/// <summary>A seat choice, including the "nobody's seat" one.</summary>
public sealed record SeatPickRow(int Seat, string Text);

public sealed record Choice<T>(T Value, string Label);
