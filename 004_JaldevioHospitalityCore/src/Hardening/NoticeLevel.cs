/*
 * Declares three notice levels, Info, Warning and Problem, implicitly numbered 0 to 2.
 */
namespace Jaldevio.Hospitality.Core.Hardening;

public enum NoticeLevel { Info, Warning, Problem }
