namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>What the folio panel is doing — adding charges or settling.</summary>
public enum FolioStage
{
    /// <summary>
    /// The first member, so an unset FolioStage reads as the board.
    /// </summary>
    Board,
    Extra,
    Reverse,
    Pay,
    /// <summary>
    /// Follows Pay in the settling flow.
    /// </summary>
    Done,
    /// <summary>Write off balance.</summary>
    WriteOff
}
