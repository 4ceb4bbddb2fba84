namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>What the shift panel is doing — opening, working, or closing today's shift.</summary>
public enum ShiftStage
{
    /// <summary>
    /// The first member, so an unset ShiftStage means no shift panel work.
    /// </summary>
    None,
    Open,
    Movement,
    /// <summary>Blind close — count only, until the drawer agrees. Variance waits for a manager.</summary>
    Close,
    /// <summary>Aprop short close — the short is put on the floor and waited out.</summary>
    Closed,
    /// <summary>A manager closing someone else's drawer. Sees the figure.</summary>
    Closes
}
