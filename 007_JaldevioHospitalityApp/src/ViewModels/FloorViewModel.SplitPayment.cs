/*
 * Pays for the lines ticked in the split view by collecting their ids, reloading the
 * service-charge policy into _policy, then calling BeginPayAsync with null to settle the whole tab
 * or with the ticked ids for a separate sale.
 */
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed partial class FloorViewModel : ObservableObject
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    [RelayCommand]
    private async Task PaySplitAsync()
    {
        List<Guid> chosen = SplitItems.Where(i => i.IsChosen).Select(i => i.LineId).ToList();
        if (chosen.Count == 0) return;
        _policy = await _dining.GetServiceChargeAsync();

        // Ticking every remaining line pays the tab off; anything less is a separate sale for the ticked lines.
        bool settlesTab = chosen.Count == (_order?.Owing.Count() ?? 0);
        await BeginPayAsync(settlesTab ? null : chosen);
    }

    private bool IsDiscountLine(OrderLine l) => l.LineId == _discountLine;
}
