namespace Jaldevio.Hospitality.Core;

/// <summary>What applying one batch changed.</summary>
public sealed record CatalogueApplyResult(int Upserted, int Deactivated, int Removed, bool WasSnapshot);
