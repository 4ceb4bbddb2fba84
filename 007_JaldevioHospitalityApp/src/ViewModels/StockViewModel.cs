/*
 * Lists sellable catalogue items for the stock screen, either all of them or only those running
 * low or out, in batches of about 50 rows. A change of search text or filter, or the refresh
 * command, starts a reset load, and Show more continues from the saved cursor. Loads can overlap,
 * so each takes a stamp and drops its result once a newer load has begun. A separate advice line
 * says how old the synced stock figures are.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed partial class StockViewModel : ObservableObject
{
    private const int Page = 50;
    /// <summary>
    /// With a low or out filter most items are skipped, so the catalogue is read 200 at a time
    /// until at least 50 matches are found or it runs out.
    /// </summary>
    private const int ScanStep = 200;

    public ObservableCollection<ProductRow> Rows { get; } = new();

    [ObservableProperty] private string _searchText = "";

    /// <summary>The kind of list on screen: "all" (every item in stock figures), "low" or "out".</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAll), nameof(IsLow), nameof(IsOut))]
    private string _filter = "all";

    public bool IsAll => Filter == "all";
    public bool IsLow => Filter == "low";
    public bool IsOut => Filter == "out";

    [ObservableProperty] private string _countText = "";
    [ObservableProperty] private string _adviceText = "";
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _emptyText = "";

    private readonly ICatalogueStore _catalogue;
    private readonly ISyncStateStore _state;
    private readonly Navigator _nav;
    private readonly TimeProvider _clock;
    private int _stamp;         // a newer search outranks an older one
    private int _cursor;        // how far the catalogue has been read
    private bool _more = true;  // whether more of it is left to read
    private int _total;         // items matching the search

    public StockViewModel(ICatalogueStore catalogue, ISyncStateStore state, Navigator nav, TimeProvider clock)
    {
        _catalogue = catalogue;
        _state = state;
        _nav = nav;
        _clock = clock;
        _ = LoadAsync(reset: true);
        _ = AdviceAsync();
    }

    /// <summary>
    /// Each keystroke starts a new reset load, and the stamp lets only the latest one fill Rows.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadAsync(reset: true);
    partial void OnFilterChanged(string value) => _ = LoadAsync(reset: true);

    [RelayCommand]
    private void ShowFilter(string which) => Filter = which ?? "all";

    [RelayCommand]
    private void Back() => _nav.Show<FloorViewModel>();

    [RelayCommand]
    private Task ShowMoreAsync() => LoadAsync(reset: false);

    [RelayCommand]
    private Task RefreshAsync()
    {
        _ = AdviceAsync();
        return LoadAsync(reset: true);
    }

    /// <summary>
    /// Low excludes items that are out, so the two filtered lists never share an item.
    /// </summary>
    private bool Matches(ProductRow r) => Filter switch
    {
        "low" => r.Low && !r.IsOut,
        "out" => r.IsOut,
        _ => true,
    };

    private async Task AdviceAsync()
    {
        var state = await _state.GetAsync();
        AdviceText = state.StockSyncedAt is { } at
            ? "Stock figures from Jaldevio Books, " + Ago(_clock.GetUtcNow() - at) + ", less what this till has sold since."
            : "Jaldevio Books has not sent stock figures yet, so items show their price only. Stock appears after the next sync.";
    }

    /// <summary>
    /// Whole units are truncated: 90 seconds gives just now, 45 minutes gives 45 minutes ago, 5
    /// hours 40 minutes gives 5 hours ago, and 50 hours gives 2 days ago.
    /// </summary>
    private static string Ago(TimeSpan t)
    {
        if (t.TotalMinutes < 2)
        {
            return "just now";
        }
        if (t.TotalHours < 1)
        {
            return $"{(int)t.TotalMinutes} minutes ago";
        }
        return t.TotalDays < 1 ? $"{(int)t.TotalHours} hours ago" : $"{(int)t.TotalDays} days ago";
    }

    private async Task LoadAsync(bool reset)
    {
        var stamp = ++_stamp;
        if (reset)
        {
            _cursor = 0;
            _more = true;
            _total = 0;
        }
        IsLoading = true;

        var q = SearchText.Trim();
        var batch = new List<ProductRow>();
        // The batch can pass 50: with the low filter, 49 matches in the first 200 items and 30 in
        // the next 200 gives 79 rows.
        while (_more && batch.Count < Page)
        {
            var page = await _catalogue.SearchPageAsync(q, _cursor, IsAll ? Page : ScanStep, sellableOnly: true);
            // The stamp check comes before the cursor moves, so a stale result never advances a
            // cursor that a newer reset has just set to 0, and never touches Rows or IsLoading.
            if (stamp != _stamp)
            {
                return;
            }
            _cursor += page.Items.Count;
            _total = page.Total;
            foreach (var entry in page.Items)
            {
                var row = ProductRow.From(entry);
                if (Matches(row))
                {
                    batch.Add(row);
                }
            }
            // An empty page also ends the scan, so the loop stops even if the reported total is
            // never reached.
            if (_cursor >= page.Total || page.Items.Count == 0)
            {
                _more = false;
            }
        }

        if (reset)
        {
            Rows.Clear();
        }
        foreach (var row in batch)
        {
            Rows.Add(row);
        }
        HasMore = _more;
        IsLoading = false;
        IsEmpty = Rows.Count == 0;
        EmptyText = !IsEmpty
            ? ""
            : Filter == "low"
                ? "Nothing is running low."
                : Filter == "out"
                    ? "Nothing is out of stock."
                    : q.Length > 0
                        ? "No item matches that."
                        : "The menu is empty. It fills after the till syncs with Jaldevio Books.";
        // For the all list with 120 matching items, one loaded page reads Showing 50 of 120 items,
        // and every page loaded reads 120 items. Filtered lists give a running count, adding so
        // far while more is left to scan.
        CountText = !IsAll
            ? $"{Rows.Count:N0} {(Filter == "low" ? "running low" : "out of stock")}{(_more ? " so far" : "")}"
            : _total == 0
                ? ""
                : Rows.Count == _total
                    ? _total == 1 ? "1 item" : $"{_total:N0} items"
                    : $"Showing {Rows.Count:N0} of {_total:N0} items";
    }
}
