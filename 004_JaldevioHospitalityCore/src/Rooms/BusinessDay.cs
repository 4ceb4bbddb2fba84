using System;

namespace Jaldevio.Hospitality.Core.Rooms
{
    /// <summary>The hotel's one business date, separate from the computer's clock.</summary>
    /// <param name="Current">The date every piece of front-office work files under.</param>
    /// <param name="LastAudited">The latest night that has been audited into the folios, or
    /// null if the audit has never run.</param>
    public sealed record BusinessDay(DateOnly Current, DateOnly? LastAudited)
    {
        /// <summary>The date a hotel is set up with the first time it looks at this.</summary>
        public static BusinessDay Start(DateOnly first) => new(first, null);
    }
}
