using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaldevio.Hospitality.Core.Rooms
{
    /// <summary>Resolves a booking to the thing it bills, whichever night we are billing.</summary>
    /// <remarks>
    /// A room type is bought in nights; its "item" is the night's roll in the catalogue. A rate
    /// plan decides the price.
    /// </remarks>
    public sealed class RateBook
    {
        private readonly Dictionary<Guid, RoomType> _types;
        private readonly Dictionary<Guid, RatePlan> _plans;
        private readonly Dictionary<Guid, CatalogueEntry> _items;

        public RateBook(IEnumerable<RoomType> types, IEnumerable<RatePlan> plans,
            IEnumerable<CatalogueEntry> items)
        {
            // Duplicate ids make ToDictionary throw, so each list must hold one entry per id.
            _types = types.ToDictionary(t => t.RoomTypeId);
            _plans = plans.ToDictionary(p => p.RatePlanId);
            _items = items.ToDictionary(i => i.ItemId);
        }

        /// <summary>The room type, or null if it no longer exists.</summary>
        public RoomType? Type(Guid id) => _types.GetValueOrDefault(id);

        /// <summary>The rate plan, or null for a booking with none (or a deleted one).</summary>
        public RatePlan? Plan(Guid? id) => id is null ? null : _plans.GetValueOrDefault(id.Value);

        /// <summary>The catalogue item a booking's nights are posted as.</summary>
        public CatalogueEntry? NightItem(Guid roomTypeId)
        {
            var type = _types.GetValueOrDefault(roomTypeId);
            // Null when either the type or its night item is missing, so callers cannot tell
            // which.
            return type is null ? null : _items.GetValueOrDefault(type.NightItemId);
        }

        /// <summary>The amounts for one night, or why there are none.</summary>
        public (CatalogueEntry? Item, NightRate? Rate, string? Reason) Price(
            Booking booking, DateOnly night)
        {
            var item = NightItem(booking.RoomTypeId);
            // A missing item stops pricing before the rate plan is looked at.
            if (item is null)
                return (null, null, "The room type's item is not in the catalogue.");
            // A null plan is passed through as it is; RateRules decides what that means for the
            // night.
            var (rate, reason) = RateRules.For(item, Plan(booking.RatePlanId), night);
            return (item, rate, reason);
        }
    }
}
