-- The first schema: every table of HospitalityDbContext, and the rows the stores expect to find.
-- Run by SchemaMigrator inside one transaction, after Initialize has set WAL.

CREATE TABLE "AuditLog" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_AuditLog" PRIMARY KEY AUTOINCREMENT,
    "At" TEXT NOT NULL,
    "Kind" TEXT NOT NULL,
    "UserId" TEXT NULL,
    "Detail" TEXT NOT NULL
);

CREATE TABLE "Booking" (
    "BookingId" TEXT NOT NULL CONSTRAINT "PK_Booking" PRIMARY KEY,
    "Number" INTEGER NOT NULL,
    "GuestName" TEXT NOT NULL,
    "Phone" TEXT NULL,
    "Email" TEXT NULL,
    "Arrival" TEXT NOT NULL,
    "Departure" TEXT NOT NULL,
    "RoomTypeId" TEXT NOT NULL,
    "RoomId" TEXT NULL,
    "Adults" INTEGER NOT NULL,
    "Children" INTEGER NOT NULL,
    "RatePlanId" TEXT NULL,
    "Source" INTEGER NOT NULL,
    "Notes" TEXT NULL,
    "Status" INTEGER NOT NULL,
    "CreatedAt" TEXT NOT NULL,
    "Overbooked" INTEGER NOT NULL,
    "OverbookApprovedBy" TEXT NULL,
    "CloseReason" TEXT NULL,
    "CloseApprovedBy" TEXT NULL,
    "RegistrationJson" TEXT NULL,
    "CheckedInAt" TEXT NULL,
    "CheckedOutAt" TEXT NULL,
    "Version" INTEGER NOT NULL
);

CREATE TABLE "BookingDeposit" (
    "DepositId" TEXT NOT NULL CONSTRAINT "PK_BookingDeposit" PRIMARY KEY,
    "BookingId" TEXT NOT NULL,
    "Method" INTEGER NOT NULL,
    "AmountMinor" INTEGER NOT NULL,
    "Provider" TEXT NULL,
    "Reference" TEXT NULL,
    "TakenAt" TEXT NOT NULL,
    "TakenBy" TEXT NOT NULL,
    "ShiftId" TEXT NULL,
    "Status" INTEGER NOT NULL,
    "AppliedToFolioId" TEXT NULL,
    "ForfeitedMinor" INTEGER NOT NULL,
    "Reason" TEXT NULL,
    "ApprovedBy" TEXT NULL
);

CREATE TABLE "BusinessDay" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_BusinessDay" PRIMARY KEY,
    "CurrentDate" TEXT NOT NULL,
    "LastAudited" TEXT NULL
);

CREATE TABLE "Cashier" (
    "UserId" TEXT NOT NULL CONSTRAINT "PK_Cashier" PRIMARY KEY,
    "DisplayName" TEXT NOT NULL,
    "Role" TEXT NOT NULL,
    "PinHash" TEXT NULL,
    "FailedPinCount" INTEGER NOT NULL,
    "LockedUntil" TEXT NULL,
    "LastSignInAt" TEXT NULL,
    "IsActive" INTEGER NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "CatalogueItem" (
    "ItemId" TEXT NOT NULL CONSTRAINT "PK_CatalogueItem" PRIMARY KEY,
    "Name" TEXT NOT NULL,
    "Sku" TEXT NOT NULL,
    "IsIngredient" INTEGER NOT NULL,
    "IsActive" INTEGER NOT NULL,
    "UnitConversionFactor" INTEGER NOT NULL,
    "PriceMinor" INTEGER NOT NULL,
    "TaxClass" INTEGER NOT NULL,
    "RetailUnit" TEXT NOT NULL,
    "WholesaleUnit" TEXT NOT NULL,
    "AttributesJson" TEXT NULL,
    "IsService" INTEGER NULL,
    "Version" INTEGER NOT NULL
);

CREATE TABLE "Counter" (
    "Name" TEXT NOT NULL CONSTRAINT "PK_Counter" PRIMARY KEY,
    "Last" INTEGER NOT NULL
);

CREATE TABLE "Device" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Device" PRIMARY KEY,
    "TenantId" TEXT NOT NULL,
    "DeviceId" TEXT NOT NULL,
    "TillId" TEXT NOT NULL,
    "OutletId" TEXT NOT NULL,
    "TillName" TEXT NOT NULL,
    "OutletName" TEXT NOT NULL,
    "DeviceName" TEXT NOT NULL,
    "DevicePrefix" TEXT NOT NULL,
    "BooksBaseUrl" TEXT NOT NULL,
    "SecretProtected" TEXT NOT NULL,
    "PairedAt" TEXT NOT NULL
);

CREATE TABLE "DiningOrder" (
    "OrderId" TEXT NOT NULL CONSTRAINT "PK_DiningOrder" PRIMARY KEY,
    "Number" INTEGER NOT NULL,
    "Kind" INTEGER NOT NULL,
    "TableId" TEXT NULL,
    "Label" TEXT NOT NULL,
    "Covers" INTEGER NOT NULL,
    "WaiterId" TEXT NOT NULL,
    "WaiterName" TEXT NOT NULL,
    "OpenedAt" TEXT NOT NULL,
    "Status" INTEGER NOT NULL,
    "CloseReason" TEXT NULL,
    "CloseApprovedBy" TEXT NULL,
    "LinesJson" TEXT NOT NULL,
    "Version" INTEGER NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "DiningTable" (
    "TableId" TEXT NOT NULL CONSTRAINT "PK_DiningTable" PRIMARY KEY,
    "SectionId" TEXT NULL,
    "Name" TEXT NOT NULL,
    "Seats" INTEGER NOT NULL,
    "IsActive" INTEGER NOT NULL
);

CREATE TABLE "FloorSection" (
    "SectionId" TEXT NOT NULL CONSTRAINT "PK_FloorSection" PRIMARY KEY,
    "Name" TEXT NOT NULL,
    "SortOrder" INTEGER NOT NULL,
    "IsActive" INTEGER NOT NULL
);

CREATE TABLE "Folio" (
    "FolioId" TEXT NOT NULL CONSTRAINT "PK_Folio" PRIMARY KEY,
    "Number" INTEGER NOT NULL,
    "BookingId" TEXT NOT NULL,
    "GuestName" TEXT NOT NULL,
    "RoomId" TEXT NOT NULL,
    "RoomNumber" TEXT NOT NULL,
    "OpenedAt" TEXT NOT NULL,
    "Status" INTEGER NOT NULL,
    "CloseReason" TEXT NULL,
    "CloseApprovedBy" TEXT NULL,
    "SettledSaleId" TEXT NULL,
    "LinesJson" TEXT NOT NULL,
    "Version" INTEGER NOT NULL
);

CREATE TABLE "HubStation" (
    "StationId" TEXT NOT NULL CONSTRAINT "PK_HubStation" PRIMARY KEY,
    "Name" TEXT NOT NULL,
    "SecretProtected" TEXT NOT NULL,
    "PairedAt" TEXT NOT NULL,
    "LastSeenAt" TEXT NULL,
    "Revoked" INTEGER NOT NULL
);

CREATE TABLE "ItemStation" (
    "ItemId" TEXT NOT NULL CONSTRAINT "PK_ItemStation" PRIMARY KEY,
    "Station" INTEGER NOT NULL
);

CREATE TABLE "KitchenTicket" (
    "TicketId" TEXT NOT NULL CONSTRAINT "PK_KitchenTicket" PRIMARY KEY,
    "OrderId" TEXT NOT NULL,
    "OrderNumber" INTEGER NOT NULL,
    "Label" TEXT NOT NULL,
    "WaiterName" TEXT NOT NULL,
    "Station" INTEGER NOT NULL,
    "Course" INTEGER NOT NULL,
    "Kind" INTEGER NOT NULL,
    "At" TEXT NOT NULL,
    "Status" INTEGER NOT NULL,
    "LinesJson" TEXT NOT NULL,
    "PrintedAt" TEXT NULL,
    "ReadyAt" TEXT NULL
);

CREATE TABLE "NightAudit" (
    "Night" TEXT NOT NULL CONSTRAINT "PK_NightAudit" PRIMARY KEY,
    "RunAt" TEXT NOT NULL,
    "RunByName" TEXT NOT NULL,
    "PostedCount" INTEGER NOT NULL,
    "PostedMinor" INTEGER NOT NULL,
    "NotPostedJson" TEXT NOT NULL,
    "OverdueJson" TEXT NOT NULL,
    "NotArrivedJson" TEXT NOT NULL
);

CREATE TABLE "Outbox" (
    "Id" TEXT NOT NULL CONSTRAINT "PK_Outbox" PRIMARY KEY,
    "Kind" TEXT NOT NULL,
    "Key" TEXT NOT NULL,
    "PayloadJson" TEXT NOT NULL,
    "Status" INTEGER NOT NULL,
    "CreatedAt" TEXT NOT NULL,
    "Attempts" INTEGER NOT NULL,
    "NextAttemptAt" TEXT NOT NULL,
    "LastError" TEXT NULL,
    "ResultJson" TEXT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "RatePlan" (
    "RatePlanId" TEXT NOT NULL CONSTRAINT "PK_RatePlan" PRIMARY KEY,
    "RoomTypeId" TEXT NOT NULL,
    "Name" TEXT NOT NULL,
    "RateMinor" INTEGER NOT NULL,
    "FromDate" TEXT NULL,
    "ToDate" TEXT NULL,
    "DaysMask" INTEGER NOT NULL,
    "IsActive" INTEGER NOT NULL
);

CREATE TABLE "ReceiptCounter" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ReceiptCounter" PRIMARY KEY,
    "LastSequence" INTEGER NOT NULL
);

CREATE TABLE "ReturnCounter" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ReturnCounter" PRIMARY KEY,
    "LastSequence" INTEGER NOT NULL
);

CREATE TABLE "Room" (
    "RoomId" TEXT NOT NULL CONSTRAINT "PK_Room" PRIMARY KEY,
    "Number" TEXT NOT NULL,
    "RoomTypeId" TEXT NOT NULL,
    "Floor" TEXT NULL,
    "Status" INTEGER NOT NULL,
    "IsActive" INTEGER NOT NULL,
    "StatusNote" TEXT NULL
);

CREATE TABLE "RoomType" (
    "RoomTypeId" TEXT NOT NULL CONSTRAINT "PK_RoomType" PRIMARY KEY,
    "Name" TEXT NOT NULL,
    "MaxAdults" INTEGER NOT NULL,
    "MaxChildren" INTEGER NOT NULL,
    "NightItemId" TEXT NOT NULL,
    "IsActive" INTEGER NOT NULL,
    "StayHours" INTEGER NOT NULL,
    "SharesRoomsWithTypeId" TEXT NULL
);

CREATE TABLE "Sale" (
    "SaleId" TEXT NOT NULL CONSTRAINT "PK_Sale" PRIMARY KEY,
    "Sequence" INTEGER NOT NULL,
    "ReceiptNo" TEXT NOT NULL,
    "At" TEXT NOT NULL,
    "CashierId" TEXT NOT NULL,
    "CashierName" TEXT NOT NULL,
    "LineCount" INTEGER NOT NULL,
    "ItemQuantity" TEXT NOT NULL,
    "SubtotalMinor" INTEGER NOT NULL,
    "DiscountMinor" INTEGER NOT NULL,
    "VatMinor" INTEGER NOT NULL,
    "RoundingMinor" INTEGER NOT NULL,
    "TotalMinor" INTEGER NOT NULL,
    "ChangeMinor" INTEGER NOT NULL,
    "PrintCount" INTEGER NOT NULL,
    "ShiftId" TEXT NULL,
    "CatalogueVersion" INTEGER NOT NULL,
    "TipCashMinor" INTEGER NOT NULL,
    "TipMobileMinor" INTEGER NOT NULL,
    "VoidedAt" TEXT NULL,
    "VoidReason" TEXT NULL,
    "VoidedByName" TEXT NULL,
    "VoidApprovedBy" TEXT NULL,
    "TaxJson" TEXT NOT NULL
);

CREATE TABLE "SaleReturn" (
    "ReturnId" TEXT NOT NULL CONSTRAINT "PK_SaleReturn" PRIMARY KEY,
    "ReturnNo" TEXT NOT NULL,
    "Sequence" INTEGER NOT NULL,
    "At" TEXT NOT NULL,
    "CashierId" TEXT NOT NULL,
    "CashierName" TEXT NOT NULL,
    "ApprovedBy" TEXT NOT NULL,
    "ApprovedByName" TEXT NOT NULL,
    "ShiftId" TEXT NOT NULL,
    "SaleId" TEXT NOT NULL,
    "OriginalReceiptNo" TEXT NOT NULL,
    "CatalogueVersion" INTEGER NOT NULL,
    "RefundMethod" INTEGER NOT NULL,
    "Provider" TEXT NULL,
    "Reference" TEXT NULL,
    "Reason" TEXT NOT NULL,
    "TotalMinor" INTEGER NOT NULL,
    "VatMinor" INTEGER NOT NULL,
    "PrintCount" INTEGER NOT NULL
);

CREATE TABLE "Setting" (
    "Key" TEXT NOT NULL CONSTRAINT "PK_Setting" PRIMARY KEY,
    "Value" TEXT NOT NULL
);

CREATE TABLE "Shift" (
    "ShiftId" TEXT NOT NULL CONSTRAINT "PK_Shift" PRIMARY KEY,
    "Sequence" INTEGER NOT NULL,
    "BusinessDate" TEXT NOT NULL,
    "OpenedAt" TEXT NOT NULL,
    "OpenedBy" TEXT NOT NULL,
    "OpenedByName" TEXT NOT NULL,
    "OpeningFloatMinor" INTEGER NOT NULL,
    "ClosedAt" TEXT NULL,
    "ClosedBy" TEXT NULL,
    "ClosedByName" TEXT NULL,
    "CountedCashMinor" INTEGER NULL,
    "OpenFlag" INTEGER NULL
);

CREATE TABLE "StockHint" (
    "ItemId" TEXT NOT NULL CONSTRAINT "PK_StockHint" PRIMARY KEY,
    "OnHand" TEXT NOT NULL,
    "Low" INTEGER NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "SyncState" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SyncState" PRIMARY KEY,
    "CatalogueVersion" INTEGER NOT NULL,
    "CatalogueHash" TEXT NULL,
    "CatalogueSyncedAt" TEXT NULL,
    "RosterSyncedAt" TEXT NULL,
    "StockSyncedAt" TEXT NULL
);

CREATE TABLE "CatalogueBarcode" (
    "ItemId" TEXT NOT NULL,
    "Barcode" TEXT NOT NULL,
    CONSTRAINT "PK_CatalogueBarcode" PRIMARY KEY ("ItemId", "Barcode"),
    CONSTRAINT "FK_CatalogueBarcode_CatalogueItem_ItemId" FOREIGN KEY ("ItemId") REFERENCES "CatalogueItem" ("ItemId") ON DELETE CASCADE
);

CREATE TABLE "SaleLine" (
    "SaleId" TEXT NOT NULL,
    "LineNo" INTEGER NOT NULL,
    "LineId" TEXT NOT NULL,
    "ItemId" TEXT NOT NULL,
    "Name" TEXT NOT NULL,
    "Sku" TEXT NOT NULL,
    "Unit" TEXT NOT NULL,
    "UnitPriceMinor" INTEGER NOT NULL,
    "Quantity" TEXT NOT NULL,
    "TaxClass" INTEGER NOT NULL,
    "DiscountPercent" TEXT NOT NULL,
    "DiscountMinor" INTEGER NOT NULL,
    "NetMinor" INTEGER NOT NULL,
    "VatMinor" INTEGER NOT NULL,
    "DiscountApprovedBy" TEXT NULL,
    CONSTRAINT "PK_SaleLine" PRIMARY KEY ("SaleId", "LineNo"),
    CONSTRAINT "FK_SaleLine_Sale_SaleId" FOREIGN KEY ("SaleId") REFERENCES "Sale" ("SaleId") ON DELETE CASCADE
);

CREATE TABLE "SalePayment" (
    "SaleId" TEXT NOT NULL,
    "PayNo" INTEGER NOT NULL,
    "Method" INTEGER NOT NULL,
    "AmountMinor" INTEGER NOT NULL,
    "Provider" TEXT NULL,
    "Reference" TEXT NULL,
    CONSTRAINT "PK_SalePayment" PRIMARY KEY ("SaleId", "PayNo"),
    CONSTRAINT "FK_SalePayment_Sale_SaleId" FOREIGN KEY ("SaleId") REFERENCES "Sale" ("SaleId") ON DELETE CASCADE
);

CREATE TABLE "SaleReturnLine" (
    "ReturnId" TEXT NOT NULL,
    "LineNo" INTEGER NOT NULL,
    "SaleLineId" TEXT NOT NULL,
    "ItemId" TEXT NOT NULL,
    "Name" TEXT NOT NULL,
    "Sku" TEXT NOT NULL,
    "Unit" TEXT NOT NULL,
    "UnitPriceMinor" INTEGER NOT NULL,
    "Quantity" TEXT NOT NULL,
    "TaxClass" INTEGER NOT NULL,
    "DiscountMinor" INTEGER NOT NULL,
    "NetMinor" INTEGER NOT NULL,
    "VatMinor" INTEGER NOT NULL,
    CONSTRAINT "PK_SaleReturnLine" PRIMARY KEY ("ReturnId", "LineNo"),
    CONSTRAINT "FK_SaleReturnLine_SaleReturn_ReturnId" FOREIGN KEY ("ReturnId") REFERENCES "SaleReturn" ("ReturnId") ON DELETE CASCADE
);

CREATE TABLE "CashMovement" (
    "ShiftId" TEXT NOT NULL,
    "No" INTEGER NOT NULL,
    "EventType" TEXT NOT NULL,
    "AmountMinor" INTEGER NOT NULL,
    "Narration" TEXT NULL,
    "At" TEXT NOT NULL,
    "By" TEXT NOT NULL,
    CONSTRAINT "PK_CashMovement" PRIMARY KEY ("ShiftId", "No"),
    CONSTRAINT "FK_CashMovement_Shift_ShiftId" FOREIGN KEY ("ShiftId") REFERENCES "Shift" ("ShiftId") ON DELETE CASCADE
);

-- The counters the stores increment; FirstAsync and Map.NextAsync expect these rows to exist.
INSERT INTO "ReceiptCounter" ("Id", "LastSequence") VALUES (1, 0);
INSERT INTO "ReturnCounter" ("Id", "LastSequence") VALUES (1, 0);
INSERT INTO "Counter" ("Name", "Last") VALUES ('order', 0), ('folio', 0), ('booking', 0);
