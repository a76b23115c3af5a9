/*
 * Checks how document headers become customer movements, and how movements become balances per
 * customer and risk. Some tests save through a test database; others convert plain objects. The
 * option test reads AnaFirmaCalismaModeli for the token's branch.
 */
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Context.Helpers;
using GalbeLor.Stock.Model;
using Telvenor.Data;
using Xunit;

namespace GalbeLor.Stock.Context.Tests;

public class CustomerTests
{
    static readonly DateTime Tarih = new(2026, 12, 1);

    [Fact]
    public async Task CustomerMovementAndBalanceAreWrittenAndAdded()
    {
        using var db = TestDb.Create();
        // EntegreSeri "A" and EntegreNo "12" are expected to join into BelgeNo "A12"; the purchase
        // carries neither.
        var satis = new TransactionMasterBase { Id = 10, IslemTipId = 1, CariId = 7, GenelToplam = 150, Tarih = Tarih, EntegreSeri = "A", EntegreNo = "12" };
        var alis = new TransactionMasterBase { Id = 11, IslemTipId = 2, CariId = 7, GenelToplam = 50, Tarih = Tarih };
        // Both headers post to customer 7, so their balances meet in one row. The sale's 150 debit
        // minus the purchase's 50 credit leaves 100, and the row count of 1 shows that the second
        // post added to the existing row.
        await db.PostAccount(satis);
        await db.PostAccount(alis);

        Assert.Equal(100, await db.Value<double>("select Bakiye from TblCustomerBakiye where CariId = 7 and RiskId = 0 and SubeId = 3"));
        Assert.Equal(1, await db.Value<long>("select count(*) from TblCustomerBakiye"));
        var stored = await db.FirstAsync<CustomerHareket>(new { IslemId = 10L, IslemTipiId = 1L });
        Assert.Equal((150d, 0d, 150d, "A12"), (stored.Borc, stored.Alacak, stored.Bakiye, stored.BelgeNo));

        // The sale's movement is rebuilt from its header and deleted in a one-command batch, so
        // the purchase's movement must be the only row left.
        var silinecek = await satis.TransactionMasterToCustomerHareket();
        await db.ExecuteAsync(new List<TSqlExec> { new() { Command = DatabaseCommandHelper.TakeDeleteCommand(silinecek), Item = silinecek } }, true);
        Assert.Equal(1, await db.Value<long>("select count(*) from TblCustomerHareket"));
    }

    [Fact]
    public async Task DocumentTypesPostDebitCreditOrNothing()
    {
        // Type 4 posts the total as credit (−80), type 3 as debit (80), and type 5 as neither,
        // which leaves a zero balance.
        foreach (var (tip, bakiye) in new[] { (4L, -80d), (3L, 80d), (5L, 0d) })
            Assert.Equal(bakiye, (await new TransactionMasterBase { IslemTipId = tip, CariId = 1, GenelToplam = 80 }.TransactionMasterToCustomerHareket()).Bakiye);
    }

    [Fact]
    public async Task RiskComesFromTheArgumentAndMissingValuesBecomeZero()
    {
        var master = new TransactionMasterBase { Id = 3, IslemTipId = 1, GenelToplam = 10, RiskId = 9 };
        var hareket = await master.TransactionMasterToCustomerHareket(5);
        Assert.Equal((5L, 0L), (hareket.RiskId!.Value, hareket.CariId));
        // An explicit null risk gives 0, while leaving the argument out falls back to the header's
        // RiskId of 9. The explicit 5 above overrides it, and the unset CariId comes out as 0.
        Assert.Equal(0L, (await master.TransactionMasterToCustomerHareket(null)).RiskId);
        Assert.Equal(9L, (await master.TransactionMasterToCustomerHareket()).RiskId);
    }

    [Fact]
    public async Task CopiesRecomputeTheBalanceFromDebitAndCredit()
    {
        // The stored Bakiye of 999 is ignored. The copy gets 30 − 10 = 20, takes its IslemId from
        // the source Id 4 and gets RiskId 0.
        var kaynak = new CustomerHareket { Id = 4, IslemTipiId = 2, CariId = 7, Borc = 30, Alacak = 10, Bakiye = 999, BelgeNo = "X" };
        var kopya = await kaynak.TransactionMasterToCustomerHareket2();
        Assert.Equal((4L, 20d, 0L), (kopya.IslemId!.Value, kopya.Bakiye, kopya.RiskId!.Value));
        // Raising the credit to 50 makes the second copy recompute 30 − 50 = −20, while IslemId 4
        // and BelgeNo "X" pass through.
        kopya.Alacak = 50;
        var geri = await kopya.ModelToCustomerHareketToCustomerHareket();
        Assert.Equal((4L, -20d, "X"), (geri.IslemId!.Value, geri.Bakiye, geri.BelgeNo));
    }

    [Fact]
    public async Task BalancesAreReversedRoundedSummedAndZeroesDropped()
    {
        // Passing true reverses the sign and the result is rounded to four places, so 12.34567
        // becomes −12.3457. A CariId of 0 or a zero balance yields no rows at all.
        Assert.Equal(-12.3457, (await new CustomerHareket { CariId = 1, Bakiye = 12.34567 }.CustomerHareketToBakiye(true)).Single().Bakiye);
        Assert.Empty(await new CustomerHareket { CariId = 0, Bakiye = 5 }.CustomerHareketToBakiye());
        Assert.Empty(await new CustomerHareket { CariId = 1, Bakiye = 0 }.CustomerHareketToBakiye());

        // Risk 0 sums to 100 − 100 = 0 and is dropped; risk 2 sums to 5 + 7 = 12, so a single row
        // remains.
        var toplam = await new List<ModelToCustomerBakiye>
        {
            new() { CariId = 1, RiskId = 0, Bakiye = 100 }, new() { CariId = 1, RiskId = 0, Bakiye = -100 },
            new() { CariId = 1, RiskId = 2, Bakiye = 5 }, new() { CariId = 1, RiskId = 2, Bakiye = 7 },
        }.CustomerBakiyeToSumBakiye();
        Assert.Equal((2L, 12d), (toplam.Single().RiskId!.Value, toplam.Single().Bakiye));
    }
}

public class OptionTests
{
    [Fact]
    public async Task AnaFirmaCalismaModeliIsReadForTheTokensBranch()
    {
        using var db = TestDb.Create();
        Assert.False(await GeneralOptionContextHelper.GetAnaFirmaCalismaModeliOption(TestDb.Token, db));
        await db.Option("AnaFirmaCalismaModeli", true, "GalbeLor.General");
        Assert.True(await GeneralOptionContextHelper.GetAnaFirmaCalismaModeliOption(TestDb.Token, db));
        // A token for branch 99 does not see the same option, so the row is matched to the token's
        // branch.
        Assert.False(await GeneralOptionContextHelper.GetAnaFirmaCalismaModeliOption(new() { IsletmeKodu = 1, FirmaKodu = 2, SubeKodu = 99 }, db));

        // The stored text 'false' reads as false; the option is not true merely because a row
        // exists.
        await db.ExecuteAsync(new List<TSqlExec> { new() { Command = "update TblOptions set ParamValue = 'false'" } }, true);
        Assert.False(await GeneralOptionContextHelper.GetAnaFirmaCalismaModeliOption(TestDb.Token, db));
    }
}
