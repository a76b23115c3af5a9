/*
 * Checks how GetPriceHelper picks a unit price and two discounts for stock 1, customer 9 and a
 * price type. As the expectations show, the tiers are tried in this order: the customer's special
 * price, the customer's brand campaign, a default campaign for every customer, and finally the
 * stock's own retail or purchase price. A zero discount in a higher tier falls back to a lower
 * tier on its own. Further tests cover validity dates, today as the default date, other branches'
 * general campaigns under the main-firm option, an unknown stock, the exemption lookup and the
 * price report table.
 */
using GalbeLor.Stock.Model;
using Microsoft.EntityFrameworkCore;
using Telvenor.Data;
using Xunit;

namespace GalbeLor.Stock.Context.Tests;

public class PriceTests
{
    const long Cari = 9;
    static readonly DateTime Gun = new(2026, 6, 15);

    /// <summary>Stock 1 (brand 7, unit 1, retail 100, purchase 80) and its campaigns for customer 9 on Tip 1.</summary>
    static async Task<GalbeLorStockDatabaseContext> Seed(bool ozel, bool marka, bool genel, long genelSube = 3)
    {
        var db = TestDb.Create();
        await db.Insert(new StockMaster { Id = 1, MarkaId = 7, VarsayilanBirimId = 1, PerakendeFiyat = 100, AlisFiyat = 80 });
        var rows = new List<string>();
        if (genel)
            rows.Add($@"insert into TblKampanyaFiyatTanim (Id, Varsayilan, SubeId) values (30, 1, {genelSube});
                insert into TblKampanyaCariFiyat (FiyatId, CariId, Tip) values (30, 0, 1);
                insert into TblKampanyaOzelFiyat (FiyatId, StockId, BirimId, BrFiyat, Isk1, Isk2, Bastar, BitTar) values (30, 1, 1, 90, 3, 0, '2026-01-01 00:00:00', '2026-12-31 23:59:59')");
        if (marka)
            rows.Add(@"insert into TblKampanyaCariFiyat (FiyatId, CariId, Tip) values (20, 9, 1);
                insert into TblKampanyaMarkaFiyat (FiyatId, MarkaId, BirimId, SubeId, BrFiyat, Isk1, Isk2, BrFiyat_Genel, Isk1_Genel, Isk2_Genel) values (20, 7, 1, 3, 85, 4, 0, 0, 1, 0)");
        if (ozel)
            rows.Add(@"insert into TblKampanyaFiyatTanim (Id, Varsayilan, SubeId) values (10, 0, 3);
                insert into TblKampanyaCariFiyat (FiyatId, CariId, Tip) values (10, 9, 1);
                insert into TblKampanyaOzelFiyat (FiyatId, StockId, BirimId, BrFiyat, Isk1, Isk2, Bastar, BitTar) values (10, 1, 1, 70, 0, 2, '2026-06-01 00:00:00', '2026-06-30 00:00:00')");
        // The texts are split at each semicolon so every statement runs as its own command, all in
        // one batch.
        await db.ExecuteAsync(rows.SelectMany(r => r.Split(';')).Select(r => new TSqlExec { Command = r }).ToList(), true);
        return db;
    }

    static Task<Api.ViewModels.GetPriceModel> Fiyat(GalbeLorStockDatabaseContext db, int tip = 1, DateTime? date = null) =>
        PriceExtention.GetPriceHelper(db, TestDb.Token, 1, 1, Cari, tip, date ?? Gun);

    [Fact]
    public async Task PriceAndDiscountsFollowThePriority()
    {
        using var db = await Seed(ozel: true, marka: true, genel: true);
        var fiyat = await Fiyat(db);
        // Customer special price 70; its Isk1 is 0, so the brand's Isk1, which points at the
        // general campaign, gives 3; its own Isk2 2 stands.
        Assert.Equal((70d, 3d, 2d), (fiyat.BrFiyat, fiyat.Isk1, fiyat.Isk2));
    }

    [Fact]
    public async Task EachTierFallsBackToTheNext()
    {
        // Without the special price, the brand's 85 applies, still with the general Isk1 of 3.
        using (var db = await Seed(ozel: false, marka: true, genel: true))
            Assert.Equal((85d, 3d), ((await Fiyat(db)).BrFiyat, (await Fiyat(db)).Isk1));
        using (var db = await Seed(ozel: false, marka: false, genel: true))
            Assert.Equal((90d, 3d), ((await Fiyat(db)).BrFiyat, (await Fiyat(db)).Isk1));
        // Without a brand campaign the special price's zero discount falls to the general campaign.
        using (var db = await Seed(ozel: true, marka: false, genel: true))
            Assert.Equal((70d, 3d), ((await Fiyat(db)).BrFiyat, (await Fiyat(db)).Isk1));
        using (var db = await Seed(ozel: false, marka: false, genel: false))
        {
            // With no campaign at all, Tip 1 falls back to the retail 100 and Tip 0 to the
            // purchase 80.
            Assert.Equal(100d, (await Fiyat(db)).BrFiyat);
            Assert.Equal(80d, (await Fiyat(db, tip: 0)).BrFiyat);
        }
        // Outside its dates the special price gives way to the brand.
        using (var db = await Seed(ozel: true, marka: true, genel: false))
            Assert.Equal(85d, (await Fiyat(db, date: new DateTime(2026, 7, 1))).BrFiyat);
    }

    [Fact]
    public async Task WithoutADateTodayIsUsed()
    {
        using var db = await Seed(ozel: false, marka: false, genel: false);
        // Campaign 40 applies to every customer on Tip 1 in branch 3 and is valid from a day
        // before to a day after the current time. The call passes no date.
        await db.ExecuteAsync(new List<TSqlExec> { new() { Command = @"insert into TblKampanyaFiyatTanim (Id, Varsayilan, SubeId) values (40, 1, 3);
            insert into TblKampanyaCariFiyat (FiyatId, CariId, Tip) values (40, 0, 1)" } }, true);
        await db.ExecuteAsync(new List<TSqlExec> { new() { Command = "insert into TblKampanyaOzelFiyat (FiyatId, StockId, BirimId, BrFiyat, Bastar, BitTar) values (40, 1, 1, 60, @Bas, @Bit)",
            Item = new { Bas = DateTime.Now.AddDays(-1), Bit = DateTime.Now.AddDays(1) } } }, true);
        Assert.Equal(60d, (await PriceExtention.GetPriceHelper(db, TestDb.Token, 1, 1, Cari, 1)).BrFiyat);
        // A campaign that ends today at midnight still holds during the day, as with today's date.
        await db.ExecuteAsync(new List<TSqlExec> { new() { Command = @"insert into TblKampanyaFiyatTanim (Id, Varsayilan, SubeId) values (41, 1, 3);
            insert into TblKampanyaCariFiyat (FiyatId, CariId, Tip) values (41, 0, 0)" } }, true);
        // Campaign 41 is on Tip 0, apart from campaign 40's Tip 1, and ends at today's 00:00.
        await db.ExecuteAsync(new List<TSqlExec> { new() { Command = "insert into TblKampanyaOzelFiyat (FiyatId, StockId, BirimId, BrFiyat, Bastar, BitTar) values (41, 1, 1, 50, @Bas, @Bit)",
            Item = new { Bas = DateTime.Today.AddDays(-1), Bit = DateTime.Today } } }, true);
        Assert.Equal(50d, (await PriceExtention.GetPriceHelper(db, TestDb.Token, 1, 1, Cari, 0)).BrFiyat);
    }

    [Fact]
    public async Task GeneralCampaignsOfOtherBranchesApplyOnlyInTheMainFirmModel()
    {
        using var db = await Seed(ozel: false, marka: false, genel: true, genelSube: 8);
        // The general campaign sits in branch 8 instead of 3, so only the retail price applies
        // until AnaFirmaCalismaModeli is set in module GalbeLor.General.
        Assert.Equal(100d, (await Fiyat(db)).BrFiyat);
        await db.Option("AnaFirmaCalismaModeli", true, "GalbeLor.General");
        Assert.Equal(90d, (await Fiyat(db)).BrFiyat);
    }

    [Fact]
    public async Task AnUnknownStockGivesZerosWithTheRequestedTip()
    {
        using var db = TestDb.Create();
        // Stock 5 has no master row, so the price and discount are 0 and the requested Tip 2 is
        // echoed back.
        var fiyat = await PriceExtention.GetPriceHelper(db, TestDb.Token, 5, 1, Cari, 2, Gun);
        Assert.Equal((0d, 0d, 2), (fiyat.BrFiyat, fiyat.Isk1, fiyat.Tip));
    }
}

public class IstisnaTests
{
    [Fact]
    public async Task ExemptionIsTakenFromTheCustomerAndTheStock()
    {
        using var db = TestDb.Create();
        await db.ExecuteAsync(new List<TSqlExec> { new() { Command = "insert into TblCustomerIstisna (CariId, IstisnaId) values (7, 40); insert into TblStockIstisna (StockId, IstisnaId) values (3, 40)" } }, true);
        var master = new TransactionMasterBase { CariId = 7 };
        // Customer 7 and stock 3 share exemption 40, which is written to the header.
        await master.IstisnaKontrolveAtama(db, new TransactionDetailBase { StockId = 3 });
        Assert.Equal(40L, master.IstisnaId);

        var baska = new TransactionMasterBase { CariId = 7, IstisnaId = 0 };
        // Stock 4 has no exemption in common, and the header's 0 becomes null.
        await baska.IstisnaKontrolveAtama(db, new TransactionDetailBase { StockId = 4 });
        Assert.Null(baska.IstisnaId);

        var dolu = new TransactionMasterBase { CariId = 8, IstisnaId = 12 };
        // Customer 8 has no exemption, so the header's existing 12 stays.
        await dolu.IstisnaKontrolveAtama(db, new TransactionDetailBase { StockId = 3 });
        Assert.Equal(12L, dolu.IstisnaId);
    }
}

public class PriceReportTests
{
    [Fact]
    public async Task PriceReportRowsAreReadThroughTheContext()
    {
        using var db = TestDb.Create();
        await db.Insert(new StockRprFiyat { StockId = 1, BirimId = 2, Fiyat = 12.5 });
        // The row is read back through the context's TblStockRprFiyat set with Entity Framework's
        // SingleAsync.
        Assert.Equal(12.5, (await db.TblStockRprFiyat.SingleAsync()).Fiyat);
    }
}
