namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>Reserved / Checked in / Checked out. A Cancelled booking keeps its
/// row: the clearest answer to "we were charged for a cancelled booking" is a record of who
/// cancelled and when (doctrine 093 d8). No delete path.</summary>
public enum BookingStatus { Reserved = 1, CheckedIn = 2, CheckedOut = 3, Cancelled = 4, NoShow = 5 }
/// <summary>
/// Values start at 1, so a zero source stands for no value.
/// </summary>
public enum BookingSource { WalkIn = 1, Phone = 2, WhatsApp = 3, Agent = 4, Other = 5 }

/// <summary>
/// What housekeeping says about a room — one of four (a fuller model adds
/// Inspected/In Maintenance too; we cut those until a property asks).
/// OutOfOrder is maintenance's, and the only status that
/// takes a room OFF the conversion denominator (02 §9).
/// A room becomes Occupied when the guest has it, VacantDirty at checkout and VacantClean only
/// after housekeeping signs off. Monotone: nothing un-occupies a room but its own checkout.
/// </summary>
public enum HousekeepingStatus { VacantClean = 1, VacantDirty = 2, Occupied = 3, OutOfOrder = 4 }

/// <summary>Revenue rows. Supersedes the &lt;see cref="Booking"/>.Total column note.</summary>
public enum ChargeSource { RoomNight = 1, Restaurant = 2, Bar = 3, Extra = 4 }

/// <summary>An open folio is a guest owing money (02 §3.6): at checkout it becomes the sale's
/// folio tender. Settled means every minor left in it went out as a real receipted payment —
/// Outstanding reads 0 whenever a tender is posted, so the two must never separate.</summary>
public enum FolioStatus { Open = 1, Settled = 2, WrittenOff = 3 }

/// <summary>
/// Values start at 1, so an unset zero is not a valid ID type.
/// </summary>
public enum IdType { NationalId = 1, Passport = 2, DrivingPermit = 3, Other = 4 }
