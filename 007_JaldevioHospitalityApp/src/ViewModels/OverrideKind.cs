namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>What a manager override is about to do.</summary>
public enum OverrideKind
{
    /// <summary>
    /// The first member, so an unset OverrideKind reads as VoidLine; set it before asking a
    /// manager.
    /// </summary>
    VoidLine,
    CompLine,
    CancelOrder,
    /// <summary>Write off an account balance short of the drawer.</summary>
    WriteOff
}
