using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.Core.Security;

namespace Jaldevio.Hospitality.App.ViewModels;

/// A PIN typed on-screen: digits arrive as a count that renders as dots,
/// never as the digits themselves.
public sealed partial class PinEntry : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Dots))]
    private string _digits = "";

    public string Dots => new('●', Digits.Length);

    [RelayCommand]
    private void Digit(string d)
    {
        // Accepts one ASCII digit per call and at most 8 in total; anything else is ignored
        // silently.
        if (!string.IsNullOrEmpty(d) && d.Length == 1 && char.IsAsciiDigit(d[0]) && Digits.Length < PinPolicy.MaxLength)
            Digits += d;
    }

    [RelayCommand]
    private void Backspace()
    {
        // Guard keeps the range slice from failing on an empty PIN.
        if (Digits.Length > 0)
            Digits = Digits[..^1];
    }

    [RelayCommand]
    public void Clear() => Digits = "";
}
