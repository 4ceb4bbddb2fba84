/*
 * Pairs an IdType value with its text in an immutable, value-compared record.
 */
using Jaldevio.Hospitality.Core.Rooms;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed record IdOption(IdType Type, string Text);
