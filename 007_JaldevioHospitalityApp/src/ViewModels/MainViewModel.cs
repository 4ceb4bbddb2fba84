using Jaldevio.Hospitality.App.Services;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// The root of the till: the navigator that owns the current screen and the
/// alerts that show above it. The window binds to this once and the
/// screens inside change.
/// </summary>
public sealed class MainViewModel
{
	public MainViewModel(Navigator navigator, AlertCentre alerts, StayMonitor stays)
	{
		Navigator = navigator;
		Alerts = alerts;
		// Stay monitoring starts as soon as the root is built, before any screen is shown.
		stays.Start();
	}

	/// <summary>Owns the current screen.</summary>
	public Navigator Navigator { get; }

	/// <summary>Goes on the window's title bar, and stays fixed across screens.</summary>
	public string Title => "Jaldevio Hospitality";

	/// <summary>The alerts shown above every screen.</summary>
	public AlertCentre Alerts { get; }
}
