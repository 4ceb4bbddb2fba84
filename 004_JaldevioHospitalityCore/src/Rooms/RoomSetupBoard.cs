using System.Collections.Generic;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>Everything the Rooms area shows at once.</summary>
public sealed record RoomSetupBoard(
    IReadOnlyList<RoomType> Types,
    IReadOnlyList<Room> Rooms,
    IReadOnlyList<RatePlan> Plans,
    IReadOnlyDictionary<Guid, CatalogueEntry> Items);
