using System.Reflection;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Hub;

/// <summary>
/// Which store methods may be called across the till hub. The hub turns <c>service</c> and <c>method</c>
/// into a call, so exposing <em>every</em> public method of <see cref="Core.IHospitalityStore"/> would hand
/// any paired station a way to read anything, rewrite the catalogue, or reset the audit log. A method may
/// be called only when its store is listed here and it is not kept for the hub itself. A device
/// needs no method here: the hub reads the relayed ones itself, and never sends its own secret back.
/// </summary>
public static class HubCatalogue
{
    /// <summary>The stores a till may call.</summary>
    public static readonly IReadOnlyList<Type> Services =
    [
        typeof(IFloorStore),
        typeof(IOrderStore),
        typeof(ITicketStore),
        typeof(IRoomSetupStore),
        typeof(IBookingStore),
        typeof(IFolioStore),
        typeof(IBusinessDayStore),
        typeof(IFrontDeskStore),
        typeof(ISaleStore),
        typeof(IReturnStore),
        typeof(IShiftStore),
        typeof(ICatalogueStore),
        typeof(ICashierStore),
        typeof(IAuditLog),
        typeof(IDeviceStore),
        typeof(ISyncStateStore),
        typeof(IOutboxStore),
    ];

    /// <summary>
    /// Kept out of the map even though their store is listed, so a till can never reach them. Keys
    /// are "Service/Method" by the interface's short name, compared ordinally, so a change of case
    /// in a name no longer matches.
    /// </summary>
    static readonly HashSet<string> HubOnly = new(StringComparer.Ordinal)
    {
        $"{nameof(ICatalogueStore)}/{nameof(ICatalogueStore.ApplyAsync)}",
        $"{nameof(ICashierStore)}/{nameof(ICashierStore.ApplyRosterAsync)}",
        $"{nameof(IDeviceStore)}/{nameof(IDeviceStore.SaveAsync)}",
        $"{nameof(IDeviceStore)}/{nameof(IDeviceStore.GetSecretAsync)}",
        $"{nameof(ISyncStateStore)}/{nameof(ISyncStateStore.SaveAsync)}",
    };

    /// <summary>
    /// Built once, when the class is first used; an overload among the listed stores then fails
    /// that first use rather than some later call.
    /// </summary>
    static readonly Dictionary<string, (Type Service, MethodInfo Method)> Map = Build();

    static Dictionary<string, (Type, MethodInfo)> Build()
    {
        var map = new Dictionary<string, (Type, MethodInfo)>(StringComparer.Ordinal);
        foreach (var service in Services)
            foreach (var method in service.GetMethods())
            {
                // Methods are keyed by name alone, without their parameter types, so two methods
                // sharing a name on one store cannot both be reached.
                var key = Key(service.Name, method.Name);
                if (HubOnly.Contains(key)) continue;
                // A hub-only method is skipped before this check, so an overload of a hub-only
                // name is left out rather than raising the error.
                if (!map.TryAdd(key, (service, method)))
                    throw new InvalidOperationException(
                        $"{key} is overloaded. Hub calls are found by name, so give each method of a hub store its own name.");
            }
        return map;
    }

    public static string Key(string service, string method) => service + "/" + method;

    /// <summary>Look up a call. <c>false</c> when no till store has that method.</summary>
    public static bool TryFind(string service, string method, out Type serviceType, out MethodInfo methodInfo)
    {
        // Anything not in the map, hub-only methods and unlisted stores alike, gives false with
        // both outputs null.
        if (Map.TryGetValue(Key(service, method), out var found))
        { (serviceType, methodInfo) = found; return true; }
        serviceType = null!;
        methodInfo = null!;
        return false;
    }

    /// <summary>All allowed "Service/Method" pairs.</summary>
    public static IEnumerable<string> Keys => Map.Keys;
}
