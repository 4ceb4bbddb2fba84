
namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>
/// Setup editing — sections, tables, and which station each menu item
/// prints to — validated against the live rows before it is written.
/// This is the thin layer the screens call; the stores do the writes.
/// </summary>
public sealed class DiningSetup
{
    private readonly IFloorStore _floor;
    private readonly IOrderStore _orders;
    private readonly ICatalogueStore _catalogue;

    /// <summary>The station an item prints to until it is moved.</summary>
    public const Station DefaultStation = Station.Kitchen;

    public DiningSetup(IFloorStore floor, IOrderStore orders, ICatalogueStore catalogue)
    { _floor = floor; _orders = orders; _catalogue = catalogue; }

    public async Task<SetupSnapshot> LoadAsync(CancellationToken ct = default)
    {
        var sections = await _floor.SectionsAsync(includeInactive: true, ct);
        var orderedSections = sections
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var tables = await _floor.TablesAsync(includeInactive: true, ct);
        return new SetupSnapshot(
            orderedSections,
            tables.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }

    // --- sections ------------------------------------------------------

    /// <summary>Returns null on success, otherwise the reason to show the person.</summary>
    public async Task<string?> SaveSectionAsync(Guid? sectionId, string name,
        int sortOrder, CancellationToken ct = default)
    {
        // All sections are read, switched-off ones too, so a new or renamed section cannot take
        // the name of one that is switched off.
        var all = await _floor.SectionsAsync(includeInactive: true, ct);
        // A section being edited may keep its own name, so it is not checked
        // against itself.
        string? problem = FloorRules.CheckSection(name,
            all.Where(s => sectionId is null || s.SectionId != sectionId).Select(s => s.Name));
        if (problem is not null) return problem;

        // A null id means a new section. An id that matches no row is refused and never saved as a
        // new section.
        var existing = sectionId is null ? null : all.FirstOrDefault(s => s.SectionId == sectionId.Value);
        if (sectionId is not null && existing is null) return "That section no longer exists.";

        // A new section starts active. An edit keeps the current active flag, because only
        // SetSectionActiveAsync changes it.
        await _floor.SaveSectionAsync(new Section(
            existing?.SectionId ?? Guid.NewGuid(), name.Trim(), sortOrder,
            existing?.IsActive ?? true), ct);
        return null;
    }

    /// <summary>A section with tables still in it cannot be switched off.</summary>
    public async Task<string?> SetSectionActiveAsync(Guid sectionId, bool active, CancellationToken ct = default)
    {
        var section = (await _floor.SectionsAsync(includeInactive: true, ct))
            .FirstOrDefault(s => s.SectionId == sectionId);
        if (section is null) return "That section no longer exists.";

        // Only tables still in use block this. Switched-off tables may stay in the section, and
        // switching a section on is never blocked.
        if (!active && (await _floor.TablesAsync(includeInactive: false, ct))
                .Any(t => t.SectionId == sectionId))
            return "This section still has tables in use. Move them to another section or switch them off first.";

        await _floor.SaveSectionAsync(section with { IsActive = active }, ct);
        return null;
    }

    // --- tables --------------------------------------------------------

    public async Task<string?> SaveTableAsync(Guid? tableId, Guid? sectionId, string name,
        int seats, CancellationToken ct = default)
    {
        // Names are unique across every table, switched-off ones too, not just within one section.
        var all = await _floor.TablesAsync(includeInactive: true, ct);
        string? problem = FloorRules.CheckTable(name, seats,
            all.Where(t => tableId is null || t.TableId != tableId).Select(t => t.Name));
        if (problem is not null) return problem;

        // A null section is allowed and leaves the table in no section. A given section must exist
        // and be active.
        if (sectionId is Guid sid && !(await _floor.SectionsAsync(includeInactive: false, ct))
                .Any(s => s.SectionId == sid))
            return "Choose a section that is in use.";

        var existing = tableId is null ? null : all.FirstOrDefault(t => t.TableId == tableId.Value);
        if (tableId is not null && existing is null) return "That table no longer exists.";

        // The stored name is trimmed, the same form that CheckTable compared.
        await _floor.SaveTableAsync(new DiningTable(
            existing?.TableId ?? Guid.NewGuid(), sectionId, name.Trim(), seats,
            existing?.IsActive ?? true), ct);
        return null;
    }

    /// <summary>A table with an open order cannot be switched off.</summary>
    public async Task<string?> SetTableActiveAsync(Guid tableId, bool active, CancellationToken ct = default)
    {
        var table = (await _floor.TablesAsync(includeInactive: true, ct))
            .FirstOrDefault(t => t.TableId == tableId);
        if (table is null) return "That table no longer exists.";

        // Only switching off checks open orders, and switching a table back on always goes ahead.
        if (!active && (await _orders.OpenAsync(ct)).Any(s => s.Item.TableId == tableId))
            return $"{table.Name} has an open order. Settle or cancel it first.";

        await _floor.SaveTableAsync(table with { IsActive = active }, ct);
        return null;
    }

    // --- station onto the menu -----------------------------------------

    /// <summary>
    /// The menu items with the station each prints to. Items that have never
    /// been moved show <see cref="DefaultStation"/>.
    /// </summary>
    public async Task<IReadOnlyList<MenuItem>> MenuAsync(string? search, int take, CancellationToken ct = default)
    {
        // Only items whose station was set have an entry. Every other item falls back to
        // DefaultStation.
        var stations = await _floor.ItemStationsAsync(ct);
        // A null search is sent as an empty string, and only active catalogue items are listed.
        var entries = await _catalogue.SearchAsync(search?.Trim() ?? "", take, sellableOnly: true, ct);

        return entries.Select(i => new MenuItem(
            i, stations.TryGetValue(i.ItemId, out var s) ? s : DefaultStation)).ToList();
    }

    public async Task SetStationAsync(IEnumerable<Guid> itemIds, Station station,
        CancellationToken ct = default)
    {
        // Distinct stops a repeated id from being written twice. Each item is a separate store
        // call, so a failure partway through leaves the earlier items already moved.
        foreach (var id in itemIds.Distinct())
            await _floor.SetItemStationAsync(id, station, ct);
    }
}
