using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jaldevio.Hospitality.App.ViewModels;

/// One reason button. Picking it hands it to the owner, which marks the
/// chosen reason as selected.
public sealed partial class ReasonChoice : ObservableObject
{
    /// <summary>
    /// The owner decides selection; this button never sets IsSelected itself.
    /// </summary>
    private readonly Action<ReasonChoice> _picked;

    public ReasonChoice(string text, Action<ReasonChoice> picked)
    {
        Text = text;
        _picked = picked;
    }

    public string Text { get; }

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Hands itself back so the owner can clear the previous choice and mark this one.
    /// </summary>
    [RelayCommand]
    private void Pick() => _picked(this);
}
