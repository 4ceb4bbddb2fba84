namespace Jaldevio.Hospitality.Core.Hardening;

/// <summary>
/// One thing the till wants whoever is logged in to do something about.
/// </summary>
public sealed record HealthNotice(NoticeLevel Level, string Code, string Text);
