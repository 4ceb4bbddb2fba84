using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldevio.Hospitality.Hub;

/// <summary>
/// Stands in for a store interface when no store of its own is open, so the till's window can call it
/// unchanged. Each method becomes a call to the hub.
/// </summary>
/// <remarks>
/// One proxy per store interface: it calls the hub under that interface's name.
/// </remarks>
public class HubProxy : DispatchProxy
{
    /// <summary>
    /// Found once by reflection; this is the only generic CallAsync, so Single does not throw.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2080",
        Justification = nameof(HubProxies.Create),
        Scope = "member")]
    static readonly MethodInfo GenericCallAsync = typeof(HubChannel).GetMethods()
        .Single(m => m.Name == nameof(HubChannel.CallAsync) && m.IsGenericMethodDefinition);

    HubChannel? _channel;
    /// <summary>
    /// Empty until Init; DispatchProxy.Create makes the instance with no arguments, so the channel
    /// and name cannot come through a constructor.
    /// </summary>
    string _service = "";

    internal void Init(HubChannel channel, string service)
    {
        _channel = channel;
        _service = service;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        // A CancellationToken argument is not sent to the hub; it cancels the call here.
        var method = targetMethod!;
        // Every CancellationToken is taken out of the arguments, the first one cancels the call,
        // and the remaining values keep their order for the hub.
        var rest = args ?? [];
        CancellationToken ct = rest.OfType<CancellationToken>().FirstOrDefault();
        var hubArgs = rest.Where(a => a is not CancellationToken).ToArray();
        // Only Task and Task<T> are handled; any other return type fails when its type arguments
        // are read.
        if (method.ReturnType == typeof(Task))
            return _channel!.CallAsync(_service, method.Name, hubArgs, ct);
        // The generic CallAsync is made for T from Task<T>, and its Task<T?> is returned
        // unchanged, so the caller awaits the hub's answer.
        return GenericCallAsync.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0])
            .Invoke(_channel, [_service, method.Name, hubArgs, ct]);
    }
}

public static class HubProxies
{
    /// <summary>A proxy for one store interface, calling the hub under the interface's name.</summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2062",
        Justification = nameof(HubProxies.Create),
        Scope = "member")]
    public static T Create<T>(HubChannel channel) where T : class
    {
        var proxy = (HubProxy)(object)DispatchProxy.Create<T, HubProxy>()!;
        // The short type name is what HubCatalogue keys on, so the proxy and the catalogue always
        // agree on the service part.
        proxy.Init(channel, typeof(T).Name);
        return (T)(object)proxy;
    }

    /// <summary>
    /// The hub channel, and stand-ins for every store interface, for a till running off the on-site hub:
    /// the window calls these where no store could be opened here, and they call the hub.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026",
        Justification = $"{nameof(HubCatalogue)}.{nameof(HubCatalogue.Services)} lists only the interface types it proxies.")]
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2060",
        Justification = $"{nameof(HubCatalogue)}.{nameof(HubCatalogue.Services)} lists only the interface types it proxies.")]
    public static IServiceCollection AddHubStation(this IServiceCollection services, HubChannel channel)
    {
        // The channel is registered as a singleton as well, so everything resolves the one
        // HttpClient and its pinned certificate.
        services.AddSingleton(channel);
        var create = typeof(HubProxies).GetMethod(nameof(Create))!;
        foreach (var type in HubCatalogue.Services)
        {
            // Create<T> needs a type known at compile time, so it is made for each listed
            // interface through reflection.
            var proxy = create.MakeGenericMethod(type).Invoke(null, [channel])!;
            services.AddSingleton(type, proxy);
        }
        return services;
    }
}
