/*
 * Pairs a Station with a Title; record equality compares both.
 */
using Jaldevio.Hospitality.Core.Dining;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed record StationOption(Station Station, string Title);
