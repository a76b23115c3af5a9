/*
 * Builds the ordered list of SQL commands that save an edited transaction master with its details,
 * and rewrites the customer and stock movements and balances derived from it. The stored master is
 * read first, so its old customer movement can be deleted and its balance reversed before the new
 * movement is inserted and booked. Each detail is written and turned into a stock movement. Stock
 * balances then get the reversal of the stored movements plus the amounts of the new ones. Balance
 * rows change only through upserts that add a signed amount, so a reversal and a new booking for
 * the same key net out.
 */
using Telvenor.Data;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;
using Dapper;
using Microsoft.EntityFrameworkCore;
using GalbeLor.Stock.Model;

namespace GalbeLor.Stock.Context
{
    /// <summary>
    /// TransactionModel'ların Database'e gönderilmeleri sırasında gerçekleştirilen diðer database işlemleri
    /// </summary>
    public static partial class TransactionTSqlExecExtention
    {
        /// <summary>
        /// Hareket Master ile birlikte cari - stok hareket ve Bakiye'lerinin TSqlExec listesi
        /// </summary>
        /// <typeparam name="Tentity"></typeparam>
        /// <typeparam name="Tentity3"></typeparam>
        /// <param name="tentity"></param>
        /// <param name="tokenInfo"></param>
        /// <param name="dbcontext"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        public static async Task<List<TSqlExec>?> ToTSqlExecListAsync<Tentity, Tentity3>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, List<Tentity3> details)
            where Tentity : TransactionMasterBase
            where Tentity3 : TransactionDetailBase
        {
            // The stored copy is read before anything changes, because the old customer movement
            // and the old IslemTipId come from it rather than from the edited entity.
            var tentityold = await dbcontext.FirstAsync<Tentity>(new { Id = tentity.Id });

            var list = new List<TSqlExec>();

            tentity.SetTokenForInsert(tokenInfo);

            // The master's update command is the first entry in the returned list.
            list.Add(
                new TSqlExec
                {
                    Command = tentity.TakeUpdateCommand(),
                    Item = tentity,
                });

            var paramsx = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

            var insertCustomerHareket = await tentity.TransactionMasterToCustomerHareket();
            // Both movements come from the same conversion, so the delete targets the movement the
            // stored master produced and the insert carries the edited values.
            var deleteCustomerHareket = await tentityold.TransactionMasterToCustomerHareket();

            var bakiyeList = new List<ModelToCustomerBakiye>();

            deleteCustomerHareket.SetTokenForDelete<ModelToCustomerHareket>(tokenInfo);

            // The delete is queued ahead of the insert, so the old movement is removed before the
            // new one is written.
            list.Add(
                new TSqlExec
                {
                    Command = deleteCustomerHareket.TakeDeleteCommand(),
                    Item = deleteCustomerHareket,
                });

            insertCustomerHareket.SetTokenForInsert<ModelToCustomerHareket>(tokenInfo);

            list.Add(
                new TSqlExec
                {
                    Command = insertCustomerHareket.TakeInsertCommand(),
                    Item = insertCustomerHareket,
                });

            // The old entry's balance is reversed here (flag true); when the new entry has a
            // customer and a non-zero Bakiye, it adds its amount below (flag false).
            bakiyeList.AddRange(await CariHareketExtentions.CustomerHareketToBakiye(deleteCustomerHareket, true));

            // When details is null, the loop is skipped and stkHareketList stays empty, so only
            // the stored movements' reversal reaches the stock balances.
            var stkHareketList = new List<StockHareket>();
            //HER BIR DETAYI DATABASE'E YAZDIRIYORUZ
            if (details is not null)
                foreach (var _detail in details)
                {
                    _detail.SetTokenForInsert(tokenInfo);
                    list.Add(
                        new TSqlExec
                        {
                            Command = _detail.TakeUpdateCommand(),
                            Item = _detail,
                        });

                    // Each stock movement is built from its detail together with the edited
                    // master, and it is kept in stkHareketList so its balance can be booked after
                    // the loop.
                    var stkHareket = await _detail.TransactionMasterDetayToStockHareket(tentity);

                    stkHareket.SetTokenForInsert(tokenInfo);

                    list.Add(
                        new TSqlExec
                        {
                            Command = stkHareket.TakeUpdateCommand(),
                            Item = stkHareket,
                        });

                    stkHareketList.Add(stkHareket);
                }

            // The stored movements' stock balances are reversed and those of the new movements
            // booked, with the stock-balance upsert of the other saves.
            var stockBakiyeList = await (await dbcontext.Listele<StockHareket>(new { IslemId = tentity.Id, IslemTipiId = tentityold.IslemTipId })).StockHareketToBakiye(true);
            // The stored movements were looked up with the old IslemTipId, so they are still found
            // when the edit changed the transaction type.
            stockBakiyeList.AddRange(await stkHareketList.StockHareketToBakiye());
            foreach (var stockBakiye in stockBakiyeList)
            {
                stockBakiye.SetTokenForInsert(tokenInfo);
                // The upsert is keyed on stock, unit, depot and the three organisation ids and
                // adds @Bakiye to the row; a row at 20 that receives -5 and then +8 ends at 23.
                list.Add(new TSqlExec
                {
                    Command = "if exists (select Id from TblStockBakiye \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId)\nbegin\n\tupdate \n\t\tTblStockBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId\nend\nelse\nbegin\n   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)\n   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)\nend",
                    Item = stockBakiye,
                });
            }

            // Bakiye is the net of debit minus credit: Borc 150 with Alacak 40 gives 110, and Borc
            // 0 with Alacak 40 gives -40.
            insertCustomerHareket.Bakiye = insertCustomerHareket.Borc - insertCustomerHareket.Alacak;

            // A movement without a customer (CariId 0) or with a net of zero books nothing, but
            // the reversal of the old movement above is still applied.
            if (insertCustomerHareket.CariId > 0 && insertCustomerHareket.Bakiye != 0)
            {
                bakiyeList.AddRange(await CariHareketExtentions.CustomerHareketToBakiye(insertCustomerHareket, false));
            }

            // The summed list, not bakiyeList itself, is what gets written below.
            var summedBakiyeList = await CariHareketExtentions.CustomerBakiyeToSumBakiye(bakiyeList);

            foreach (var bakiye in summedBakiyeList)
            {
                bakiye.SetTokenForInsert(tokenInfo);

                // OlusturanId is set explicitly to the token's user after SetTokenForInsert.
                bakiye.OlusturanId = tokenInfo.UserId;

                // This adds @Bakiye to the row matching the customer, organisation ids and RiskId,
                // or inserts a new row when none exists; a row at 500 that receives -110 becomes
                // 390.
                list.Add(
                    new TSqlExec
                    {
                        //BAKIYE TABLOSUNDAKI BAKIYYEYÝ ARTIRIR YADA YAZAR
                        Command =
                        "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                        Item = bakiye,
                    });
            }

            // Nothing is executed here; the list keeps the commands in the order they were added.
            return list;
        }
    }
}
