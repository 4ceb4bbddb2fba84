/*
 * Pure rule tests with no database or network. They map SyncHealth to the link state the till
 * shows, run UpdateRules.Evaluate against a release, and check how PairingService normalises a
 * typed address and a spoken code.
 */
using Jaldevio.Hospitality.Sync;

namespace Jaldevio.Hospitality.Tests.Sync;

public class SyncRulesTests
{
    /// <summary>
    /// A Problem reading still counts as Online, a Rejected one asks for attention, and a Never
    /// reading is Unknown.
    /// </summary>
    [Theory]
    [InlineData(SyncHealth.Ok, BooksLink.Online)]
    [InlineData(SyncHealth.Problem, BooksLink.Online)]
    [InlineData(SyncHealth.Offline, BooksLink.Offline)]
    [InlineData(SyncHealth.Rejected, BooksLink.Attention)]
    [InlineData(SyncHealth.Never, BooksLink.Unknown)]
    public void A_sync_reading_becomes_the_link_the_till_shows(SyncHealth health, BooksLink expected) =>
        Assert.Equal(expected, BooksLinkRules.From(health));

    /// <summary>
    /// Prerelease and build suffixes are ignored, so 1.4.2-beta.1 counts as equal to 1.4.2+build.7.
    /// A minimum above the current version makes the update Required, while an unparsable minimum
    /// such as "soon" is ignored. An unparsable current version gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("1.4.2", "1.4.2", null, UpdateState.UpToDate)]
    [InlineData("1.4.2-beta.1", "1.4.2+build.7", null, UpdateState.UpToDate)]
    [InlineData("1.4.1", "1.4.2", null, UpdateState.Available)]
    [InlineData("1.4.1", "1.4.2", "1.4.0", UpdateState.Available)]
    [InlineData("1.3.9", "1.4.2", "1.4.0", UpdateState.Required)]
    [InlineData("1.4.1", "1.4.2", "soon", UpdateState.Available)]
    [InlineData("dev", "1.4.2", null, UpdateState.Unknown)]
    public void A_release_decides_whether_the_till_is_behind(string current, string latest, string? minimum, UpdateState expected) =>
        Assert.Equal(expected, UpdateRules.Evaluate(current, new ReleaseInfo(true, latest, minimum, null, null, null, null)).State);

    /// <summary>
    /// An unpublished release gives Unknown even with a higher version. An http link still shows
    /// the notice but cannot be downloaded, while https can.
    /// </summary>
    [Fact]
    public void An_unpublished_release_says_nothing_and_only_https_links_are_offered()
    {
        Assert.Equal(UpdateState.Unknown, UpdateRules.Evaluate("1.0.0", new ReleaseInfo(false, "2.0.0", null, null, null, null, null)).State);
        var http = UpdateRules.Evaluate("1.0.0", new ReleaseInfo(true, "2.0.0", null, "http://example.com/setup.exe", null, null, null));
        Assert.True(http.ShowNotice);
        Assert.False(http.CanDownload);
        Assert.True(UpdateRules.Evaluate("1.0.0", new ReleaseInfo(true, "2.0.0", null, "https://example.com/setup.exe", null, null, null)).CanDownload);
    }

    /// <summary>
    /// A bare host gains https, and surrounding spaces and a trailing slash are dropped. Plain http
    /// is accepted only for localhost and 127.0.0.1. A query string, other schemes and blank input
    /// all give null.
    /// </summary>
    [Theory]
    [InlineData("books.example.com", "https://books.example.com")]
    [InlineData("  https://books.example.com/api/ ", "https://books.example.com/api")]
    [InlineData("http://books.example.com", null)]
    [InlineData("http://localhost:5080/", "http://localhost:5080")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080")]
    [InlineData("https://books.example.com/?tenant=1", null)]
    [InlineData("ftp://books.example.com", null)]
    [InlineData("   ", null)]
    public void The_typed_address_is_normalised(string typed, string? expected) =>
        Assert.Equal(expected, PairingService.NormalizeBaseUrl(typed));

    /// <summary>
    /// Dots are removed too, and letters are upper-cased.
    /// </summary>
    [Fact]
    public void The_spoken_code_loses_spaces_dashes_and_case() =>
        Assert.Equal("AB12CD", PairingService.NormalizeCode(" ab-12 c.d "));
}
