namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>The floor setup: its sections and its tables.</summary>
public sealed record SetupSnapshot(
    IReadOnlyList<Section> Sections,
    IReadOnlyList<DiningTable> Tables);

/// <summary>One item of the menu, as the desk sees it, with its station.</summary>
public sealed record MenuItem(CatalogueEntry Item, Station Station);
