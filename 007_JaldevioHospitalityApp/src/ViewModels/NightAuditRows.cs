using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// One row of the posted-room-nights list: who paid what, already worded.
/// </summary>
public sealed record AuditPostRow(string RoomText, string Guest, string AmountText)
{
    public static AuditPostRow From(NightPosted p) => new(
        "Room " + p.RoomNumber,
        p.GuestName,
        MoneyText.Format(p.NetMinor));
}

/// <summary>
/// One line of the history list of past audits, already worded for display.
/// </summary>
public sealed record AuditHistoryRow(
    string NightText,
    string Summary,
    string ByText,
    bool HasIssues,
    string IssuesText)
{
    public static AuditHistoryRow From(NightAuditRecord r)
    {
        // All three lists count towards one total. For example, 1 not posted, 2 overdue and 0 not
        // arrived give "3 things needed attention".
        int issues = r.NotPosted.Count + r.Overdue.Count + r.NotArrived.Count;
        return new AuditHistoryRow(
            r.Night.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
            $"{r.PostedCount} {(r.PostedCount == 1 ? "night" : "nights")} posted  ·  "
                + MoneyText.Format(r.PostedMinor),
            $"Run by {r.RunByName} at {r.RunAt.ToLocalTime():HH:mm}",
            issues > 0,
            $"{issues} {(issues == 1 ? "thing" : "things")} needed attention");
    }
}
