namespace Jaldevio.Hospitality.Core.Security;

/// <summary>
/// Predictable PINs (one repeated digit, a straight run) are the weak point of a PIN scheme, so
/// the rule is enforced where the PIN is set, not suggested afterwards.
/// </summary>
public static class PinPolicy
{
    public const int MinLength = 4;
    public const int MaxLength = 8;

    public static string? Validate(string pin)
    {
        if (string.IsNullOrEmpty(pin))
        {
            return "Enter a PIN.";
        }
        // Length is checked before the digit test, so "12a" is reported as too short.
        if (pin.Length is < MinLength or > MaxLength)
        {
            return $"A PIN is {MinLength} to {MaxLength} digits.";
        }
        // IsAsciiDigit takes only 0 to 9, not other Unicode digits, which keeps the char
        // subtraction in IsRun meaningful.
        if (!pin.All(char.IsAsciiDigit))
        {
            return "A PIN is digits only.";
        }
        if (pin.All(c => c == pin[0]))
        {
            return "That PIN is too easy to guess. Do not repeat one digit.";
        }
        // A run is an exact step of +1 or -1 through the whole PIN. "1234" and "4321" fail, while
        // "9012" passes because 0 - 9 is not 1.
        if (IsRun(pin, 1) || IsRun(pin, -1))
        {
            return "That PIN is too easy to guess. Do not use a straight run of digits.";
        }
        return null;
    }

    private static bool IsRun(string pin, int step)
    {
        for (var i = 1; i < pin.Length; i++)
        {
            if (pin[i] - pin[i - 1] != step)
            {
                return false;
            }
        }
        return true;
    }
}
