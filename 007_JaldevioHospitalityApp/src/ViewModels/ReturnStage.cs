namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>What the returns panel is doing — finding a sale, then picking what came back.</summary>
public enum ReturnStage
{
    /// <summary>
    /// The first member, so an unset ReturnStage means no return is in progress.
    /// </summary>
    None,
    /// <summary>Asking which till the sale is on — a manager returns from any till.</summary>
    Find,
    Choose,
    Done
}
