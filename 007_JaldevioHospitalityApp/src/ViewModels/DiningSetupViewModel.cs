using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>Where the restaurant is set up: the floor plan, the menu's ticket stations, the service charge, and the
/// kitchen and bar printers.</summary>
public sealed partial class DiningSetupViewModel : ObservableObject
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly DiningSetup _setup;
    private readonly DiningSettings _dining;
    private readonly TicketPrinting _tickets;
    private readonly IPrinterDiscovery _discovery;
    private readonly Navigator _nav;
    private readonly DeskHandoff _handoff;

    public DiningSetupViewModel(DiningSetup setup, DiningSettings dining, TicketPrinting tickets,
                                IPrinterDiscovery discovery, Navigator nav, DeskHandoff handoff)
    {
        _setup = setup;
        _dining = dining;
        _tickets = tickets;
        _discovery = discovery;
        _nav = nav;
        _handoff = handoff;
        // Set before the load starts so IsKitchenStation, IsBarStation and LoadPrinterAsync always
        // have a station; Stations is initialised above as a field, so index 0 is the kitchen.
        SelectedStation = Stations[0];
        // The load is fired and not awaited, so a constructor can finish; properties fill in as
        // each await completes.
        _ = LoadAsync();
    }

    /// <summary>Which panel the page shows: the floor plan, the menu, the service charge, or the printers.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTables), nameof(IsMenu), nameof(IsService), nameof(IsPrinters))]
    private string _tab = "tables";

    [ObservableProperty]
    private string _message = "";

    [ObservableProperty]
    private bool _messageIsError;

    public bool IsTables => Tab == "tables";

    public bool IsMenu => Tab == "menu";

    public bool IsService => Tab == "service";

    public bool IsPrinters => Tab == "printers";

    private void Say(string text, bool error = false)
    {
        Message = text;
        MessageIsError = error;
    }

    [RelayCommand]
    private void ShowTab(string? tab)
    {
        Tab = tab ?? "tables";
        Message = "";
    }

    [RelayCommand]
    private void Back() => _nav.Show<FloorViewModel>();

    private async Task LoadAsync()
    {
        // Sections must be loaded before the handoff below opens a table form, because ClearTable
        // picks its section from SectionChoices.
        await ReloadFloorAsync();
        await ReloadMenuAsync();

        var policy = await _dining.GetServiceChargeAsync();
        ServicePercentText = policy.Percent.ToString(Inv);

        // The tips tick shows what is saved today, so the manager sees the current state before he changes anything.
        TipsOn = await _dining.TipsEnabledAsync();

        ServiceExample = ExampleFor(ServicePercentText);
        await LoadPrinterAsync();

        // The floor asked to add a table: open that form now that the sections above it are loaded.
        if (_handoff.TakeNewTable())
        {
            NewTable(null);
        }
    }

    /// <summary>Unset reads "New table" and set reads "Edit table", so the form says which one the card becomes.</summary>
    public string TableTitle => HasTable ? "Edit table" : "New table";

    /// <summary>The section form's own heading, because calling every section "Edit table" told a manager renaming
    /// "The terrace" nothing about which form he was in.</summary>
    public string SectionTitle => HasSection ? "Edit section" : "New section";

    /// <summary>What the switch button says right now; a button that sets its own value misleads.</summary>
    public string TableToggleText => TableIsActive ? "Switch off" : "Switch on";

    /// <summary>The same, for a section.</summary>
    public string SectionToggleText => SectionIsActive ? "Switch off" : "Switch on";

    /// <summary>"3 tables" and "1 table".</summary>
    public string TableCountText => Tables.Count == 1 ? "1 table" : $"{Tables.Count} tables";

    /// <summary>The same, for sections.</summary>
    public string SectionCountText => Sections.Count == 1 ? "1 section" : $"{Sections.Count} sections";

    /// <summary>How the whole floor reads at a glance.</summary>
    public string TreeSummary => SectionCountText + "  ·  " + TableCountText;

    /// <summary>True while there is nothing to show, which decides whether the manager sees a "build your floor" hint
    /// or a blank tree: a still screen with no reason reads as broken.</summary>
    public bool HasNoTables => Tables.Count == 0;

    /// <summary>The same, for the section tree.</summary>
    public bool HasNoSections => Sections.Count == 0;

    /// <summary>True for a restaurant that has not built its floor yet.</summary>
    public bool IsEmptyFloor => Tables.Count == 0 && Sections.Count == 0;

    // ------------------------------------------------------------------------------------------------------
    // The floor plan: sections, tables, and whether each is switched on.

    private Guid? _sectionId;
    private Guid? _tableId;

    /// <summary>Every section, for the form's list.</summary>
    public ObservableCollection<SectionRow> Sections { get; } = new();
    /// <summary>The active sections a table can be put in.</summary>
    public ObservableCollection<SectionRow> SectionChoices { get; } = new();
    /// <summary>Every table.</summary>
    public ObservableCollection<SetupTableRow> Tables { get; } = new();
    /// <summary>The floor as a tree: each section with its tables, then the loose ones.</summary>
    public ObservableCollection<SetupGroup> Tree { get; } = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SectionTitle))] private bool _hasSection;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TableTitle))] private bool _hasTable;
    [ObservableProperty] private bool _isSectionForm;
    [ObservableProperty] private bool _isTableForm;

    /// <summary>The section being edited's name. Its active switch is a button beside Save and Cancel.</summary>
    [ObservableProperty] private string _sectionName = "";
    [ObservableProperty] private string _sectionOrderText = "1";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SectionToggleText))] private bool _sectionIsActive = true;

    /// <summary>The table being edited's name, seats, section, and active switch.</summary>
    [ObservableProperty] private string _tableName = "";
    [ObservableProperty] private string _tableSeatsText = "4";
    [ObservableProperty] private SectionRow _tableSection = SectionRow.None;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TableToggleText))] private bool _tableIsActive = true;

    /// <summary>The error under either form's save button, because a switch that will not turn off must leave a reason on
    /// screen rather than fail silently (copy decided with the user).</summary>
    [ObservableProperty] private string _formError = "";

    private async Task ReloadFloorAsync()
    {
        var floor = await _setup.LoadAsync();
        Sections.Clear(); SectionChoices.Clear();
        // SectionRow.None comes first, so a table can be left without a section and ClearTable's
        // FirstOrDefault falls back to it when no section is passed.
        SectionChoices.Add(SectionRow.None);
        foreach (var s in floor.Sections)
        {
            var row = SectionRow.From(s);
            Sections.Add(row);
            // Switched-off sections stay in Sections for editing but are not offered as a place
            // for a table.
            if (s.IsActive) SectionChoices.Add(row);
        }
        var names = floor.Sections.ToDictionary(s => s.SectionId, s => s.Name);
        Tables.Clear();
        foreach (var t in floor.Tables)
        {
            // A table whose section id is missing from this load gets an empty section name rather
            // than failing the lookup.
            Tables.Add(SetupTableRow.From(t, t.SectionId is { } id && names.TryGetValue(id, out var n) ? n : ""));
        }

        // The tree the page shows instead of a flat list: a section card, its tables, and a button under
        // it. Tables with no section, or whose section is no longer there, fall into a group of their own rather than
        // vanishing.
        Tree.Clear();
        foreach (var sec in Sections)
        {
            Tree.Add(SetupGroup.Of(sec, Tables.Where(t => t.SectionId == sec.SectionId).ToList()));
        }
        // A table lands here when it has no section or its section id is not among the loaded
        // sections, so every table appears in the tree exactly once.
        var loose = Tables.Where(t => t.SectionId is null || !names.ContainsKey(t.SectionId.Value)).ToList();
        if (loose.Count > 0) Tree.Add(SetupGroup.Loose(loose));
        // These properties are computed from the collections, which raise no change for them, so
        // they are raised by hand after every reload.
        foreach (var p in new[] { nameof(TableCountText), nameof(SectionCountText), nameof(TreeSummary),
                                  nameof(HasNoTables), nameof(HasNoSections), nameof(IsEmptyFloor) })
        {
            OnPropertyChanged(p);
        }
    }

    private void ClearSection()
    {
        _sectionId = null;
        HasSection = false;
        SectionName = "";
        SectionIsActive = true;
        // The next order is one past the highest, not the count: with orders 1, 2 and 5 a new
        // section gets 6.
        SectionOrderText = (Sections.Count == 0 ? 1 : Sections.Max(s => s.SortOrder) + 1).ToString(Inv);
    }

    private void ClearTable(SectionRow? section = null)
    {
        _tableId = null;
        HasTable = false;
        TableName = "";
        TableSeatsText = "4";
        TableIsActive = true;
        // With no section passed, the first choice is used, which is SectionRow.None after a
        // reload.
        TableSection = section ?? SectionChoices.FirstOrDefault() ?? SectionRow.None;
    }

    [RelayCommand]
    private void CloseForm()
    {
        IsSectionForm = false;
        IsTableForm = false;
        FormError = "";
    }

    /// <summary>"+ Add section" sits on the heading band, so nothing inside the page duplicates it.</summary>
    [RelayCommand]
    private void NewSection()
    {
        ClearSection();
        FormError = "";
        IsTableForm = false;
        IsSectionForm = true;
    }

    [RelayCommand]
    private void EditSection(SetupGroup? group)
    {
        var s = group?.Section;
        if (s is null) return;
        _sectionId = s.SectionId;
        HasSection = true;
        SectionName = s.Name;
        SectionOrderText = s.SortOrder.ToString(Inv);
        SectionIsActive = s.IsActive;
        FormError = "";
        Message = "";
        IsTableForm = false;
        IsSectionForm = true;
    }

    [RelayCommand]
    private async Task SaveSectionAsync()
    {
        // An order that will not read as a number must say so on this form, next to its save button,
        // not on the page banner.
        if (!int.TryParse(SectionOrderText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var order))
        {
            FormError = "Type the order as a number, for example 1.";
            return;
        }
        var problem = await _setup.SaveSectionAsync(_sectionId, SectionName, order);
        if (problem is not null) { FormError = problem; return; }
        await ReloadFloorAsync(); ClearSection(); CloseForm();
        Say("Section saved.");
    }

    [RelayCommand]
    private async Task ToggleSectionAsync()
    {
        // Only a saved section can be switched; with the New section form nothing happens.
        if (_sectionId is not { } id) return;
        // The form is left open with the reason when the switch is refused, so the manager sees
        // why.
        var problem = await _setup.SetSectionActiveAsync(id, !SectionIsActive);
        if (problem is not null) { FormError = problem; return; }
        // Read before the reload and ClearSection, which resets SectionIsActive to true and would
        // lose the direction of the change.
        var nowOn = !SectionIsActive;
        await ReloadFloorAsync(); ClearSection(); CloseForm();
        Say(nowOn ? "Section switched on." : "Section switched off.");
    }

    [RelayCommand]
    private void NewTable(SetupGroup? group)
    {
        var sec = group?.Section;
        // The card's section is matched in SectionChoices, so a switched-off section gives null
        // and the table falls back to the first choice.
        ClearTable(sec is null ? null : SectionChoices.FirstOrDefault(c => c.SectionId == sec.SectionId));
        FormError = "";
        IsSectionForm = false;
        IsTableForm = true;
    }

    /// <summary>Edits a table from the tree: its name, seats, section and availability.</summary>
    [RelayCommand]
    private void EditTable(SetupTableRow? row)
    {
        if (row is null) return;
        _tableId = row.TableId;
        HasTable = true;
        TableName = row.Name;
        TableSeatsText = row.Seats.ToString(Inv);
        TableIsActive = row.IsActive;
        // A table in a switched-off section shows None here, because only active sections are
        // choices; saving then takes it out of that section.
        TableSection = SectionChoices.FirstOrDefault(s => s.SectionId == row.SectionId) ?? SectionRow.None;
        FormError = "";
        Message = "";
        IsSectionForm = false;
        IsTableForm = true;
    }

    [RelayCommand]
    private async Task SaveTableAsync()
    {
        if (!int.TryParse(TableSeatsText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var seats))
        {
            FormError = "Type the seats as a number, for example 4.";
            return;
        }
        // SectionRow.None is recognised by an empty id and saved as no section.
        Guid? section = TableSection is { } s && s.SectionId != Guid.Empty ? s.SectionId : null;
        var problem = await _setup.SaveTableAsync(_tableId, section, TableName, seats);
        if (problem is not null) { FormError = problem; return; }
        await ReloadFloorAsync(); ClearTable(); CloseForm();
        Say("Table saved.");
    }

    [RelayCommand]
    private async Task ToggleTableAsync()
    {
        if (_tableId is not { } id) return;
        var problem = await _setup.SetTableActiveAsync(id, !TableIsActive);
        if (problem is not null) { FormError = problem; return; }
        // Read before ClearTable resets TableIsActive to true, for the same reason as the section
        // switch.
        var nowOn = !TableIsActive;
        await ReloadFloorAsync(); ClearTable(); CloseForm();
        Say(nowOn ? "Table switched on." : "Table switched off.");
    }

    // ------------------------------------------------------------------------------------------------------
    // The menu: search, and which printer each item's ticket goes to.

    /// <summary>The menu as the screen shows it.</summary>
    public ObservableCollection<MenuRow> Menu { get; } = new();

    /// <summary>What goes into the menu's search box.</summary>
    [ObservableProperty] private string _menuSearch = "";
    [ObservableProperty] private string _menuCountText = "";

    /// <summary>Filters as the user types, so a manager finds "Barista Latte" without scrolling the whole list.</summary>
    partial void OnMenuSearchChanged(string value) => _ = ReloadMenuAsync();

    private async Task ReloadMenuAsync()
    {
        var text = MenuSearch;
        var items = await _setup.MenuAsync(text, 80);
        // The search text is captured before the await and compared after it; if it changed, a
        // newer reload is already running and this stale result is dropped so it cannot overwrite
        // the newer list.
        if (text != MenuSearch) return; // the user typed more; a newer search is on its way
        Menu.Clear();
        foreach (var i in items)
        {
            Menu.Add(new MenuRow(i));
        }
        MenuCountText = Menu.Count == 0
            ? (text.Length > 0 ? "Nothing matches that search." : "The menu is empty. Add items in Jaldevio Books or the Retail catalogue and they appear here.")
            : Menu.Count == 1 ? "1 item" : $"{Menu.Count} items";
    }

    private async Task AssignAsync(IReadOnlyList<MenuRow> rows, Station station)
    {
        if (rows.Count == 0) return;
        await _setup.SetStationAsync(rows.Select(r => r.Item.ItemId), station);
        // Rows are updated in place after the save instead of reloading, so the list and the
        // search stay as they are.
        foreach (var r in rows) r.Station = station;
        // The message uses the first row's station text; every row was just given the same
        // station.
        Say(rows.Count == 1 ? $"{rows[0].Name}: {rows[0].StationText}." : $"{rows.Count} items set to {rows[0].StationText}.");
    }

    [RelayCommand]
    private Task SetKitchenAsync(MenuRow? row) => row is null ? Task.CompletedTask : AssignAsync([row], Station.Kitchen);

    [RelayCommand]
    private Task SetBarAsync(MenuRow? row) => row is null ? Task.CompletedTask : AssignAsync([row], Station.Bar);

    [RelayCommand]
    private Task SetCounterAsync(MenuRow? row) => row is null ? Task.CompletedTask : AssignAsync([row], Station.Counter);

    /// <summary>Sends every item in the list as it is shown now, so a search narrows what a whole-menu choice touches.</summary>
    [RelayCommand]
    private Task AllKitchenAsync() => AssignAsync(Menu.ToList(), Station.Kitchen);

    [RelayCommand]
    private Task AllBarAsync() => AssignAsync(Menu.ToList(), Station.Bar);

    [RelayCommand]
    private Task AllCounterAsync() => AssignAsync(Menu.ToList(), Station.Counter);

    // ------------------------------------------------------------------------------------------------------
    // The service charge and how a bill ends.

    /// <summary>The saved percentage, shown when the page opens.</summary>
    [ObservableProperty] private string _servicePercentText = "0";

    /// <summary>One sentence showing what the typed percentage does to a sample bill.</summary>
    [ObservableProperty] private string _serviceExample = "";

    [ObservableProperty] private bool _tipsOn;

    /// <summary>The percentages offered as quick picks.</summary>
    public IReadOnlyList<string> PercentChoices { get; } = ["0", "5", "10", "12", "15"];

    partial void OnServicePercentTextChanged(string value) => ServiceExample = ExampleFor(value);

    private static string ExampleFor(string? text)
    {
        if (!int.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Integer, Inv, out var percent)
            || new ServiceChargePolicy(percent).Validate() is not null)
        {
            return $"Type a whole number from 0 to {ServiceChargePolicy.MaxPercent}.";
        }
        // A fixed sample bill; the charge comes from TipRules, the same rule the bill uses, so the
        // sentence matches what a guest pays.
        var bill = MinorUnits.ToMinor(100000m);
        if (percent == 0)
        {
            return $"A bill of {MoneyText.Format(bill)} stays {MoneyText.Format(bill)}. No service charge is added.";
        }
        var charge = TipRules.FromPercent(bill, percent);
        return $"A bill of {MoneyText.Format(bill)} gets {MoneyText.Format(charge)} service charge, so the guest pays {MoneyText.Format(bill + charge)}.";
    }

    [RelayCommand]
    private void PickPercent(string? percent)
    {
        if (percent is not null) ServicePercentText = percent;
    }

    [RelayCommand]
    private async Task SaveServiceAsync()
    {
        if (!int.TryParse(ServicePercentText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var percent))
        {
            Say("Type the service charge as a whole number, for example 10. Type 0 for none.", error: true);
            return;
        }
        var problem = await _dining.SaveServiceChargeAsync(new ServiceChargePolicy(percent));

        // The tips choice is saved only when the charge itself was saved.
        if (problem is null) await _dining.SaveTipsEnabledAsync(TipsOn);
        var tail = TipsOn ? " Tips can be added when taking payment." : " Tips are off.";
        // A refusal from the save replaces the success text and is shown as an error.
        Say(problem ?? (percent == 0
                ? "Saved. No service charge will be added." + tail
                : $"Saved. {percent}% service charge is added to every bill from now on." + tail),
            error: problem is not null);
    }

    // ------------------------------------------------------------------------------------------------
    // Printers: which printer the kitchen and the bar use.

    public IReadOnlyList<StationOption> Stations { get; } =
    [
        new StationOption(Station.Kitchen, "Kitchen printer"),
        new StationOption(Station.Bar, "Bar printer"),
    ];

    public IReadOnlyList<KindOption> Kinds { get; } =
    [
        new KindOption(PrinterKind.None, "Use the receipt printer",
            "Tickets print on the receipt printer set up in Settings. Fine for a small place with one printer."),
        new KindOption(PrinterKind.WindowsPrinter, "USB or Bluetooth printer (installed in Windows)",
            "Install the printer in Windows first, then choose it here."),
        new KindOption(PrinterKind.Network, "Network printer (cable or Wi-Fi)",
            "Type the printer's IP address, for example 192.168.1.60. The usual port 9100 is assumed."),
        new KindOption(PrinterKind.Serial, "Serial / COM port",
            "For USB-serial and Bluetooth printers that show up as a COM port, for example COM5 or COM5@19200."),
        new KindOption(PrinterKind.WindowsPage, "Normal page printer (laser, office, PDF)",
            "Prints the ticket as an ordinary page."),
    ];

    public IReadOnlyList<PaperWidth> Papers { get; } = [PaperWidth.Mm80, PaperWidth.Mm58];

    public IReadOnlyList<int> CopyChoices { get; } = [1, 2, 3];

    /// <summary>The printers or ports offered for the chosen connector.</summary>
    public ObservableCollection<string> Targets { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsKitchenStation), nameof(IsBarStation))]
    private StationOption _selectedStation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Help), nameof(TargetLabel), nameof(NeedsTarget), nameof(TargetIsList), nameof(IsEscPos))]
    private KindOption? _kind;

    [ObservableProperty] private string _target = "";
    [ObservableProperty] private PaperWidth _paper = PaperWidth.Mm80;
    [ObservableProperty] private bool _cutPaper = true;
    [ObservableProperty] private int _copies = 1;
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// Switching between kitchen and bar reloads that station's saved profile into the form.
    /// </summary>
    partial void OnSelectedStationChanged(StationOption value) => _ = LoadPrinterAsync();

    /// <summary>
    /// Setting Kind, including from LoadPrinterAsync, rebuilds the target list.
    /// </summary>
    partial void OnKindChanged(KindOption? value) => RefreshTargets();

    /// <summary>True while the kitchen printer is the one being set up.</summary>
    public bool IsKitchenStation => SelectedStation.Station == Station.Kitchen;

    public bool IsBarStation => SelectedStation.Station == Station.Bar;

    [RelayCommand]
    private void ChooseStation(string? which) => SelectedStation = Stations.First(s =>
        s.Station == (which == "bar" ? Station.Bar : Station.Kitchen));

    /// <summary>The plain sentence under the chosen connector.</summary>
    public string Help => Kind?.Help ?? "";

    /// <summary>True when the connector needs a place chosen or typed in, that is anything but the receipt printer.</summary>
    public bool NeedsTarget => Kind is { Kind: not PrinterKind.None };

    /// <summary>True for a connector whose choices live in Windows rather than being typed: a printer already installed,
    /// or a serial port the operating system shows.</summary>
    public bool TargetIsList => Kind?.Kind is PrinterKind.WindowsPrinter or PrinterKind.Serial
        or PrinterKind.WindowsPage;

    /// <summary>True for an ESC/POS connector, which needs the paper width and can cut the paper.</summary>
    public bool IsEscPos => Kind?.Kind is PrinterKind.Network or PrinterKind.WindowsPrinter or PrinterKind.Serial;

    public string TargetLabel => Kind?.Kind switch
    {
        PrinterKind.Network => "Printer address",
        PrinterKind.Serial => "COM port",
        PrinterKind.WindowsPage => "Printer (empty = the Windows default)",
        _ => "Printer",
    };

    private void RefreshTargets()
    {
        // Target is kept across the rebuild, so a typed or saved value survives even when it is
        // not in the new list.
        var keep = Target;
        Targets.Clear();
        // The printers Windows knows about, offered as a list rather than typed from memory, because a cashier
        // cannot be expected to know a printer's name. The choice is still editable.
        var choices = Kind?.Kind switch
        {
            PrinterKind.WindowsPrinter or PrinterKind.WindowsPage => _discovery.WindowsPrinters(),
            PrinterKind.Serial => _discovery.SerialPorts(),
            _ => (IReadOnlyList<string>)[],
        };
        foreach (var name in choices)
        {
            Targets.Add(name);
        }
        Target = keep;
    }

    private async Task LoadPrinterAsync()
    {
        var p = await _tickets.GetOwnProfileAsync(SelectedStation.Station);
        // First throws if a saved kind has no entry in Kinds, so every PrinterKind a profile can
        // hold needs an option there.
        Kind = Kinds.First(k => k.Kind == p.Kind);
        // Target is set after Kind, because setting Kind rebuilds the list and would otherwise
        // restore the previous station's target.
        Target = p.Target;
        Paper = p.Paper;
        CutPaper = p.CutPaper;
        Copies = p.Copies;
    }

    private PrinterProfile Profile() => new(Kind?.Kind ?? PrinterKind.None,
        (Target ?? "").Trim(), Paper, CutPaper, Copies: Copies);

    [RelayCommand]
    private async Task SavePrinterAsync()
    {
        var profile = Profile();
        var problem = profile.Validate();
        if (problem is not null) { Say(problem, error: true); return; }
        await _tickets.SaveProfileAsync(SelectedStation.Station, profile);
        Say(profile.Kind == PrinterKind.None
            ? $"Saved. The {SelectedStation.Title.ToLowerInvariant()} will use the receipt printer."
            : "Saved.");
    }

    [RelayCommand]
    private async Task TestPrinterAsync()
    {
        var profile = Profile();
        var problem = profile.Validate();
        if (problem is not null) { Say(problem, error: true); return; }
        // The receipt printer is tested from Settings, so this test needs a connector of its own.
        if (profile.Kind == PrinterKind.None) { Say("Choose a printer type first. (To test the receipt printer, use Settings.)", error: true); return; }
        // Busy is set before the await so the page can block a second test while one is printing.
        Busy = true; Say("Printing a test ticket...");
        var result = await _tickets.PrintTestAsync(SelectedStation.Station, profile);
        Busy = false;
        Say(result.Ok ? "Test ticket sent to the printer. If it came out, press Save." : result.Message,
            error: !result.Ok);
    }

    /// <summary>Re-reads the printers Windows knows about, for one plugged in while this page was open.</summary>
    [RelayCommand]
    private void RefreshPrinters()
    {
        RefreshTargets();
        Say("Printer list refreshed.");
    }
}
