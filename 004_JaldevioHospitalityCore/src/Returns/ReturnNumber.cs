namespace Jaldevio.Hospitality.Core.Returns;

/// <summary>Return-note numbers — the <c>-R</c> arm of the device's own receipt numbering.</summary>
public static class ReturnNumber
{
    /// <summary>
    /// D6 pads to six digits: sequence 42 gives "PREFIX-R000042", and longer sequences simply grow.
    /// </summary>
    public static string Format(string devicePrefix, long sequence) => $"{devicePrefix}-R{sequence:D6}";
}
