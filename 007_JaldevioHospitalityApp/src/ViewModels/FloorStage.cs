namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>What the floor panel is doing — shopping/paying an order, or making one green table.</summary>
public enum FloorStage
{
    /// <summary>
    /// The first member, so it is the default value of an unset FloorStage: the panel starts on the
    /// board.
    /// </summary>
    Board,
    /// <summary>Starting a tab — pick a table, then a label. Auto-approved.</summary>
    NewTab,
    /// <summary>Starting a tab whose sale is held — the manager approves, with a reason.</summary>
    Approve,
    /// <summary>Paying an order — pick one or more methods, up to "Done".</summary>
    Pay,
    /// <summary>
    /// The stage that "Pay" runs up to, once one or more methods cover the order.
    /// </summary>
    Done,
    Note,
    /// <summary>Price an order <i>down</i> — a manager or the owner only.</summary>
    Discount,
    /// <summary>Open the customer tax invoice for an order.</summary>
    Bill,
    /// <summary>Charge an order's subtotal to a house room.</summary>
    Room,
    /// <summary>Split an order by seat.</summary>
    Split,
    /// <summary>Fork a made order's paid lines onto a table that is already green.</summary>
    Move
}
