using Jaldevio.Hospitality.Contracts;

namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>Everything the setup screen needs, in the order it shows it.</summary>
public sealed record SetupSnapshot(
    IReadOnlyList<Section> Sections,
    IReadOnlyList<DiningTable> Tables);

/// <summary>A menu line and the station its chits print to.</summary>
public sealed record MenuItem(CatalogueEntry Item, Station Station);
