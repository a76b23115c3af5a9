/*
 * Tests that the stock posting extensions write, move and remove a document line's stock movement
 * and the balances built on it when the line is inserted, updated or deleted. The tests also check
 * that the movement-flag and invoice-insert helpers follow the module options. Every case gets its
 * own in-memory database from TestDb and disposes it through using. StockOperationTests seeds a
 * stock and a purchase header with Seed, saves a line with SaveLine, runs the command list
 * returned by the extension under test, and reads the result back through Bakiye and SktBakiye.
 * StokHareketYazAtamaTests runs the same cases against both classes that expose
 * StokHareketYazAtama. InsertQueryListTests checks how an invoice or note takes over, or posts
 * without, its linked delivery note.
 */
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Context.Helpers;
using GalbeLor.Stock.Model;
using GalbeLor.Stock.Model.Entities;
using Telvenor.Data;
using Telvenor.Exceptions;
using Xunit;

namespace GalbeLor.Stock.Context.Tests;

public class StockOperationTests
{
    /// <summary>
    /// A fixed header date, so every run posts the same values.
    /// </summary>
    static readonly DateTime Tarih = new(2026, 12, 1);

    /// <summary>Stock 1 (default unit 1; 12 of unit 2 make one of unit 1) and a saved purchase header 1.</summary>
    static async Task<(GalbeLorStockDatabaseContext, TransactionMasterBase)> Seed(bool skt, long tipId = 1)
    {
        // Each call builds a new database, so no test sees another's rows.
        var db = TestDb.Create();
        // Operation type 2 is the type the movement assertions expect. TipId defaults to 1, and
        // the count-document cases pass 5, which posts the quantity with the opposite sign.
        var master = new TransactionMasterBase { Id = 1, IslemTipId = 2, TipId = tipId, Tarih = Tarih };
        // The header row is stored too, so overloads that load the header by MasterId can find it.
        // With the conversion row, 12 of unit 2 make one of unit 1, so 24 of unit 2 read as 2 in
        // unit 1.
        await db.Insert(master, new StockMaster { Id = 1, VarsayilanBirimId = 1 }, new StockBirimDonusum { StockId = 1, BirimId = 2, ToBirimId = 1, Deger = 12 });
        // Only with this option on are expiry-date balances kept. The count-document case leaves
        // it off and expects TblStockBakiyeSkt to stay empty.
        if (skt) await db.Option("SktKullanilsin", true);
        return (db, master);
    }

    /// <summary>Saves the line and, after it, the commands of StockTransactionsInsert, as a document save does.</summary>
    static async Task<TransactionDetailBase> SaveLine(GalbeLorStockDatabaseContext db, TransactionMasterBase master, double miktar = 24)
    {
        // 24 of unit 2 into warehouse 5. The assertions read this back as 24 in Bakiye and, after
        // conversion, 2 in SktBakiye.
        var detail = new TransactionDetailBase { MasterId = master.Id, StockId = 1, BirimId = 2, Miktar = miktar, GirisDepoId = 5 };
        // The token gives the line branch 3, the branch that Bakiye filters on.
        detail.SetTokenForInsert(TestDb.Token);
        // The line's insert goes first and publishes its new Id as RDetayId1, so the movement
        // commands appended after it can take that Id.
        var list = new List<TSqlExec> { new() { Command = detail.TakeInsertCommand(), Item = detail, SqlOut = new TSqlOutParams { OutParamName = "RDetayId1" } } };
        list.AddRange(await detail.StockTransactionsInsert(TestDb.Token, db, master, 1));
        await db.ExecuteAsync(list, true);
        // Each test starts empty, so the highest Id in the table is the line just saved.
        detail.Id = await db.Value<long>("select max(Id) from TblTransactionDetailBase");
        return detail;
    }

    /// <summary>
    /// Sums stock 1's balance in unit 2 for one warehouse at branch 3. ifnull makes a missing row
    /// read as 0, so a removed balance and a zeroed one assert the same.
    /// </summary>
    static Task<double> Bakiye(GalbeLorStockDatabaseContext db, long depoId = 5) =>
        db.Value<double>("select ifnull(sum(Bakiye), 0) from TblStockBakiye where StockId = 1 and BirimId = 2 and DepoId = @depoId and SubeId = 3", new { depoId });

    /// <summary>
    /// Reads the no-expiry balance in default unit 1. The test lines carry no expiry date, so their
    /// quantity lands here converted, for example 24 / 12 = 2.
    /// </summary>
    static Task<double> SktBakiye(GalbeLorStockDatabaseContext db, long depoId = 5) =>
        db.Value<double>("select ifnull(sum(Bakiye), 0) from TblStockBakiyeSkt where StockId = 1 and BirimId = 1 and DepoId = @depoId and Skt is null", new { depoId });

    [Fact]
    public async Task InsertWritesTheMovementOfTheNewLineAndItsBalances()
    {
        var (db, master) = await Seed(skt: true);
        using var _ = db;
        var detail = await SaveLine(db, master);

        // Single fails if the header has no movement or more than one.
        var hareket = (await db.Listele<StockHareket>(new { IslemId = 1L })).Single();
        // The movement must carry the saved line's Id, the header's operation type 2, entry
        // warehouse 5 and quantity 24.
        Assert.Equal((detail.Id, 2L, 5L, 24d), (hareket.IslemDetayId!.Value, hareket.IslemTipiId, hareket.GirisDepoId, hareket.Miktar));
        Assert.Equal(24, await Bakiye(db));
        Assert.Equal(2, await SktBakiye(db));
    }

    [Fact]
    public async Task InsertLoadsTheHeaderAndCountDocumentsPostTheOtherWay()
    {
        var (db, master) = await Seed(skt: false, tipId: 5);
        using var _ = db;
        var detail = new TransactionDetailBase { MasterId = 1, StockId = 1, BirimId = 2, Miktar = 3, GirisDepoId = 5 };
        // Given only the line, this overload loads header 1 by MasterId itself.
        var list = await detail.StockTransactionsInsert<TransactionDetailBase, TransactionMasterBase>(TestDb.Token, db);
        // The first returned command is left out and only the rest are run.
        await db.ExecuteAsync(list.Skip(1).ToList(), true);
        // Under document type 5 an entry of 3 into warehouse 5 posts as -3.
        Assert.Equal(-3, await Bakiye(db));
        Assert.Equal(0, await db.Value<long>("select count(*) from TblStockBakiyeSkt"));
        // A line with only its header and stock, and no warehouse, unit or quantity, must produce
        // no commands.
        Assert.Empty(await new TransactionDetailBase { MasterId = 1, StockId = 1 }.StockTransactionsInsert(TestDb.Token, db, master));
    }

    [Fact]
    public async Task DeleteRemovesTheMovementAndTakesItOutOfTheBalances()
    {
        var (db, master) = await Seed(skt: true);
        using var _ = db;
        var detail = await SaveLine(db, master);
        // The delete commands come from the line's current values and must reverse what the insert
        // posted.
        await db.ExecuteAsync(await detail.StockTransactionsDelete(TestDb.Token, db, master), true);

        Assert.Equal(0, await db.Value<long>("select count(*) from TblStockHareket"));
        Assert.Equal((0d, 0d), (await Bakiye(db), await SktBakiye(db)));
    }

    [Fact]
    public async Task UpdateMovesTheMovementAndBalancesToTheNewValues()
    {
        var (db, master) = await Seed(skt: true);
        using var _ = db;
        var detail = await SaveLine(db, master);
        // Both quantity and warehouse change, so the update has to take 24 out of warehouse 5 and
        // put 36 into warehouse 6.
        detail.Miktar = 36;
        detail.GirisDepoId = 6;
        await db.ExecuteAsync(await detail.StockTransactionsUpdate(TestDb.Token, db, master), true);

        var hareket = (await db.Listele<StockHareket>(new { IslemId = 1L })).Single();
        Assert.Equal((36d, 6L), (hareket.Miktar, hareket.GirisDepoId));
        Assert.Equal((0d, 36d), (await Bakiye(db, 5), await Bakiye(db, 6)));
        // 36 of unit 2 / 12 = 3 of unit 1 in warehouse 6, and 0 is left in warehouse 5.
        Assert.Equal((0d, 3d), (await SktBakiye(db, 5), await SktBakiye(db, 6)));
    }

    [Fact]
    public async Task AnUpdatedLineGainsOrLosesItsMovementWithItsWarehouse()
    {
        var (db, master) = await Seed(skt: true);
        using var _ = db;
        var detail = new TransactionDetailBase { Id = 9, MasterId = 1, StockId = 1, BirimId = 2, Miktar = 24 };
        // Stored with no warehouse and no stock commands, so no movement exists before the update.
        await db.Insert(detail);
        detail.GirisDepoId = 5;
        // Setting the warehouse and updating must create the missing movement under line Id 9.
        await db.ExecuteAsync(await detail.StockTransactionsUpdate(TestDb.Token, db, master), true);
        Assert.Equal(9, (await db.Listele<StockHareket>(new { IslemId = 1L })).Single().IslemDetayId);
        Assert.Equal((24d, 2d), (await Bakiye(db), await SktBakiye(db)));

        // The stored row is brought up to warehouse 5 to match the movement now on file. Clearing
        // the warehouse on the next update must then drop the movement and both balances.
        await db.ExecuteAsync(new List<TSqlExec> { new() { Command = detail.TakeUpdateCommand(), Item = detail } }, true);
        detail.GirisDepoId = null;
        await db.ExecuteAsync(await detail.StockTransactionsUpdate(TestDb.Token, db, master), true);
        Assert.Equal(0, await db.Value<long>("select count(*) from TblStockHareket"));
        Assert.Equal((0d, 0d), (await Bakiye(db), await SktBakiye(db)));
    }

    [Fact]
    public async Task ALineWithoutAStockIsUpdatedAndDeletedWithExpiryDatesOn()
    {
        var (db, master) = await Seed(skt: true);
        using var _ = db;
        // No StockId is set, while the expiry option is on.
        var detail = new TransactionDetailBase { Id = 9, MasterId = 1, BirimId = 2, Miktar = 3, GirisDepoId = 5 };
        await db.Insert(detail);
        // All three lists are collected before any of them runs, and are then run in insert,
        // update, delete order.
        var list = await detail.StockTransactionsInsert(TestDb.Token, db, master);
        detail.Miktar = 4;
        list.AddRange(await detail.StockTransactionsUpdate(TestDb.Token, db, master));
        list.AddRange(await detail.StockTransactionsDelete(TestDb.Token, db, master));
        // No line insert is in this batch to publish the new Id, so the @RDetayId placeholder in
        // every command is replaced with the literal Id 9.
        await db.ExecuteAsync(list.Select(c => { c.Command = c.Command.Replace("@RDetayId", "9"); return c; }).ToList(), true);

        Assert.Equal(0, await db.Value<long>("select count(*) from TblStockHareket"));
        Assert.Equal(0, await db.Value<long>("select count(*) from TblStockBakiyeSkt"));
    }

    [Fact]
    public async Task TheDetailDeleteExecDeletesTheLineAndItsMovementInOneBatch()
    {
        var (db, master) = await Seed(skt: true);
        using var _ = db;
        var detail = await SaveLine(db, master);
        // Unlike the list-returning methods, this one runs its own batch against the database.
        await detail.TransactionMasterDetayToStockHareketForDeleteExec<TransactionDetailBase, TransactionMasterBase>(TestDb.Token, db);

        Assert.Equal(0, await db.Value<long>("select (select count(*) from TblStockHareket) + (select count(*) from TblTransactionDetailBase)"));
        Assert.Equal((0d, 0d), (await Bakiye(db), await SktBakiye(db)));
    }

    [Theory]
    [InlineData(1L), InlineData(5L)]
    public async Task TheDeleteListRemovesTheLineAndItsMovementAndReversesTheBalances(long tipId)
    {
        var (db, master) = await Seed(skt: true, tipId);
        using var _ = db;
        var detail = await SaveLine(db, master);
        await db.ExecuteAsync(await detail.TransactionDeleteSqlExec<TransactionDetailBase, TransactionMasterBase>(TestDb.Token, db), true);

        Assert.Equal(0, await db.Value<long>("select (select count(*) from TblStockHareket) + (select count(*) from TblTransactionDetailBase)"));
        Assert.Equal((0d, 0d), (await Bakiye(db), await SktBakiye(db)));
    }

    [Fact]
    public async Task InsertTSqlExecExWritesTheMovementOfEachLine()
    {
        var (db, master) = await Seed(skt: false);
        using var _ = db;
        // These lines use StokBirimId, StokMiktar and DepoId instead of BirimId, Miktar and
        // GirisDepoId, and carry their header in transactionMaster. Each call is expected to
        // return 1.
        foreach (var (id, stockId, miktar) in new[] { (31L, 10L, 2d), (32L, 11L, 4d) })
            Assert.Equal(1, await new TransactionDetailBase { Id = id, MasterId = 1, StockId = stockId, StokBirimId = 2, StokMiktar = miktar, DepoId = 5, transactionMaster = master }
                .InsertTSqlExecEx<TransactionDetailBase, TransactionMasterBase>(TestDb.Token, db));

        var harekets = await db.Listele<StockHareket>(new { IslemId = 1L, IslemTipiId = 2L });
        Assert.Equal(new (long?, double)[] { (31, 2), (32, 4) }, harekets.Select(h => (h.IslemDetayId, h.Miktar)));
    }
}

public class StokHareketYazAtamaTests
{
    /// <summary>
    /// The same cases run against both classes that expose StokHareketYazAtama.
    /// </summary>
    static readonly Func<TransactionMasterBase, GalbeLorStockDatabaseContext, Task>[] BothClasses =
    {
        (m, db) => OperationExtension.StokHareketYazAtama(m, TestDb.Token, db),
        (m, db) => TransactionTSqlExecExtention.StokHareketYazAtama(m, TestDb.Token, db),
    };

    /// <summary>
    /// Builds a header with one line that has both warehouses and runs the assignment. It checks
    /// that the line's two flags equal the header's, then returns the header's entry and exit
    /// flags.
    /// </summary>
    static async Task<(bool, bool)> Flags(GalbeLorStockDatabaseContext db, Func<TransactionMasterBase, GalbeLorStockDatabaseContext, Task> atama, long islemTipId)
    {
        var master = new TransactionMasterBase { IslemTipId = islemTipId, transactionDetailBases = new() { new() { GirisDepoId = 5, CikisDepoId = 6 } } };
        await atama(master, db);
        var detail = master.transactionDetailBases[0];
        Assert.Equal((master.GirisStockHareketeYaz, master.CikisStockHareketeYaz), (detail.GirisStockHareketeYaz, detail.CikisStockHareketeYaz));
        return (master.GirisStockHareketeYaz, master.CikisStockHareketeYaz);
    }

    [Fact]
    public async Task FlagsFollowTheOptionsTheDocumentTypeAndTheWarehouses()
    {
        foreach (var atama in BothClasses)
        {
            // A new database per class, so options set in one pass do not carry over to the next.
            using var db = TestDb.Create();
            // With no options set, both directions are written.
            Assert.Equal((true, true), await Flags(db, atama, 2));

            // With per-document management on, operation type 2 stays on and type 4 is switched
            // off.
            await db.Option("EvrakBazindaStokHareketYonetilsin", true);
            await db.Option("StokHareketYonetilenEvrakTipleri", "SF,AF");
            Assert.Equal((true, true), await Flags(db, atama, 2));
            Assert.Equal((false, false), await Flags(db, atama, 4));

            // With per-warehouse control and a row allowing type 4 on warehouse 5, only the entry
            // side (warehouse 5) turns on. The exit side on warehouse 6 stays off.
            await db.Option("StokHareketeYazDepoBazindaYapilsin", true);
            await db.Insert(new StockDepoHareketEvrakTip { IslemTipId = 4, DepoId = 5 });
            Assert.Equal((true, false), await Flags(db, atama, 4));
        }
    }
}

public class InsertQueryListTests
{
    static readonly DateTime Tarih = new(2026, 12, 1);
    /// <summary>
    /// A property, so each access builds a new list.
    /// </summary>
    static List<TransactionMasterSoforBase> Soforler => new() { new() { Id = 77, MasterId = 2 } };

    /// <summary>
    /// Two lines in warehouse 5: stock 1 with 4 units worth 100, and stock 2 with 1 unit worth 50.
    /// </summary>
    static List<TransactionDetailBase> Lines() => new()
    {
        new() { Id = 21, StockId = 1, DepoId = 5, StokBirimId = 2, StokMiktar = 4, ToplamTutar = 100 },
        new() { Id = 22, StockId = 2, DepoId = 5, StokBirimId = 2, StokMiktar = 1, ToplamTutar = 50 },
    };

    [Fact]
    public async Task ASalesInvoiceReplacesItsDeliveryNote()
    {
        using var db = TestDb.Create();
        // Seeds delivery note 50's postings: an exit of 4 from warehouse 5 with balance -4, and
        // account entries of 150 on risk 0 and 40 on risk 3 with their balances.
        await db.Insert(new StockHareket { IslemId = 50, IslemTipiId = 3, StockId = 1, BirimId = 2, CikisDepoId = 5, Miktar = 4 },
            new ModelToStockBakiye { StockId = 1, BirimId = 2, DepoId = 5, Bakiye = -4 },
            new CustomerHareket { IslemId = 50, IslemTipiId = 3, CariId = 7, RiskId = 0, Borc = 150, Bakiye = 150, Tarih = Tarih },
            new ModelToCustomerBakiye { CariId = 7, RiskId = 0, Bakiye = 150 },
            new CustomerHareket { IslemId = 50, IslemTipiId = 3, CariId = 7, RiskId = 3, Borc = 40, Bakiye = 40, Tarih = Tarih },
            new ModelToCustomerBakiye { CariId = 7, RiskId = 3, Bakiye = 40 });
        // Type 3 with IrsaliyeId 50 ties the invoice to the seeded delivery note.
        var fatura = new TransactionMasterBase { Id = 2, IslemTipId = 3, TipId = 2, IrsaliyeId = 50, CariId = 7, Tarih = Tarih };

        var list = await fatura.InsertQueryList(TestDb.Token, db, Lines(), Soforler);
        // The driver command must come last in the list.
        Assert.Equal(TSqlExecType.MasterSofor, list.Last().Tip);
        await db.ExecuteAsync(list, true);

        Assert.Equal(new long?[] { 21, 22 }, (await db.Listele<StockHareket>(new { IslemTipiId = 3L })).Select(h => h.IslemDetayId));
        Assert.Equal(0, await db.Value<double>("select Bakiye from TblStockBakiye"));
        // The note's account entries are removed, no entry is written for the invoice, and every
        // account balance ends at 0.
        Assert.Equal(0, await db.Value<long>("select count(*) from TblCustomerHareket"));
        Assert.Equal(0, await db.Value<long>("select count(*) from TblCustomerBakiye where Bakiye <> 0"));
        Assert.Equal(2, await db.Value<long>("select MasterId from TblTransactionMasterSoforBase"));
    }

    [Fact]
    public async Task APurchaseNotePostsTheAccountWholeOrSplitByBrandRisk()
    {
        // A type-4 note with a total of 150 and no invoice posting of its own.
        var not = new TransactionMasterBase { Id = 2, IslemTipId = 4, TipId = 2, IrsaliyeId = 50, CariId = 7, GenelToplam = 150, Tarih = Tarih };
        using (var db = TestDb.Create())
        {
            await db.Insert(not);
            await db.ExecuteAsync(await not.InsertQueryList(TestDb.Token, db, Lines(), new List<TransactionMasterSoforBase>()), true);
            Assert.Equal(new long?[] { 21, 22 }, (await db.Listele<StockHareket>(new { IslemId = 2L })).Select(h => h.IslemDetayId));
            // Without the brand option, one entry credits the whole 150 under header 2, leaving
            // -150 on risk 0.
            Assert.Equal(2, await db.Value<long>("select IslemId from TblCustomerHareket where Alacak = 150"));
            Assert.Equal(-150, await db.Value<double>("select Bakiye from TblCustomerBakiye where CariId = 7 and RiskId = 0"));
        }
        using (var db = TestDb.Create())
        {
            await db.Option("MarkaRiskeGoreCariHareketKaydedilsin", true);
            // Stock 1's brand 8 maps to risk 3, and stock 2's brand 9 has no mapping.
            await db.Insert(new StockMaster { Id = 1, MarkaId = 8 }, new StockMaster { Id = 2, MarkaId = 9 }, new StockRiskMarka { MarkaId = 8, RiskId = 3 });
            await db.ExecuteAsync(await not.InsertQueryList(TestDb.Token, db, Lines(), new List<TransactionMasterSoforBase>()), true);
            Assert.Equal(-100, await db.Value<double>("select Bakiye from TblCustomerBakiye where RiskId = 3"));
            Assert.Equal(-50, await db.Value<double>("select Bakiye from TblCustomerBakiye where RiskId = 0"));
            Assert.Equal(2, await db.Value<long>("select count(*) from TblCustomerHareket where IslemId = 2"));
        }
    }

    [Fact]
    public async Task ANoteWithoutItsDeliveryNoteIsRefused()
    {
        using var db = TestDb.Create();
        // No delivery note is on file for this invoice, so the insert must throw
        // TelvenorException.
        var fatura = new TransactionMasterBase { Id = 2, IslemTipId = 3 };
        await Assert.ThrowsAsync<TelvenorException>(() => fatura.InsertQueryList(TestDb.Token, db, Lines(), Soforler));
    }
}
