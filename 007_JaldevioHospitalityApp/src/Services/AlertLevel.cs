/*
 * Three alert severities, Info up to Urgent; Info is the default.
 */
namespace Jaldevio.Hospitality.App.Services;

public enum AlertLevel { Info, Warning, Urgent }
