namespace Jaldevio.Hospitality.Data;

/// <summary>One return, as recorded on this copy of the till.</summary>
public sealed class ReturnRow
{
    public Guid ReturnId { get; set; }
    public string ReturnNo { get; set; } = "";
    /// <summary>
    /// Numbered from ReturnCounterRow, separately from sale receipts.
    /// </summary>
    public long Sequence { get; set; }
    public DateTimeOffset At { get; set; }
    public Guid CashierId { get; set; }
    public string CashierName { get; set; } = "";
    public Guid ApprovedBy { get; set; }
    public string ApprovedByName { get; set; } = "";
    /// <summary>
    /// A return always belongs to a shift, unlike a sale whose ShiftId may be null.
    /// </summary>
    public string ShiftId { get; set; } = "";
    public Guid SaleId { get; set; }
    public string OriginalReceiptNo { get; set; } = "";
    /// <summary>
    /// The catalogue version the returned lines were priced against, so later catalogue changes do
    /// not alter the record.
    /// </summary>
    public long CatalogueVersion { get; set; }
    /// <summary>Where the money was given back.</summary>
    public int RefundMethod { get; set; }
    public string? Provider { get; set; }
    public string? Reference { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// Amounts ending in Minor are whole minor currency units, kept as integers so totals add up
    /// without rounding drift.
    /// </summary>
    public long TotalMinor { get; set; }
    public long VatMinor { get; set; }
    public int PrintCount { get; set; }
    public List<ReturnLineRow> Lines { get; set; } = [];
}

/// <summary>One returned line: what went back and the money given back.</summary>
public sealed class ReturnLineRow
{
    public Guid ReturnId { get; set; }
    public int LineNo { get; set; }
    public Guid SaleLineId { get; set; }
    public Guid ItemId { get; set; }
    public string Name { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Unit { get; set; } = "";
    public long UnitPriceMinor { get; set; }
    /// <summary>
    /// Decimal because quantities may be fractional for measured units.
    /// </summary>
    public decimal Quantity { get; set; }
    public int TaxClass { get; set; }
    public long DiscountMinor { get; set; }
    public long NetMinor { get; set; }
    public long VatMinor { get; set; }
}

/// <summary>The device-wide return counter.</summary>
public sealed class ReturnCounterRow
{
    /// <summary>
    /// Always 1: one counter row for the whole device.
    /// </summary>
    public int Id { get; set; } = 1;
    public long LastSequence { get; set; }
}

/// <summary>
/// This till computer and its place in Jaldevio Books: a single row.
/// </summary>
public sealed class DeviceRow
{
    /// <summary>
    /// Always 1: the table holds exactly one device row.
    /// </summary>
    public int Id { get; set; } = 1;
    public Guid TenantId { get; set; }
    public Guid DeviceId { get; set; }
    public Guid TillId { get; set; }
    public Guid OutletId { get; set; }
    public string TillName { get; set; } = "";
    public string OutletName { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string DevicePrefix { get; set; } = "";
    public string BooksBaseUrl { get; set; } = "";
    /// <summary>
    /// Protected for this computer and user; after a restore it is rewritten by RecoveryRestore.
    /// </summary>
    public string SecretProtected { get; set; } = "";
    public DateTimeOffset PairedAt { get; set; }
}

/// <summary>A person who can mind the till, with the PIN kept only as a one-way fingerprint.</summary>
public sealed class CashierRow
{
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// Null when the person has no PIN set.
    /// </summary>
    public string? PinHash { get; set; }
    public int FailedPinCount { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public DateTimeOffset? LastSignInAt { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>One product on this till's copy of the catalogue, as Books last sent it.</summary>
public sealed class ItemRow
{
    public Guid ItemId { get; set; }
    public string Name { get; set; } = "";
    public string Sku { get; set; } = "";
    public bool IsIngredient { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// How many retail units make up one wholesale unit.
    /// </summary>
    public int UnitConversionFactor { get; set; }
    public long PriceMinor { get; set; }
    public int TaxClass { get; set; }
    public string RetailUnit { get; set; } = "";
    public string WholesaleUnit { get; set; } = "";
    public string? AttributesJson { get; set; }
    /// <summary>Every barcode the item answers to.</summary>
    public List<BarcodeRow> Barcodes { get; set; } = [];
    /// <summary>
    /// Nullable: null means Books did not say.
    /// </summary>
    public bool? IsService { get; set; }
    public long Version { get; set; }
}

public sealed class BarcodeRow
{
    public Guid ItemId { get; set; }
    /// <summary>
    /// One row per barcode; an item can have several.
    /// </summary>
    public string Barcode { get; set; } = "";
}

/// <summary>One on-hand and low-stock line.</summary>
public sealed class StockHintRow
{
    public Guid ItemId { get; set; }
    public decimal OnHand { get; set; }
    public bool Low { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>Where the last pull from Jaldevio Books left off; the single row this till ever holds.</summary>
public sealed class SyncStateRow
{
    public int Id { get; set; } = 1;
    public long CatalogueVersion { get; set; }
    public string? CatalogueHash { get; set; }
    public DateTimeOffset? CatalogueSyncedAt { get; set; }
    public DateTimeOffset? RosterSyncedAt { get; set; }
    public DateTimeOffset? StockSyncedAt { get; set; }
}

/// <summary>One recorded incident.</summary>
public sealed class AuditRow
{
    public long Id { get; set; }
    public DateTimeOffset At { get; set; }
    public string Kind { get; set; } = "";
    public Guid? UserId { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class SaleRow
{
    public Guid SaleId { get; set; }
    /// <summary>Device-wide rising number; the source of the receipt number.</summary>
    public long Sequence { get; set; }
    public string ReceiptNo { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public Guid CashierId { get; set; }
    public string CashierName { get; set; } = "";
    /// <summary>
    /// Together with ItemQuantity, lets the sale list show counts without loading lines.
    /// </summary>
    public int LineCount { get; set; }
    /// <summary>Units sold across the lines.</summary>
    public decimal ItemQuantity { get; set; }
    public long SubtotalMinor { get; set; }
    public long DiscountMinor { get; set; }
    public long VatMinor { get; set; }
    /// <summary>
    /// The amount the total was rounded by, kept so subtotal, discount, VAT and rounding can be
    /// reconciled with the total.
    /// </summary>
    public long RoundingMinor { get; set; }
    public long TotalMinor { get; set; }
    public long ChangeMinor { get; set; }
    public int PrintCount { get; set; }
    /// <summary>
    /// Null when the sale was not made within a shift.
    /// </summary>
    public string? ShiftId { get; set; }
    public long CatalogueVersion { get; set; }
    public long TipCashMinor { get; set; }
    public long TipMobileMinor { get; set; }
    /// <summary>Set when the sale has been voided.</summary>
    public DateTimeOffset? VoidedAt { get; set; }
    public string? VoidReason { get; set; }
    public string? VoidedByName { get; set; }
    public Guid? VoidApprovedBy { get; set; }
    /// <summary>VAT per class, as JSON.</summary>
    public string TaxJson { get; set; } = "[]";
    public List<SaleLineRow> Lines { get; set; } = [];
    public List<SalePaymentRow> Payments { get; set; } = [];
}

public sealed class SaleLineRow
{
    public Guid SaleId { get; set; }
    public int LineNo { get; set; }
    /// <summary>Cart line, not the item.</summary>
    public Guid LineId { get; set; }
    public Guid ItemId { get; set; }
    public string Name { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Unit { get; set; } = "";
    public long UnitPriceMinor { get; set; }
    public decimal Quantity { get; set; }
    public int TaxClass { get; set; }
    /// <summary>
    /// The percentage as entered; DiscountMinor holds the money it came to.
    /// </summary>
    public decimal DiscountPercent { get; set; }
    public long DiscountMinor { get; set; }
    public long NetMinor { get; set; }
    public long VatMinor { get; set; }
    public Guid? DiscountApprovedBy { get; set; }
}

public sealed class SalePaymentRow
{
    public Guid SaleId { get; set; }
    public int PayNo { get; set; }
    public int Method { get; set; }
    public long AmountMinor { get; set; }
    public string? Provider { get; set; }
    public string? Reference { get; set; }
}

public sealed class ReceiptCounterRow
{
    /// <summary>The single counter row; 1 for the whole till.</summary>
    public int Id { get; set; } = 1;
    /// <summary>Last number handed out.</summary>
    public long LastSequence { get; set; }
}

public sealed class SettingRow
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Settings are stored as text; callers parse the value.
    /// </summary>
    public string Value { get; set; } = "";
}
