-- The schema of the tables that the library reads and writes, for SQLite (the stand-in for SQL Server).

CREATE TABLE TblTransactionMasterBase (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IslemTipId INTEGER,
    TipId INTEGER,
    ModeId INTEGER,
    CariId INTEGER,
    RiskId INTEGER,
    KisiId INTEGER,
    ProjeId INTEGER,
    IrsaliyeId INTEGER,
    IstisnaId INTEGER,
    ReferansId INTEGER,
    Tarih TEXT,
    VadeTarih TEXT,
    Onaylandi INTEGER,
    Normal INTEGER,
    EntegreSeri TEXT,
    EntegreNo TEXT,
    Aciklama TEXT,
    Aciklama2 TEXT,
    Aciklama3 TEXT,
    GenelToplam REAL,
    GirisStockHareketeYaz INTEGER,
    CikisStockHareketeYaz INTEGER,
    IsletmeId INTEGER,
    FirmaId INTEGER,
    SubeId INTEGER
);

CREATE TABLE TblTransactionDetailBase (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    MasterId INTEGER,
    StockId INTEGER,
    BirimId INTEGER,
    StokBirimId INTEGER,
    DepoId INTEGER,
    GirisDepoId INTEGER,
    CikisDepoId INTEGER,
    RiskId INTEGER,
    StockSeriId INTEGER,
    Miktar REAL,
    MFMiktar REAL,
    StokMiktar REAL,
    StokBirimMiktar REAL,
    Fiyat REAL,
    IskontoToplam REAL,
    KdvTutar REAL,
    ToplamVergi REAL,
    ToplamTutar REAL,
    TeslimMiktar REAL,
    BakiyeMiktar REAL,
    CariBakiye REAL,
    AgirlikNet REAL,
    SonKulTar TEXT,
    SonKulQuantities TEXT,
    GirisStockHareketeYaz INTEGER,
    CikisStockHareketeYaz INTEGER,
    IsletmeId INTEGER,
    FirmaId INTEGER,
    SubeId INTEGER
);

CREATE TABLE TblTransactionMasterSoforBase (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    MasterId INTEGER,
    IsletmeId INTEGER,
    FirmaId INTEGER,
    SubeId INTEGER
);

CREATE TABLE TblStockHareket (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IslemId INTEGER,
    IslemTipiId INTEGER,
    IslemDetayId INTEGER,
    StockId INTEGER,
    BirimId INTEGER,
    DepoId INTEGER,
    GirisDepoId INTEGER,
    CikisDepoId INTEGER,
    MarkaId INTEGER,
    ReferansId INTEGER,
    StockSeriId INTEGER,
    Miktar REAL,
    BirimMiktar REAL,
    BirimFiyat REAL,
    NetFiyat REAL,
    Kdv REAL,
    Tutar REAL,
    IskontoToplam REAL,
    ToplamTutar REAL,
    ToplamVergi REAL,
    TeslimMiktar REAL,
    BakiyeMiktar REAL,
    CariBakiye REAL,
    AgirlikToplam REAL,
    Normal INTEGER,
    Tarih TEXT,
    Vade TEXT,
    FisNo TEXT,
    Aciklama TEXT,
    Aciklama2 TEXT,
    Aciklama3 TEXT,
    SonKulQuantities TEXT,
    IsletmeId INTEGER,
    FirmaId INTEGER,
    SubeId INTEGER
);

CREATE TABLE TblStockBakiye (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StockId INTEGER,
    BirimId INTEGER,
    DepoId INTEGER,
    Bakiye REAL,
    IsletmeId INTEGER,
    FirmaId INTEGER,
    SubeId INTEGER
);

CREATE TABLE TblStockBakiyeSkt (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StockId INTEGER,
    BirimId INTEGER,
    DepoId INTEGER,
    Skt TEXT,
    Bakiye REAL,
    Tip INTEGER,
    IsletmeId INTEGER,
    FirmaId INTEGER,
    SubeId INTEGER
);

CREATE TABLE TblStockMaster (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    MarkaId INTEGER,
    VarsayilanBirimId INTEGER,
    PerakendeFiyat REAL,
    AlisFiyat REAL,
    SubeId INTEGER
);

CREATE TABLE TblStockBirimDonusum (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StockId INTEGER,
    BirimId INTEGER,
    ToBirimId INTEGER,
    Deger REAL
);

CREATE TABLE TblStockRiskMarka (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    MarkaId INTEGER,
    RiskId INTEGER
);

CREATE TABLE TblStockDepoHareketEvrakTip (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IslemTipId INTEGER,
    DepoId INTEGER
);

CREATE TABLE TblStockRprFiyat (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StockId INTEGER,
    BirimId INTEGER,
    Fiyat REAL
);

CREATE TABLE TblCustomerHareket (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IslemId INTEGER,
    IslemTipiId INTEGER,
    RiskId INTEGER,
    CariId INTEGER,
    Tarih TEXT,
    Borc REAL,
    Alacak REAL,
    Bakiye REAL,
    VadeTarih TEXT,
    KisiId INTEGER,
    ProjeId INTEGER,
    Onaylandi INTEGER,
    BelgeNo TEXT,
    IsletmeId INTEGER,
    FirmaId INTEGER,
    SubeId INTEGER
);

CREATE TABLE TblCustomerBakiye (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CariId INTEGER,
    RiskId INTEGER,
    Bakiye REAL,
    IsletmeId INTEGER,
    FirmaId INTEGER,
    SubeId INTEGER,
    OlusturanId INTEGER
);

CREATE TABLE TblOptions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Modul TEXT,
    Name TEXT,
    ParamValue TEXT,
    IsletmeId INTEGER,
    FirmaId INTEGER,
    SubeId INTEGER
);

CREATE TABLE TblCustomerIstisna (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CariId INTEGER,
    IstisnaId INTEGER
);

CREATE TABLE TblStockIstisna (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StockId INTEGER,
    IstisnaId INTEGER
);

CREATE TABLE TblKampanyaFiyatTanim (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Varsayilan INTEGER,
    SubeId INTEGER
);

CREATE TABLE TblKampanyaCariFiyat (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FiyatId INTEGER,
    CariId INTEGER,
    Tip INTEGER
);

CREATE TABLE TblKampanyaOzelFiyat (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FiyatId INTEGER,
    StockId INTEGER,
    BirimId INTEGER,
    BrFiyat REAL,
    Isk1 REAL,
    Isk2 REAL,
    Isk3 REAL,
    Isk4 REAL,
    Isk5 REAL,
    Isk6 REAL,
    Bastar TEXT,
    BitTar TEXT,
    OlusturmaTarih TEXT
);

CREATE TABLE TblKampanyaMarkaFiyat (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FiyatId INTEGER,
    MarkaId INTEGER,
    BirimId INTEGER,
    SubeId INTEGER,
    BrFiyat REAL,
    Isk1 REAL,
    Isk2 REAL,
    Isk3 REAL,
    Isk4 REAL,
    Isk5 REAL,
    Isk6 REAL,
    BrFiyat_Genel INTEGER,
    Isk1_Genel INTEGER,
    Isk2_Genel INTEGER,
    Isk3_Genel INTEGER,
    Isk4_Genel INTEGER,
    Isk5_Genel INTEGER,
    Isk6_Genel INTEGER
);
