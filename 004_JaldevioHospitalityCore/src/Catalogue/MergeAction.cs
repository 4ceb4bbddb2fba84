namespace Jaldevio.Hospitality.Core.Catalogue;

/// <summary>
/// What the POS catalogue sync does with a row that changed or vanished on the server.
/// Never Delete — doctrine 093 d3: a misfire must be recoverable at the till.
/// </summary>
public enum MergeAction
{
    /// <summary>
    /// Values are fixed numbers so stored or sent actions keep their meaning if members are
    /// reordered.
    /// </summary>
    Store = 0,     // upsert the incoming by id
    SwitchOff = 1, // set Active=false — sales history keeps its name and price
    Ignore = 2,    // closed-world gate refused it
}
