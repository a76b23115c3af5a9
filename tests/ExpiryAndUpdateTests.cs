/*
 * Covers expiry handling and the updating of saved documents. ExpiryTests checks that
 * CikisYaslandirmasktoneri converts an outgoing quantity to the default unit and spreads it over
 * dated batches, oldest first. It also checks that SktIslemHazirla chooses incoming or outgoing
 * handling from the header's type, and that a saved line moves the expiry balance.
 * DocumentUpdateTests saves a sale, then reruns its movements, rebuilds the whole document or
 * resaves one line. Each time it expects the stock, expiry and account balances to be replaced
 * rather than added to.
 */
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model;
using Telvenor.Data;
using Xunit;

namespace GalbeLor.Stock.Context.Tests;

public class ExpiryTests
{
    static readonly DateTime Ocak = new(2027, 1, 31), Subat = new(2027, 2, 28);

    /// <summary>Stock 1 (default unit 1; 12 of unit 2 make one of unit 1) with batches in warehouse 5: 1 in January, 5 in February.</summary>
    static async Task<GalbeLorStockDatabaseContext> Seed()
    {
        // Twelve of unit 2 make one of unit 1. The later batch is inserted first, so any
        // oldest-first order must come from the dates, and the 9 in warehouse 6 must not count for
        // a line from warehouse 5.
        var db = TestDb.Create();
        await db.Insert(new StockMaster { Id = 1, VarsayilanBirimId = 1 },
            new StockBirimDonusum { StockId = 1, BirimId = 2, ToBirimId = 1, Deger = 12 },
            new StockBakiyeSkt { StockId = 1, BirimId = 1, DepoId = 5, Skt = Subat, Bakiye = 5 },
            new StockBakiyeSkt { StockId = 1, BirimId = 1, DepoId = 5, Skt = Ocak, Bakiye = 1 },
            new StockBakiyeSkt { StockId = 1, BirimId = 1, DepoId = 6, Skt = Ocak, Bakiye = 9 });
        return db;
    }

    [Fact]
    public async Task AnOutgoingLineIsSuggestedTheOldestBatchesInTheDefaultUnit()
    {
        using var db = await Seed();
        // Miktar 30 plus MFMiktar 6 gives 36 of unit 2, which is 3 of unit 1: the older batch's
        // single unit, then 2 of the newer batch's 5.
        var line = new TransactionDetailBase { StockId = 1, BirimId = 2, CikisDepoId = 5, Miktar = 30, MFMiktar = 6 };
        await line.CikisYaslandirmasktoneri(db);
        Assert.Equal("2027-01-31(1),2027-02-28(2)", line.SonKulQuantities);

        // What the batches don't cover goes on undated.
        line.Miktar = 90;
        // Now 96 of unit 2 is 8 of unit 1: 1 from the older batch, all 5 from the newer one, and 2
        // undated.
        await line.CikisYaslandirmasktoneri(db);
        Assert.Equal("2027-01-31(1),2027-02-28(5),null(2)", line.SonKulQuantities);
        line.Miktar = 30;

        // The batches the edited line held are offered again.
        var onceki = new TransactionDetailBase { StockId = 1, BirimId = 2, CikisDepoId = 5, SonKulQuantities = "2027-01-31(2)" };
        // The earlier line's 2 from the older batch join the 1 still in stock, so that batch
        // covers all 3 units.
        await line.CikisYaslandirmasktoneri(db, onceki);
        Assert.Equal("2027-01-31(3)", line.SonKulQuantities);

        line.CikisDepoId = 7;
        // Warehouse 7 has no batches, so all 3 units go undated.
        await line.CikisYaslandirmasktoneri(db);
        Assert.Equal("null(3)", line.SonKulQuantities);
    }

    [Fact]
    public async Task LinesArePreparedByDirectionOnlyWithTheOption()
    {
        using var db = await Seed();
        var giris = new TransactionMasterBase { IslemTipId = 2 };
        var cikis = new TransactionMasterBase { IslemTipId = 1 };
        var line = new TransactionDetailBase { StockId = 1, BirimId = 2, CikisDepoId = 5, Miktar = 24, SonKulTar = Ocak };
        await line.SktIslemHazirla(TestDb.Token, db, master: giris);
        // Without SktKullanilsin the line is left untouched.
        Assert.Null(line.SonKulQuantities);

        await db.Option("SktKullanilsin", true);
        await line.SktIslemHazirla(TestDb.Token, db, master: giris);
        // For the incoming header (type 2), the whole quantity is put on the line's own SonKulTar,
        // even though the line names an outgoing warehouse. That quantity is 24 of unit 2, or 2 of
        // unit 1.
        Assert.Equal("2027-01-31(2)", line.SonKulQuantities);
        line.SonKulTar = null;
        await line.SktIslemHazirla(TestDb.Token, db, master: giris);
        // An incoming line without a date gets its 2 units as undated.
        Assert.Equal("null(2)", line.SonKulQuantities);
        await line.SktIslemHazirla(TestDb.Token, db, master: cikis);
        // The outgoing header (type 1) draws the 2 units oldest first instead: 1 from each batch,
        // with MFMiktar 0 here.
        Assert.Equal("2027-01-31(1),2027-02-28(1)", line.SonKulQuantities);

        await db.Insert(new TransactionMasterBase { Id = 4, IslemTipId = 2 });
        line.MasterId = 4;
        // Without a master argument, the header is read by MasterId. Stored header 4 is type 2, so
        // the undated incoming result comes back.
        await line.SktIslemHazirla<TransactionDetailBase, TransactionMasterBase>(TestDb.Token, db);
        Assert.Equal("null(2)", line.SonKulQuantities);
    }

    [Fact]
    public async Task AnIncomingLineInAnotherUnitIsSavedAndSoldInTheDefaultUnit()
    {
        using var db = await Seed();
        // Adds a 1:1 conversion for unit 1, the unit of the outgoing line below, alongside Seed's
        // 12:1 for unit 2.
        await db.Insert(new StockBirimDonusum { StockId = 1, BirimId = 1, ToBirimId = 1, Deger = 1 });
        await db.Option("SktKullanilsin", true);
        async Task Kaydet(long islemTipId, TransactionDetailBase line)
        {
            var master = new TransactionMasterBase { IslemTipId = islemTipId, TipId = 2, CariId = 7, Tarih = Ocak };
            await line.SktIslemHazirla(TestDb.Token, db, master: master);
            await db.TransactionMasterKaydet(master, new List<TransactionDetailBase> { line }, TestDb.Token);
        }
        // Warehouse 1 holds no seeded batches, so this row shows only what the two saves below do.
        Task<double> Skt() => db.Value<double>("select Bakiye from TblStockBakiyeSkt where StockId = 1 and DepoId = 1 and Skt = '2027-02-28 00:00:00'");

        await Kaydet(2, new TransactionDetailBase { StockId = 1, BirimId = 2, Miktar = 24, GirisDepoId = 1, SonKulTar = Subat });
        // 24 of unit 2 arrive as 2 of unit 1 on the later date.
        Assert.Equal(2, await Skt());
        await Kaydet(1, new TransactionDetailBase { StockId = 1, BirimId = 1, Miktar = 1, CikisDepoId = 1 });
        // Selling 1 of unit 1 from warehouse 1 leaves 1 in the only batch there.
        Assert.Equal(1, await Skt());
    }
}

public class DocumentUpdateTests
{
    static readonly DateTime Tarih = new(2026, 12, 1);

    /// <summary>A sale (header 1, customer 7) of two lines from warehouse 5, with stock 1 (default unit 1).</summary>
    static (TransactionMasterBase, List<TransactionDetailBase>) Belge(long islemTipId = 1) =>
        (new TransactionMasterBase { Id = 1, IslemTipId = islemTipId, TipId = 2, CariId = 7, Tarih = Tarih, GenelToplam = 150 },
         new List<TransactionDetailBase>
         {
             new() { Id = 1, MasterId = 1, StockId = 1, BirimId = 1, CikisDepoId = 5, Miktar = 10, Fiyat = 10, ToplamTutar = 100, SonKulQuantities = "2027-01-31(10)" },
             new() { Id = 2, MasterId = 1, StockId = 1, BirimId = 1, CikisDepoId = 5, Miktar = 5, Fiyat = 10, ToplamTutar = 50 },
         });

    static async Task<GalbeLorStockDatabaseContext> Seed(bool skt)
    {
        var db = TestDb.Create();
        await db.Insert(new StockMaster { Id = 1, VarsayilanBirimId = 1 }, new StockBirimDonusum { StockId = 1, BirimId = 1, ToBirimId = 1, Deger = 1 });
        if (skt) await db.Option("SktKullanilsin", true);
        return db;
    }

    /// <summary>Saves the document: its rows, its stock through TransactionMantikOtomatikTransactionTSqlExec, its account entry and balance.</summary>
    static async Task Save(GalbeLorStockDatabaseContext db, TransactionMasterBase master, List<TransactionDetailBase> lines)
    {
        // Header and lines are inserted with their fixed ids before the movements and account are
        // posted, so the queries below can use IslemId 1 and IslemDetayId 1.
        await db.Insert(master);
        await db.Insert(lines.ToArray());
        await db.TransactionMantikOtomatikTransactionTSqlExec(master, lines, TestDb.Token);
        await db.PostAccount(master);
    }

    static Task<double> Stok(GalbeLorStockDatabaseContext db) => db.Value<double>("select ifnull(sum(Bakiye), 0) from TblStockBakiye where StockId = 1 and DepoId = 5");
    static Task<double> Skt(GalbeLorStockDatabaseContext db, string skt) =>
        db.Value<double>($"select ifnull(sum(Bakiye), 0) from TblStockBakiyeSkt where StockId = 1 and DepoId = 5 and Skt {(skt == null ? "is null" : "= '" + skt + "'")}");
    static Task<double> Cari(GalbeLorStockDatabaseContext db) => db.Value<double>("select Bakiye from TblCustomerBakiye where CariId = 7 and RiskId = 0");

    [Fact]
    public async Task SavingTheMovementsAgainReplacesThem()
    {
        using var db = await Seed(skt: true);
        var (master, lines) = Belge();
        await Save(db, master, lines);
        Assert.Equal(-15, await Stok(db));
        Assert.Equal((-10d, -5d), (await Skt(db, "2027-01-31 00:00:00"), await Skt(db, null)));

        // Running the movements a second time leaves every balance as it was, with still two
        // movements, so the earlier ones are replaced.
        await db.TransactionMantikOtomatikTransactionTSqlExec(master, lines, TestDb.Token);
        Assert.Equal(-15, await Stok(db));
        Assert.Equal((-10d, -5d), (await Skt(db, "2027-01-31 00:00:00"), await Skt(db, null)));
        Assert.Equal(2, await db.Value<long>("select count(*) from TblStockHareket where IslemId = 1 and IslemTipiId = 1"));

        lines.RemoveAt(0);
        // With the first line gone from the list, its 10 are backed out of both the stock balance
        // and the dated expiry balance.
        await db.TransactionMantikOtomatikTransactionTSqlExec(master, lines, TestDb.Token);
        Assert.Equal((-5d, 0d), (await Stok(db), await Skt(db, "2027-01-31 00:00:00")));
    }

    [Fact]
    public async Task AnEditedDocumentMovesItsStockAndAccountBalances()
    {
        using var db = await Seed(skt: false);
        var (master, lines) = Belge();
        await Save(db, master, lines);
        Assert.Equal((-15d, 150d), (await Stok(db), await Cari(db)));

        master.GenelToplam = 120;
        lines[0].Miktar = 8;
        // The commands from ToTSqlExecListAsync are run as one batch.
        await db.ExecuteAsync(await master.ToTSqlExecListAsync(TestDb.Token, db, lines), true);
        Assert.Equal((-13d, 120d), (await Stok(db), await Cari(db)));
        Assert.Equal(120, await db.Value<double>("select GenelToplam from TblTransactionMasterBase"));
        Assert.Equal(120, (await db.Listele<CustomerHareket>(new { IslemId = 1L })).Single().Borc);
    }

    [Fact]
    public async Task AnEditedLineMovesItsStockAndTheDocumentsAccount()
    {
        using var db = await Seed(skt: true);
        var (master, lines) = Belge();
        await Save(db, master, lines);

        var line = lines[0];
        line.Miktar = 4;
        line.SonKulQuantities = "2027-01-31(4)";
        await db.StokHareketleriSaveSqlExec<TransactionDetailBase, TransactionMasterBase>(line, TestDb.Token);

        Assert.Equal((-9d, -4d), (await Stok(db), await Skt(db, "2027-01-31 00:00:00")));
        Assert.Equal(4, (await db.Listele<StockHareket>(new { IslemDetayId = 1L })).Single().Miktar);
        Assert.Equal(4, await db.Value<double>("select Miktar from TblTransactionDetailBase where Id = 1"));
        Assert.Equal(90, await db.Value<double>("select GenelToplam from TblTransactionMasterBase"));
        Assert.Equal(90, await Cari(db));
        Assert.Equal(90, (await db.Listele<CustomerHareket>(new { IslemId = 1L })).Single().Borc);
    }

    [Fact]
    public async Task AnEditedLineKeepsOneAccountEntryPerBrandRisk()
    {
        using var db = TestDb.Create();
        // Brands 1 and 2 map to risks 11 and 12, and the option makes the account split by brand
        // risk.
        await db.Insert(new StockMaster { Id = 1, MarkaId = 1, VarsayilanBirimId = 1 }, new StockMaster { Id = 2, MarkaId = 2, VarsayilanBirimId = 1 },
            new GalbeLor.Stock.Model.Entities.StockRiskMarka { MarkaId = 1, RiskId = 11 }, new GalbeLor.Stock.Model.Entities.StockRiskMarka { MarkaId = 2, RiskId = 12 });
        await db.Option("MarkaRiskeGoreCariHareketKaydedilsin", true);
        var master = new TransactionMasterBase { IslemTipId = 1, TipId = 2, CariId = 7, Onaylandi = true, GenelToplam = 408, Tarih = Tarih };
        await db.TransactionMasterKaydet(master, new List<TransactionDetailBase>
        {
            new() { StockId = 1, BirimId = 1, Miktar = 25, Fiyat = 10, KdvTutar = 50, ToplamTutar = 300, RiskId = 11, CikisDepoId = 1, GirisDepoId = 0 },
            new() { StockId = 2, BirimId = 1, Miktar = 5, Fiyat = 20, IskontoToplam = 10, KdvTutar = 18, ToplamTutar = 108, RiskId = 12, CikisDepoId = 1, GirisDepoId = 0 },
        }, TestDb.Token);

        // The line is read back to get the Id that the save gave it.
        var line = (await db.Listele<TransactionDetailBase>(new { StockId = 1L })).Single();
        (line.Miktar, line.KdvTutar, line.ToplamTutar) = (12, 24, 144);
        await db.StokHareketleriSaveSqlExec<TransactionDetailBase, TransactionMasterBase>(line, TestDb.Token);

        // The new total is 144 + 108 = 252. Risk 11's entry and balance change from 300 to 144 in
        // place, while risk 12 keeps 108, with one entry each.
        Assert.Equal(252, await db.Value<double>("select GenelToplam from TblTransactionMasterBase"));
        Assert.Equal(new (long?, double)[] { (11, 144), (12, 108) }, (await db.Listele<CustomerHareket>(new { CariId = 7L })).OrderBy(h => h.RiskId).Select(h => (h.RiskId, h.Borc)));
        Assert.Equal(new[] { 144d, 108d }, (await db.Listele<ModelToCustomerBakiye>(new { CariId = 7L })).OrderBy(b => b.RiskId).Select(b => b.Bakiye));
    }
}
