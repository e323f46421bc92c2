-- Stand-in for the host program's database: the tables and columns the plug-in's SQL uses (SQLite).
CREATE TABLE Items (
    Id INTEGER PRIMARY KEY,
    code TEXT,
    name TEXT,
    group_Id INTEGER,
    default_Loc_Id INTEGER,
    fld1 TEXT,
    fld2 TEXT,
    fld4 TEXT,
    avg_wt REAL,
    barcode TEXT,
    splFld1 TEXT,
    modifiedOn TEXT,
    is_deleted INTEGER DEFAULT 0
);

CREATE TABLE Item_groups (
    Id INTEGER PRIMARY KEY,
    group_name TEXT,
    classification TEXT,
    packing_label TEXT,
    last_updated_price REAL,
    is_deleted INTEGER DEFAULT 0
);

CREATE TABLE Item_rates (
    item_Id INTEGER,
    rate REAL
);

CREATE TABLE Locations (
    Id INTEGER PRIMARY KEY,
    name TEXT,
    is_deleted INTEGER DEFAULT 0
);

CREATE TABLE Stock_register (
    item_Id INTEGER,
    Loc_Id INTEGER,
    type TEXT,
    ledger_type INTEGER,
    ref_no TEXT,
    ref_dt TEXT,
    batch_no TEXT,
    Unique_Batch_ID TEXT,
    qty REAL,
    rate REAL,
    weight REAL,
    fld1 TEXT,
    fld2 TEXT,
    fld4 TEXT,
    nil_stock INTEGER
);

CREATE TABLE Purchase_invoice (
    item_Id INTEGER,
    Unique_Batch_ID TEXT,
    qty REAL,
    selling_rate REAL,
    weight REAL,
    fld2 TEXT,
    fld4 TEXT,
    nil_stock INTEGER
);

CREATE TABLE Sales_invoice (
    type TEXT,
    Unique_Batch_ID TEXT,
    qty REAL
);

CREATE TABLE WorkOrder_header (
    ledger_type INTEGER,
    ref_no TEXT,
    ref_dt TEXT,
    assembled_by INTEGER
);

CREATE TABLE Brokerage (
    id INTEGER PRIMARY KEY,
    name TEXT,
    is_deleted INTEGER DEFAULT 0
);
