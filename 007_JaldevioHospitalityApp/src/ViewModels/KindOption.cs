using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>One selectable printer-kind option with its title and help text.</summary>
public sealed record KindOption(PrinterKind Kind, string Title, string Help);
