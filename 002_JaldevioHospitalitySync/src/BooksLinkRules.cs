using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Sync;

/// <summary>
/// "Is Jaldevio Books there?" in the till's own words: a till with no link is a shop working
/// normally, not an error.
/// </summary>
public static class BooksLinkRules
{
	/// <summary>Turns a stored <see cref="SyncHealth"/> reading into the words a salesperson sees.</summary>
	public static BooksLink From(SyncHealth health) => health switch
	{
		// A problem still means Jaldevio Books answered.
		SyncHealth.Ok => BooksLink.Online,
		SyncHealth.Problem => BooksLink.Online,
		SyncHealth.Offline => BooksLink.Offline,
		SyncHealth.Rejected => BooksLink.Attention,
		_ => BooksLink.Unknown,
	};

	/// <summary>The short line the sales screen shows, in plain words.</summary>
	public static string Text(BooksLink link) => link switch
	{
		BooksLink.Online => "Jaldevio Books online",
		BooksLink.Offline => "Jaldevio Books offline",
		BooksLink.Attention => "Jaldevio Books needs attention",
		_ => "Jaldevio Books not checked yet",
	};

	/// <summary>The small always-visible hint.</summary>
	public static string Tip(BooksLink link) => link switch
	{
		BooksLink.Online => "Connected. Sales and shift closes reach Jaldevio Books straight away.",
		BooksLink.Offline => "No connection to Jaldevio Books. You can keep selling: everything is saved on this computer and sent when the connection is back.",
		BooksLink.Attention => "Jaldevio Books answered but did not accept this till. Ask the accountant or manager to check the till in Jaldevio Books.",
		_ => "The till has not tried Jaldevio Books yet.",
	};
}
