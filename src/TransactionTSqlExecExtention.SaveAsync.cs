/*
 * Saves a stock transaction and its detail lines in two batched SQL passes and returns a count
 * derived from the two save results. Stock movements and per-depot balances are built first, and
 * their balance and Skt balance inserts are queued. An optional negative-balance check runs before
 * anything is written, and detail lines are filled in from matching movements. The first save
 * yields an id that links the later steps: mirror transactions, risk-brand masters, customer
 * movements and balances. Their inserts go into the second save. Customer balance procedures then
 * run, and the generated ids are copied back onto the stock movements.
 */
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper;
using Telvenor.Model.General;
using Microsoft.EntityFrameworkCore;
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model;
using GalbeLor.Stock.Model.Entities;
using GalbeLor.Stock.Model.ViewModel;
using System.Data;

namespace GalbeLor.Stock.Context
{
    public static partial class TransactionTSqlExecExtention
    {
        /// <summary>
        /// Returns the second save's result minus the first save's id. irsid is used only when it
        /// is non-zero and the GalbeLorIrsaliyesi option is not true.
        /// </summary>
        public static async Task<long> SaveAsync<Tentity, Tentity2, Tentity3>(this Tentity tentity, TokenInfo? tokenInfo, TSqlContext dbcontext
            , List<Tentity2> details, List<Tentity3> detailssofor = null, long irsid = 0)
            where Tentity : TransactionMasterBase
            where Tentity2 : TransactionDetailBase
            where Tentity3 : TransactionMasterSoforBase
        {
            var sqlExecList = new List<TSqlExec>();
            // These options decide three things: the FIFO flag for movement building, whether the
            // negative-balance check runs, and whether irsid is applied.
            var stockOptions = await tokenInfo.GetStockOptionsAsync(dbcontext);
            var cariHarList = new List<ModelToCustomerBakiye>();
            // A null FifoFullLifo option is treated as false. The customer movement list is passed
            // in here and is used again after the first save.
            var stokHarList = await tentity.ModelToStokHareket(dbcontext, details, cariHarList, stockOptions.FifoFullLifo ?? false);
            // Balances are aggregated for the master's firm, facility and depot, so every movement
            // lands in that one depot.
            var myStokBakList = await stokHarList.ModelToStokBakiye(dbcontext, tentity.firmano
                                , tentity.tesisno, tentity.depono);

            // Balance inserts are queued first and go out with the first save, ahead of any
            // movement rows.
            var bakiyesqtexec = myStokBakList.ModelToStockBakiyeSQLInsert(dbcontext, tentity.stockottypeid, true);
            sqlExecList.AddRange(bakiyesqtexec);

            // For each balance, the quantity is split by the unit conversion of its stock master
            // and unit before the Skt balance rows are built.
            foreach (var stbaki in myStokBakList)
            {
                var stokMasterModel = await dbcontext.GetRepository<StockMaster>().GetFirstByAsync(m => m.stokkodu == stbaki.stokkodu);
                var bdModel = await dbcontext.GetRepository<StockBirimDonusum>().GetFirstByAsync(m => m.stockmasterid == stokMasterModel.id && m.birimid == stbaki.birimid);
                var cevrimkats = bdModel.GetCevirimKatsayiList(stbaki.miktar.GetDouble());
                foreach (var cevrimkatsi in cevrimkats)
                {
                    cevrimkatsi.Sort(stbaki);
                }
                var stockMasterSktlist = await cevrimkats.ModelToStokBakiyeSkt(dbcontext, stokMasterModel, bdModel, tentity.firmano
                    , tentity.tesisno, tentity.depono, stbaki.stockedvantedid, stbaki.birimid);

                // The flag is true only when the transaction is not external.
                var bakiyeskt = stockMasterSktlist.ModelToStockBakiyeSktSQLInsert(dbcontext, (tentity?.isextern ?? false) == false);
                // A null or empty result adds nothing to the batch.
                if (bakiyeskt?.Any() == true) sqlExecList.AddRange(bakiyeskt);
            }

            if ((tentity?.isextern ?? false) == false)
            {
                // The check needs the option to be exactly true and the transaction not to be an
                // import. Since nothing has been saved yet, throwing here writes nothing.
                if ((stockOptions.NegatifBakiyeKontrol == true) && (tentity.IsImport == false))
                {

                    var stokBakList = myStokBakList.GetAgregatedStockBakiye(dbcontext);

                    foreach (var item in stokBakList)
                    {
                        var stbakisktSQLList = item.StockBakiye.ModelToStockBakiyeCheckSQL(dbcontext, item.stockottypeid, item.FifoFullLifo);
                        var errors = await dbcontext.StockBakiyeCheck(stbakisktSQLList);
                        if (errors.Any() == true)
                        {
                            // Only the first error message is reported, even when several balances
                            // fail.
                            throw new TelvenorException(errors.First().message);
                        }
                    }
                }
            }

            List<StockHareket> stockHarList;
            // For each detail whose stock master matches the transaction type, the last matching
            // symbol is taken and the matching movements' totals are added onto the detail. For
            // example, miktar 2 plus movements entering 5 and 3 gives 10.
            foreach (var detail in details)
            {
                var symbolList = await dbcontext.GetRepository<StockMaster>().GetQuery(
                    m => m.id == detail.stockmasterid && m.stockotodegisid == tentity.ottypeid).Select(m => m.symbol).ToListAsync();
                if (symbolList?.Any() == true)
                {
                    detail.symbol = symbolList.Last();

                    stockHarList = await stokHarList.Where(m => m.symbol == detail.symbol).ToListAsync();
                    if (stockHarList?.Any() == true)
                    {
                        foreach (var stockHareket in stockHarList)
                        {
                            detail.miktar += stockHareket.giren.GetDouble();
                            detail.tutar += stockHareket.tutartl.GetDouble();
                            detail.dovtutar += stockHareket.tutardvz.GetDouble();
                        }
                    }
                }
            }


            // The first save returns the id that tags the movement and customer inserts and links
            // the view records below.
            var txtid = await tentity.SaveSqLAsync(sqlExecList);
            // Clearing the list keeps the already-sent statements out of the second save.
            sqlExecList.Clear();
            var vwstkharList = await stokHarList.Select(m => new VwStockHareketInfo { id = m._id, ch2id = txtid, stkartid = m.stockmasterid, depolararasi = m.depolararasi }).ToListAsync();
            var stockMasterTransactionMasterBaseList = await details.Select(m => m.symbol).PrepareTransactionMasterList(dbcontext);
            var rskMrkList = await dbcontext.GetRepository<StockRiskMarka>().GetListByAsync(m => m.ottypeid == tentity.ottypeid);
            // Details left without a symbol are excluded from the risk-brand master preparation.
            var filteredDetails = details.Where(m => m.symbol != null).ToList();
            var stmrkMasterTransactionMasterBaseList = await filteredDetails.PrepareRiskMrkTransactionMasterList(rskMrkList, stockMasterTransactionMasterBaseList);


            var transfOttype = await tentity.ottypeid.DbToOtTypeDbListAsync(dbcontext);
            // A mirror transaction is created and saved only when the transaction type has
            // transfer types configured.
            if (transfOttype?.Any() == true)
            {
                var transfEntity = await tentity.CurrentToMirrorTransaction(dbcontext, transfOttype);
                if (transfEntity != null)
                {
                    // Only the first mirror entity is linked to the risk-brand masters.
                    var transfTrxList = new List<TransactionMasterBase> { transfEntity.FirstOrDefault() };
                    stmrkMasterTransactionMasterBaseList.TransactionMasterBaseLinkId(transfTrxList, 0);


                    await stmrkMasterTransactionMasterBaseList.TransactionMasterBaseSave(transfEntity, details, vwstkharList, cariHarList, transfTrxList, dbcontext, tokenInfo, dbOtTypes: transfOttype);
                }
            }

            // Each risk-brand master adds its customer movements against the current transaction,
            // and the current list is re-initialised against that master.
            foreach (var stmrkakasmaster in stmrkMasterTransactionMasterBaseList)
            {
                cariHarList = await cariHarList.InitializeCustomerHareketsInfo(dbcontext, confTransactionMasterBase: stmrkakasmaster, confDetails: details);
                cariHarList = await stmrkakasmaster.InitializeCustomerHareketsInfo(dbcontext, confTransactionMasterBase: tentity, cariHarList, details);
            }
            if ((stockOptions.GalbeLorIrsaliyesi != true) && (irsid != 0))
            {
                var otType = await tentity.ottypeid.DbToOtTypeAsync(dbcontext);
                cariHarList = await otType.InitializeCustomerHareketsInfo(dbcontext, confId: irsid, cariHarList, details);
            }

            var cariBakiList = await cariHarList.ModelToCariBakiye(dbcontext, tentity.firmano);

            // Stock movement inserts are tagged with the id from the first save.
            var hreksqtexec = stokHarList.ModelToStockHareketSQLInsert(dbcontext, txtid);
            sqlExecList.AddRange(hreksqtexec);

            // An information token for these movements is generated and cached before the second
            // save runs.
            var hareketToken = await dbcontext.GenerateInformationTokenAsync(hreksqtexec, txtid);
            await dbcontext.InformationTokenCacheValue(hareketToken);

            var customerbakiyeslInsertlist = cariBakiList.ModelToCustomerBakiyeSQLInsert(dbcontext, true);
            sqlExecList.AddRange(customerbakiyeslInsertlist);

            var custharsqtexec = cariHarList.ModelToCustomerHareketSQLInsert(dbcontext, txtid);
            sqlExecList.AddRange(custharsqtexec);

            var customerHareketToken = await dbcontext.GenerateInformationTokenAsync(custharsqtexec, txtid);
            await dbcontext.InformationTokenCacheValue(customerHareketToken);

            // The list, emptied after the first save, now holds only the movement and customer
            // statements; the result minus the first return is what this method reports as the
            // number of records written.
            var trxtotal = await tentity.SaveSqLAsync(sqlExecList) - txtid;

            // The procedure runs for each customer id taken from the movements, using only that
            // customer's balance rows.
            var customerIdList = await cariHarList.Select(m => m.customerid).ToListAsync();
            foreach (var customerId in customerIdList)
            {
                var cbakiList = await cariBakiList.Where(m => m.customerid == customerId).ToListAsync();
                var cbakiresult = await dbcontext.CstBakiyeProc(cbakiList);

            }

            // Movement ids are read back with a select and written into each movement's _id after
            // both saves.
            await dbcontext.AssignIdAsync(stokHarList.ModelToStockHareketSelectSQL(dbcontext), (item, Id) => item._id = Id);

            return trxtotal;
        }
    }
}
