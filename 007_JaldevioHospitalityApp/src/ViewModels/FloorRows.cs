using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// Row types for the floor view — immutable so the UI can rebind the
/// whole collection each tick without worrying about identity.
/// </summary>
/// <param name="TableId">The table on the floor plan.</param>
/// <param name="Name">Its name.</param>
/// <param name="Section">The section it is in.</param>
/// <param name="StateKey">The name of the table's state.</param>
/// <param name="StateText">Human label for the badge.</param>
/// <param name="SeatsText">"4 seats".</param>
/// <param name="TotalText">The running total, or empty.</param>
/// <param name="Meta">Guests, waiter and how long the bill has stood — the line under the headline.</param>
/// <param name="HasOrder">True if an order stands here.</param>
/// <param name="OrderId">The order behind <see cref="TotalText"/>; null when free.</param>
public sealed record TileRow(
    Guid TableId,
    string Name,
    string Section,
    string StateKey,
    string StateText,
    string SeatsText,
    string TotalText,
    string Meta,
    bool HasOrder,
    Guid? OrderId)
{
    /// <summary>Project a served tile into a row, judging age against <paramref name="now"/>.</summary>
    public static TileRow From(TableTile t, DateTimeOffset now)
    {
        var stateKey = t.State.ToString();
        // Any state other than Free or BillAsked is labelled "Busy", while StateKey still carries
        // the exact enum name for styling.
        var stateText = t.State switch
        {
            TableState.Free => "Free",
            TableState.Billed => "Bill asked",
            _ => "Busy",
        };
        // Singular only for exactly one seat; zero reads "0 seats".
        var seats = t.Table.Seats == 1 ? "1 seat" : $"{t.Table.Seats} seats";
        // A tile with no order keeps an empty total and uses the section name as its meta line;
        // OrderId stays null so FocusId falls back to the table id.
        if (t.Order is null)
            return new TileRow(t.Table.TableId, t.Table.Name, t.SectionName, stateKey, stateText,
                seats, "", t.SectionName, false, null);

        // A cover count of zero or below drops the guest part entirely, so the meta line starts
        // with the waiter; otherwise the separator belongs to this piece so it vanishes with it.
        var covers = t.Order.Covers > 0
            ? t.Order.Covers == 1 ? "1 guest  ·  " : $"{t.Order.Covers} guests  ·  "
            : "";
        return new TileRow(t.Table.TableId, t.Table.Name, t.SectionName, stateKey, stateText,
            seats, MoneyText.Format(t.Order.OwingMinor),
            $"{covers}{t.Order.WaiterName}  ·  {Since(t.Order.OpenedAt, now)}",
            true, t.Order.OrderId);
    }

    /// <summary>The order's id, or the table's own id when the table is free.</summary>
    public Guid FocusId => OrderId ?? TableId;

    /// <summary>
    /// How long an open bill has been standing, relative to <paramref name="now"/>.
    /// </summary>
    public static string Since(DateTimeOffset opened, DateTimeOffset now)
    {
        // A negative age, as when the opened time is ahead of now, falls under the one-minute
        // check and reads "just now".
        var age = now - opened;
        if (age < TimeSpan.FromMinutes(1)) return "just now";
        // Under an hour shows whole minutes only; from an hour on, hours are truncated and the
        // minute part is the remainder, zero-padded, so 135 minutes reads "2 h 15 min" and 59.9
        // minutes reads "59 min".
        return age.TotalHours < 1
            ? $"{(int)age.TotalMinutes} min"
            : $"{(int)age.TotalHours} h {age.Minutes:00} min";
    }
}

/// <summary>One row in the picked table's orders drawer.</summary>
/// <param name="OrderId">The open order.</param>
/// <param name="Label">Guest name, when one was taken.</param>
/// <param name="Meta">Order number, waiter and how long the bill has stood.</param>
/// <param name="TotalText">This bill's running total.</param>
/// <param name="StateText">"Open" or "Bill asked".</param>
/// <param name="IsBilled">True once the guest has asked for it.</param>
public sealed record TabRow(
    Guid OrderId,
    string Label,
    string Meta,
    string TotalText,
    string StateText,
    bool IsBilled)
{
    /// <summary>Project an order card into a drawer row.</summary>
    public static TabRow From(OrderCard c, DateTimeOffset now) => new(
        c.OrderId,
        c.Label,
        $"#{c.Number}  ·  {c.WaiterName}  ·  {TileRow.Since(c.OpenedAt, now)}",
        MoneyText.Format(c.OwingMinor),
        c.Status == OrderStatus.Billed ? "Bill asked" : "Open",
        c.Status == OrderStatus.Billed);
}

/// <summary>A single chip in the filter strip.</summary>
/// <param name="Key">Stable id of the chip.</param>
/// <param name="Text">Label shown on the chip.</param>
/// <param name="IsOn">Whether the chip is currently selected.</param>
public sealed record ChipRow(string Key, string Text, bool IsOn);
