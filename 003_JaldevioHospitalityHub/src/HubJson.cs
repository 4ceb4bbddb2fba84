/*
 * Serializes Order, Booking and Folio through their snapshot types. On write, each converter turns
 * the object into its snapshot; on read, it deserializes the snapshot and rebuilds the object from
 * it. The same options are passed to these inner calls, so converters registered on Options also
 * apply inside the snapshots.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Rooms;

namespace Jaldevio.Hospitality.Hub;

// Domain objects cross the wire as their snapshots.
public static class HubJson
{
    /// <summary>
    /// One shared instance that holds all three converters; callers pass it to JsonSerializer.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Make();

    private static JsonSerializerOptions Make() => new()
    {
        Converters =
        {
            new SnapshotConverter<Order, OrderSnapshot>(x => x.Snapshot(), Order.FromSnapshot),
            new SnapshotConverter<Booking, BookingSnapshot>(x => x.Snapshot(), Booking.FromSnapshot),
            new SnapshotConverter<Folio, FolioSnapshot>(x => x.Snapshot(), Folio.FromSnapshot),
        },
    };

    private sealed class SnapshotConverter<T, TSnapshot> : JsonConverter<T>
    {
        private readonly Func<T, TSnapshot>  toSnapshot;
        private readonly Func<TSnapshot, T>  fromSnapshot;

        public SnapshotConverter(Func<T, TSnapshot> toSnapshot, Func<TSnapshot, T> fromSnapshot)
        {
            this.toSnapshot  = toSnapshot;
            this.fromSnapshot = fromSnapshot;
        }

        /// <summary>
        /// A JSON null yields a null snapshot, which becomes a JsonException naming T instead of
        /// reaching fromSnapshot.
        /// </summary>
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            fromSnapshot(JsonSerializer.Deserialize<TSnapshot>(ref reader, options)
                         ?? throw new JsonException($"A {typeof(T).Name} cannot be empty."));

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, toSnapshot(value), options);
    }
}
