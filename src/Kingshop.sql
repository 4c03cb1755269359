-- Kingshop database (SQLite). Run by the data layer when the tables are missing.
-- Times are text 'yyyy-MM-dd HH:mm:ss'.
CREATE TABLE IF NOT EXISTS KS2_Customer (
    KSCustomer_ID TEXT PRIMARY KEY,
    PlatformID INTEGER NOT NULL DEFAULT 0,
    Warehouse_No TEXT,
    DelCustomer_ID TEXT,
    OrderBeginTime TEXT,
    OrderInterval INTEGER NOT NULL DEFAULT 0,
    StockBeginTime TEXT,
    StockInterval INTEGER NOT NULL DEFAULT 0,
    ExchangeBeginTime TEXT,
    ExchangeInterval INTEGER NOT NULL DEFAULT 0,
    GoodsBeginTime TEXT,
    GoodsInterval INTEGER NOT NULL DEFAULT 0,
    IsAutoDownload INTEGER NOT NULL DEFAULT 0,
    IsAutoStock INTEGER NOT NULL DEFAULT 0,
    IsAutoReturn INTEGER NOT NULL DEFAULT 0,
    IsAutoReturnCentral INTEGER NOT NULL DEFAULT 0,
    IsAutoExchange INTEGER NOT NULL DEFAULT 0,
    IsAutoGoods INTEGER NOT NULL DEFAULT 0,
    IsOXO INTEGER NOT NULL DEFAULT 0,
    IsAG INTEGER NOT NULL DEFAULT 0,
    IsFullLink INTEGER NOT NULL DEFAULT 0,
    IsIntentRefund INTEGER NOT NULL DEFAULT 0,
    IsJITX INTEGER NOT NULL DEFAULT 0,
    IsOwnPick INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS KS2_Options (
    KSCustomer_ID TEXT NOT NULL DEFAULT '',
    OptionsKey TEXT NOT NULL,
    OptionsValue TEXT,
    PRIMARY KEY (KSCustomer_ID, OptionsKey)
);

CREATE TABLE IF NOT EXISTS KS2_RetailOrder (
    RetailOrderID INTEGER PRIMARY KEY AUTOINCREMENT,
    KSCustomer_ID TEXT NOT NULL,
    EOrderID TEXT NOT NULL,
    BuyerNick TEXT,
    Status TEXT NOT NULL,
    OnlineStatus TEXT,
    Warehouse_No TEXT,
    LogisticsNo TEXT,
    DownloadTime TEXT
);
CREATE INDEX IF NOT EXISTS IX_KS2_RetailOrder_EOrderID ON KS2_RetailOrder (KSCustomer_ID, EOrderID);

CREATE TABLE IF NOT EXISTS KS2_RetailOrderDetail (
    RetailOrderID INTEGER NOT NULL,
    Barcode TEXT,
    Qty INTEGER NOT NULL DEFAULT 0,
    IsGift INTEGER NOT NULL DEFAULT 0,
    Warehouse_No TEXT
);
CREATE INDEX IF NOT EXISTS IX_KS2_RetailOrderDetail_Order ON KS2_RetailOrderDetail (RetailOrderID);

CREATE TABLE IF NOT EXISTS KS2_Stock (
    Warehouse_No TEXT NOT NULL,
    Barcode TEXT NOT NULL,
    Qty INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (Warehouse_No, Barcode)
);

CREATE TABLE IF NOT EXISTS KS2_StockSyncLog (
    KSCustomer_ID TEXT NOT NULL,
    Barcode TEXT,
    Qty INTEGER NOT NULL DEFAULT 0,
    SyncTime TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS KS2_OnlineGoods (
    KSCustomer_ID TEXT NOT NULL,
    SkuID TEXT NOT NULL,
    Barcode TEXT,
    Qty INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (KSCustomer_ID, SkuID)
);

CREATE TABLE IF NOT EXISTS KS2_RPromo (
    Barcode TEXT NOT NULL,
    GiftBarcode TEXT NOT NULL,
    GiftQty INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS KS2_OnlineRefund (
    RefundID TEXT PRIMARY KEY,
    KSCustomer_ID TEXT NOT NULL,
    EOrderID TEXT,
    Barcode TEXT,
    Qty INTEGER NOT NULL DEFAULT 0,
    Status TEXT,
    IsIntent INTEGER NOT NULL DEFAULT 0,
    IsReturned INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS KS2_OnlineExchange (
    ExchangeID TEXT PRIMARY KEY,
    KSCustomer_ID TEXT NOT NULL,
    EOrderID TEXT,
    Barcode TEXT,
    NewBarcode TEXT,
    Qty INTEGER NOT NULL DEFAULT 0,
    Status TEXT
);
