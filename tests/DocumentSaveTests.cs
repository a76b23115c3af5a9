/*
 * Saves whole documents through three entry points (TransactionMasterKaydet,
 * BeginTransactionTSqlExec and the command list from IslemTSqlExec) and expects the same rows from
 * each. Each theory seeds two stocks and chosen options, then builds and saves a two-line
 * document. It then reads back the details, stock movements, stock and expiry balances, customer
 * movements and per-risk customer balances. The scenarios cover a purchase, a delivery note taken
 * over by its invoice, closed invoices without account posting, and an account split by brand
 * risk.
 */
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model;
using Telvenor.Data;
using Xunit;

namespace GalbeLor.Stock.Context.Tests;

public class DocumentSaveTests
{
    static readonly DateTime Tarih = new(2026, 12, 1);

    /// <summary>A document of customer 7 with two lines (stock 1: 10, stock 2: 5) in warehouse 5, in or out.</summary>
    static (TransactionMasterBase, List<TransactionDetailBase>) Belge(long islemTipId, bool giris, long? irsaliyeId = null) =>
        (new TransactionMasterBase { IslemTipId = islemTipId, TipId = 2, CariId = 7, Onaylandi = true, IrsaliyeId = irsaliyeId, GenelToplam = 150, Tarih = Tarih },
         new List<TransactionDetailBase>
         {
             new() { StockId = 1, BirimId = 1, Miktar = 10, ToplamTutar = 100, GirisDepoId = giris ? 5 : null, CikisDepoId = giris ? null : 5, SonKulQuantities = "2027-01-31(10)" },
             new() { StockId = 2, BirimId = 1, Miktar = 5, ToplamTutar = 50, GirisDepoId = giris ? 5 : null, CikisDepoId = giris ? null : 5 },
         });

    /// <summary>Saves the document through TransactionMasterKaydet, BeginTransactionTSqlExec or the list of IslemTSqlExec; returns its new id.</summary>
    static async Task<long> Save(GalbeLorStockDatabaseContext db, string yol, TransactionMasterBase master, List<TransactionDetailBase> lines)
    {
        // One empty driver row goes to the two paths that take drivers; the purchase test expects
        // it stored with the new header's id as MasterId.
        var soforler = new List<TransactionMasterSoforBase> { new() };
        if (yol == "Kaydet") await db.TransactionMasterKaydet(master, lines, TestDb.Token);
        if (yol == "Begin") await master.BeginTransactionTSqlExec(lines, soforler, TestDb.Token, db);
        if (yol == "Islem") await db.ExecuteAsync(await master.IslemTSqlExec(soforler, lines, TestDb.Token, db), true);
        // The new id is read as the largest header id, which holds because each save adds its
        // header after any earlier one in the same database.
        return await db.Value<long>("select max(Id) from TblTransactionMasterBase");
    }

    static async Task<GalbeLorStockDatabaseContext> Seed(params (string, object)[] options)
    {
        var db = TestDb.Create();
        // Stock 1 has brand 8, which maps to risk 3. Stock 2's brand 9 has no risk row, so its
        // share stays on risk 0 when the brand-risk option is on. Each stock converts unit 1 to
        // itself at 1.
        await db.Insert(new StockMaster { Id = 1, MarkaId = 8, VarsayilanBirimId = 1 }, new StockMaster { Id = 2, MarkaId = 9, VarsayilanBirimId = 1 },
            new StockBirimDonusum { StockId = 1, BirimId = 1, ToBirimId = 1, Deger = 1 }, new StockBirimDonusum { StockId = 2, BirimId = 1, ToBirimId = 1, Deger = 1 },
            new GalbeLor.Stock.Model.Entities.StockRiskMarka { MarkaId = 8, RiskId = 3 });
        foreach (var (name, value) in options) await db.Option(name, value);
        return db;
    }

    /// <summary>
    /// ifnull turns a sum over no rows into 0, so a stock that never moved reads as 0.
    /// </summary>
    static Task<double> Stok(GalbeLorStockDatabaseContext db, long stockId) =>
        db.Value<double>("select ifnull(sum(Bakiye), 0) from TblStockBakiye where StockId = @stockId and DepoId = 5 and SubeId = 3", new { stockId });

    static Task<double> Cari(GalbeLorStockDatabaseContext db, long riskId = 0) =>
        db.Value<double>("select ifnull(sum(Bakiye), 0) from TblCustomerBakiye where CariId = 7 and RiskId = @riskId", new { riskId });

    [Theory]
    [InlineData("Kaydet"), InlineData("Begin"), InlineData("Islem")]
    public async Task APurchaseIsSavedWithItsLinesMovementsBalancesAndAccount(string yol)
    {
        using var db = await Seed(("SktKullanilsin", true));
        var (master, lines) = Belge(2, giris: true);
        var id = await Save(db, yol, master, lines);

        var detayIds = (await db.Listele<TransactionDetailBase>(new { MasterId = id })).Select(d => d.Id).ToList();
        Assert.Equal(2, detayIds.Count);
        var harekets = await db.Listele<StockHareket>(new { IslemId = id, IslemTipiId = 2L });
        Assert.Equal(detayIds, harekets.Select(h => h.IslemDetayId!.Value));
        // Incoming lines add their quantities to warehouse 5: 10 of stock 1 and 5 of stock 2.
        Assert.Equal((10d, 5d), (await Stok(db, 1), await Stok(db, 2)));
        // Stock 1's SonKulQuantities lands as a dated batch of 10; stock 2 has none, so its 5 go
        // on the undated row.
        Assert.Equal(10, await db.Value<double>("select Bakiye from TblStockBakiyeSkt where StockId = 1 and Skt = '2027-01-31 00:00:00'"));
        Assert.Equal(5, await db.Value<double>("select Bakiye from TblStockBakiyeSkt where StockId = 2 and Skt is null"));
        // The purchase credits the customer 150, so the balance is −150.
        Assert.Equal(150, (await db.Listele<CustomerHareket>(new { IslemId = id })).Single().Alacak);
        Assert.Equal(-150, await Cari(db));
        if (yol != "Kaydet")
            Assert.Equal(id, await db.Value<long>("select MasterId from TblTransactionMasterSoforBase"));
    }

    [Theory]
    [InlineData("Kaydet", false, false), InlineData("Begin", false, false), InlineData("Islem", false, false)]
    [InlineData("Kaydet", true, false), InlineData("Begin", true, false), InlineData("Islem", true, false)]
    [InlineData("Kaydet", false, true), InlineData("Begin", false, true), InlineData("Islem", false, true)]
    [InlineData("Kaydet", true, true), InlineData("Begin", true, true), InlineData("Islem", true, true)]
    public async Task AnInvoiceTakesOverItsDeliveryNote(string yol, bool alis, bool marka)
    {
        using var db = await Seed(("MarkaRiskeGoreCariHareketKaydedilsin", marka));
        // isaret is +1 for the purchase pair (note type 4, invoice type 2) and −1 for the sale
        // pair (note type 3, invoice type 1), so one set of expectations covers both.
        var isaret = alis ? 1 : -1;
        var (not, notLines) = Belge(alis ? 4 : 3, giris: alis);
        var notId = await Save(db, yol, not, notLines);
        // Risks 0 and 3 are added together so this check holds with or without the brand split.
        Assert.Equal((10d * isaret, -150d * isaret), (await Stok(db, 1), await Cari(db) + await Cari(db, 3)));

        var (fatura, lines) = Belge(alis ? 2 : 1, giris: alis, irsaliyeId: notId);
        var id = await Save(db, yol, fatura, lines);

        // Once the invoice names the note in IrsaliyeId, the note's stock and customer movements
        // must be gone. The invoice's two movements carry the same 10 and 5, not doubled.
        Assert.Empty(await db.Listele<StockHareket>(new { IslemId = notId }));
        Assert.Empty(await db.Listele<CustomerHareket>(new { IslemId = notId }));
        Assert.Equal(2, (await db.Listele<StockHareket>(new { IslemId = id })).Count);
        Assert.Equal((10d * isaret, 5d * isaret), (await Stok(db, 1), await Stok(db, 2)));
        // With the brand split, stock 1's line of 100 goes to risk 3 and stock 2's 50 to risk 0;
        // without it, all 150 stays on risk 0.
        Assert.Equal(marka ? (-50d * isaret, -100d * isaret) : (-150d * isaret, 0d), (await Cari(db), await Cari(db, 3)));
    }

    [Theory]
    [InlineData("Kaydet", 1L), InlineData("Begin", 1L), InlineData("Islem", 1L)]
    [InlineData("Kaydet", 3L), InlineData("Begin", 3L), InlineData("Islem", 3L)]
    public async Task AClosedInvoicePostsNoAccountWithTheOption(string yol, long islemTipId)
    {
        using var db = await Seed(("KapaliFaturalarCariHareketeIslenmesin", true));
        var (master, lines) = Belge(islemTipId, giris: false);
        // TipId 1 together with KapaliFaturalarCariHareketeIslenmesin stops the customer posting
        // for both types 1 and 3, while the stock still leaves warehouse 5.
        master.TipId = 1;
        var id = await Save(db, yol, master, lines);

        Assert.Equal(-10d, await Stok(db, 1));
        Assert.Empty(await db.Listele<CustomerHareket>(new { IslemId = id }));
        Assert.Equal(0d, await Cari(db));
    }

    [Theory]
    [InlineData("Kaydet"), InlineData("Begin"), InlineData("Islem")]
    public async Task TheAccountIsSplitByBrandRisk(string yol)
    {
        using var db = await Seed(("MarkaRiskeGoreCariHareketKaydedilsin", true));
        var (master, lines) = Belge(3, giris: false);
        var id = await Save(db, yol, master, lines);

        // The sale's 150 splits into 100 on risk 3 and 50 on risk 0, with one movement each.
        Assert.Equal((100d, 50d), (await Cari(db, 3), await Cari(db, 0)));
        Assert.Equal(2, (await db.Listele<CustomerHareket>(new { IslemId = id })).Count);
    }
}
