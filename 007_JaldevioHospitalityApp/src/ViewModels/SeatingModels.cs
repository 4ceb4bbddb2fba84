using CommunityToolkit.Mvvm.ComponentModel;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// One section as a list choice: name + switched-off note.
/// </summary>
public sealed record SectionRow(Guid SectionId, string Name, int SortOrder, bool IsActive)
{
    /// <summary>
    /// A switched-off section stays in the list but is marked, so existing choices still show.
    /// </summary>
    public string Text => IsActive ? Name : $"{Name}  (switched off)";

    public static SectionRow From(Section s) => new(s.SectionId, s.Name, s.SortOrder, s.IsActive);

    /// <summary>The "no section" choice.</summary>
    public static readonly SectionRow None = new(Guid.Empty, "(no section)", 0, true);
}

/// <summary>
/// One table row in the seating page: its name, seat count, which section it sits in, and whether it's in service.
/// </summary>
public sealed record SetupTableRow(Guid TableId, Guid? SectionId, string Name, int Seats,
    string SectionName, bool IsActive)
{
    public string Text => IsActive ? Name : $"{Name}  (switched off)";
    /// <summary>
    /// Exactly one seat reads "1 seat"; zero or any other count uses the plural, e.g. "0 seats".
    /// </summary>
    public string SeatsText => Seats == 1 ? "1 seat" : $"{Seats} seats";
    /// <summary>
    /// An empty section name leaves the separator off, so a table without a section shows only its
    /// seat count.
    /// </summary>
    public string Detail => SeatsText + (SectionName.Length > 0 ? "  ·  " + SectionName : "");

    public static SetupTableRow From(DiningTable t, string sectionName) =>
        new(t.TableId, t.SectionId, t.Name, t.Seats, sectionName, t.IsActive);
}

/// <summary>
/// One section card in the rooms page: the section itself plus its tables. The card with no <see cref="Section"/> holds
/// the room-less ("No section") tables.
/// </summary>
public sealed record SetupGroup(SectionRow? Section, string Name, string Detail,
    bool IsActive, IReadOnlyList<SetupTableRow> Tables)
{
    public bool IsSection => Section is not null;
    public bool HasTables => Tables.Count > 0;
    public bool HasNoTables => Tables.Count == 0;

    private static string Count(int n) => n == 1 ? "1 table" : $"{n} tables";

    /// <summary>
    /// A switched-off section keeps its card and gets a note, e.g. "2 tables  ·  switched off".
    /// </summary>
    public static SetupGroup Of(SectionRow s, IReadOnlyList<SetupTableRow> tables) =>
        new(s, s.Name, Count(tables.Count) + (s.IsActive ? "" : "  ·  switched off"), s.IsActive, tables);

    /// <summary>The "No section" card — tables not yet placed in any room.</summary>
    public static SetupGroup Loose(IReadOnlyList<SetupTableRow> tables) =>
        new(null, "No section", Count(tables.Count), true, tables);
}

/// <summary>
/// One menu item as the menu admin page shows it: name, the minor-unit price (read-only), and the station that
/// prepares it. <see cref="Station"/> is the one editable field.
/// </summary>
public sealed class MenuRow : ObservableObject
{
    private Station _station;

    public MenuRow(Jaldevio.Hospitality.Core.Dining.MenuItem item)
    {
        Item = item.Item;
        // Only the station is copied into a field; the price and name are read live from the
        // catalogue entry.
        _station = item.Station;
    }

    public CatalogueEntry Item { get; }
    public string Name => Item.Name;
    public string PriceText => MoneyText.Format(MinorUnits.ToMinor(Item.Price));

    public Station Station
    {
        get => _station;
        set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications only fire on a real change.
            if (!SetProperty(ref _station, value)) return;
            // The text and the three flags derive from Station, so each needs its own change
            // notice or bound controls go stale.
            OnPropertyChanged(nameof(StationText));
            OnPropertyChanged(nameof(IsKitchen));
            OnPropertyChanged(nameof(IsBar));
            OnPropertyChanged(nameof(IsCounter));
        }
    }

    /// <summary>Every station other than Bar and Counter counts as the kitchen.</summary>
    public bool IsKitchen => Station is not (Station.Bar or Station.Counter);

    public bool IsBar => Station == Station.Bar;
    public bool IsCounter => Station == Station.Counter;

    public string StationText => Station switch
    {
        Station.Bar => "Bar",
        Station.Counter => "Counter",
        _ => "Kitchen",
    };
}
