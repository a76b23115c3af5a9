/*
 * Saves a stock document (a master row, its optional lines, the stock movements derived from each
 * line, their balance deltas and, for approved documents, customer-account entries) by queuing
 * parameterised SQL commands in one list and sending the whole list in a single ExecuteAsync call
 * at the end. When IslemTipId is 1 or 2, whatever was posted earlier under the linked id
 * IrsaliyeId (as IslemTipiId 3 or 4 respectively) is first queued for deletion, and its effect on
 * the balance tables is reversed. The master insert is queued first and each line insert before
 * the stock movement that refers to it. Their output parameters RMasterId and RDetayId{i} are
 * wired into later commands by renaming parameter names in the generated SQL. Balance rows in
 * TblStockBakiye, TblStockBakiyeSkt and TblCustomerBakiye are only ever shifted by signed deltas
 * through update-or-insert scripts. Which steps run depends on IslemTipId, TipId, Onaylandi and
 * switches read from the cached options.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalbeLor.Stock.Model;
using Telvenor.Data;
using Telvenor.Model.General;
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model.Entities;
using GalbeLor.Stock.Model.ViewModel;
using Telvenor.Helper.Services.Options;

namespace GalbeLor.Stock.Context
{
    public static partial class TransactionTSqlExecExtention
    {
        /// <summary>
        /// Saves one document in a single batch after first undoing what an earlier linked document
        /// (IrsaliyeId) had posted. tokenInfo is stamped onto every queued item and also selects
        /// the cached options. details may be null. The long returned is whatever ExecuteAsync
        /// reports for the batch; this method adds no value of its own.
        /// </summary>
        public static async Task<long> TransactionMasterKaydet<Tentity, Tentity2>(this GalbeLorStockDatabaseContext dbcontext, Tentity tentity, List<Tentity2> details, TokenInfo tokenInfo) where Tentity : TransactionMasterBase where Tentity2 : TransactionDetailBase
        {
            // Every write is queued here and nothing is sent until the final ExecuteAsync. If a
            // lookup or conversion below throws, none of this method's writes has reached the
            // database. The only traffic before then is reads: options, old movements, products,
            // unit conversions and brand risks.
            List<TSqlExec> sqlCommandList = new List<TSqlExec>();

            // Stamped before its insert command is generated, as every item in the list is.
            tentity.SetTokenForInsert(tokenInfo);
            // Queued first because its output parameter RMasterId stands in for the new master id,
            // which does not exist while the list is built. Line inserts, stock movements and new
            // customer entries refer to it by renaming @MasterId or @IslemId in their generated
            // SQL.
            sqlCommandList.Add(new TSqlExec()
            {
                Command = Telvenor.Data.DatabaseCommandHelper.TakeInsertCommand(tentity),
                Item = tentity,
                SqlOut = new TSqlOutParams() { OutParamName = "RMasterId" }
            });

            // Read once and consulted throughout. SktKullanilsin adds the expiry-date balance
            // commands. IrsaliyelerCariHareketeIslenmesin and
            // KapaliFaturalarCariHareketeIslenmesin suppress customer reversals and postings for
            // certain types. MarkaRiskeGoreCariHareketKaydedilsin splits the customer posting by
            // brand.
            FenbenixStockOptions fenbenixStockOptions = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);


            #region Eski Stok Varysi varsa Eski Kayıttan Stok Hareketlerinin Silinmesi
            //Alış ve Sayım Fişinin Silinmesi Durumunda;
            if (tentity.IslemTipId == 1)
            {
                // For IslemTipId 1 the movements to undo are those stored under the linked
                // IrsaliyeId with IslemTipiId 3. Movements saved through this method carry the
                // master's IslemTipId as IslemTipiId, so these are the rows a type 3 document
                // created. eskiKayit both decides whether stock must be reversed and supplies the
                // reversal amounts.
                var eskiKayit = await dbcontext.Listele<StockHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 3 }, tokenInfo, false);

                // With no old stock movements, the stock delete and balance reversal are skipped.
                // The customer reversal for this type sits outside this check and still runs.
                if (eskiKayit.Any())
                {
                    // A key-only master used just to produce the delete command for the old
                    // movements; no stored document is loaded.
                    var searchEntity = new TransactionMasterBase()
                    {
                        IslemTipId = 3
                    };
                    // IrsaliyeId must have a value here, since .Value throws
                    // InvalidOperationException on null.
                    searchEntity.Id = tentity.IrsaliyeId.Value;
                    // The date comes from the new document, not from the stored movements.
                    searchEntity.Tarih = tentity.Tarih;

                    // The conversion yields the StockHareket whose generated delete command
                    // removes the old rows.
                    var entityStockHareket = await searchEntity.TransactionMasterToStockHareket();
                    // Stamped with the caller's token even though it only feeds a delete command.
                    entityStockHareket.SetTokenForInsert(tokenInfo);

                    // The delete is queued before the balance reversals. The reversal amounts come
                    // from eskiKayit, already in memory, so they do not depend on the rows still
                    // existing when the batch runs.
                    sqlCommandList.Add(new TSqlExec()
                    {
                        Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityStockHareket),
                        Item = entityStockHareket
                    });

                    // Sayım (TipId 5) reverses with flag false and other types with true. Posting
                    // of new movements further down uses true for Sayım and false otherwise. So
                    // reversal and posting for the same document type always call
                    // StockHareketToBakiye with opposite flags.
                    if (tentity.TipId == 5) // Sayım Fişi
                    {
                        // Each returned row is applied as one delta keyed by StockId, BirimId,
                        // DepoId, IsletmeId, FirmaId and SubeId.
                        var bakiyeSilmeList = (await eskiKayit.ToList().StockHareketToBakiye(false));
                        // One upsert per returned row; two rows with the same key are simply added
                        // one after the other.
                        foreach (var stockBakiye in bakiyeSilmeList)
                        {
                            stockBakiye.SetTokenForInsert(tokenInfo);
                            // Update-or-insert: an existing key row gets Bakiye + @Bakiye, and a
                            // missing one is created holding @Bakiye. Example: stored 40 with a
                            // delta of -15 leaves 25; with no row, a new row holds -15. The stored
                            // value is never overwritten, only shifted.
                            sqlCommandList.Add(new TSqlExec()
                            {
                                Command = @"if exists (select Id from TblStockBakiye 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId)
begin
	update 
		TblStockBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId
end
else
begin
   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)
   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)
end",
                                Item = stockBakiye
                            });
                        }

                        // Expiry-date balances are maintained only when SktKullanilsin is on. They
                        // are computed one movement at a time instead of from the grouped list
                        // above.
                        if (fenbenixStockOptions.SktKullanilsin)
                        {
                            // Two reads per old movement, made while the list is being built.
                            foreach (var stockHareket in eskiKayit)
                            {
                                // The product's VarsayilanBirimId is needed both as the conversion
                                // target and, through .Value below, as a required value; a null
                                // default unit throws there.
                                var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHareket.StockId });

                                // The conversion row is looked up from the movement's unit to the
                                // product's default unit and passed on exactly as FirstAsync
                                // returns it.
                                var stokBirimDonusumu = await dbcontext.FirstAsync<StockBirimDonusum>(new
                                {
                                    StockId = stockHareket.StockId,
                                    BirimId = stockHareket.BirimId,
                                    ToBirimId = stockMaster.VarsayilanBirimId
                                });

                                // Flag false, matching the false used for the TblStockBakiye
                                // reversal of Sayım just above.
                                var newBakiyeSktList = (await stockHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stokBirimDonusumu, false));
                                // Each returned row may carry its own Skt, which picks the script
                                // below.
                                foreach (var stockBakiye in newBakiyeSktList)
                                {
                                    stockBakiye.SetTokenForInsert(tokenInfo);
                                    // Two scripts because Skt = @Skt is never true in SQL when
                                    // @Skt is NULL. The undated case keys on Skt is null instead,
                                    // so repeated deltas keep landing on one undated row rather
                                    // than inserting a new one each time. Both round the delta
                                    // with ROUND(@Bakiye,4): 1.234567 is added as 1.2346.
                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = (stockBakiye.Skt != null)
                                            ? @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt = @Skt)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt = @Skt
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end"
                                            : @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt is null)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt is null
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end",
                                        Item = stockBakiye
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        // Non-Sayım documents reverse with flag true; their posting further down
                        // uses false.
                        var bakiyeSilmeList = (await eskiKayit.ToList().StockHareketToBakiye(true));
                        foreach (var stockBakiye in bakiyeSilmeList)
                        {
                            stockBakiye.SetTokenForInsert(tokenInfo);
                            // Same TblStockBakiye update-or-insert as in the Sayım branch; only
                            // the deltas differ because of the flag.
                            sqlCommandList.Add(new TSqlExec()
                            {
                                Command = @"if exists (select Id from TblStockBakiye 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId)
begin
	update 
		TblStockBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId
end
else
begin
   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)
   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)
end",
                                Item = stockBakiye
                            });
                        }

                        // Expiry-date reversal for non-Sayım documents, again per stored movement
                        // and only with SktKullanilsin on.
                        if (fenbenixStockOptions.SktKullanilsin)
                        {
                            foreach (var stockHareket in eskiKayit)
                            {
                                // A product lookup per movement. With five old movements this
                                // branch makes ten reads, counting the unit conversions.
                                var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHareket.StockId });

                                var stokBirimDonusumu = await dbcontext.FirstAsync<StockBirimDonusum>(new
                                {
                                    StockId = stockHareket.StockId,
                                    BirimId = stockHareket.BirimId,
                                    ToBirimId = stockMaster.VarsayilanBirimId
                                });

                                // Flag true, matching this branch's TblStockBakiye reversal and
                                // opposite to the false used when non-Sayım movements are posted.
                                var newBakiyeSktList = (await stockHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stokBirimDonusumu, true));
                                foreach (var stockBakiye in newBakiyeSktList)
                                {
                                    stockBakiye.SetTokenForInsert(tokenInfo);
                                    // Same two-script split on Skt as in the Sayım branch. A dated
                                    // delta updates or creates the row for that exact date; an
                                    // undated one updates or creates the row whose Skt is null.
                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = (stockBakiye.Skt != null)
                                            ? @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt = @Skt)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt = @Skt
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end"
                                            : @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt is null)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt is null
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end",
                                        Item = stockBakiye
                                    });
                                }
                            }
                        }
                    }
                }

                // Customer-account reversal for IslemTipId 1, run whether or not stock movements
                // were found. For TipId 1 the closed-invoice option can suppress it. For other
                // TipId values the dispatch option applies when IslemTipId is 3 or 4; otherwise
                // the reversal is unconditional.
                if (tentity.TipId == 1)
                {
                    // Tested on the current document's IslemTipId; when it is neither 3 nor 4, the
                    // else branch decides.
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {

                        // Both the dispatch option and the closed-invoice option must be off for
                        // the reversal to be queued.
                        if (!fenbenixStockOptions.IrsaliyelerCariHareketeIslenmesin
                            && !fenbenixStockOptions.KapaliFaturalarCariHareketeIslenmesin)
                        {
                            // This goes through every customer entry posted by the linked document
                            // (one per brand risk when split). If there is none, nothing is
                            // deleted and no balance is changed.
                            foreach (var customerHareket in await dbcontext.Listele<CustomerHareket>(new
                            {
                                IslemId = tentity.IrsaliyeId,
                                IslemTipiId = 3
                            }, tokenInfo, false))
                            {
                                // Rebuilt from the stored customer entry, so the delete and the
                                // reversal use the stored values: dates, person, project,
                                // approval, and the stored Bakiye as GenelToplam.
                                var searchEntity = new TransactionMasterBase()
                                {
                                    IslemTipId = 3,
                                };
                                searchEntity.Id = tentity.IrsaliyeId.Value;
                                searchEntity.CariId = customerHareket.CariId;
                                searchEntity.Tarih = customerHareket.Tarih;
                                searchEntity.VadeTarih = customerHareket.VadeTarih;
                                searchEntity.KisiId = customerHareket.KisiId;
                                searchEntity.ProjeId = customerHareket.ProjeId;
                                searchEntity.Onaylandi = customerHareket.Onaylandi;
                                // Passed unchanged in this IslemTipiId 3 path; the IslemTipiId 4
                                // paths further down negate it.
                                searchEntity.GenelToplam = customerHareket.Bakiye;
                                // TipId is the new document's, not taken from the stored entry.
                                searchEntity.TipId = tentity.TipId;
                                // RiskId is the stored entry's own, so the delete finds it and the
                                // reversed balance lands on its risk key.
                                searchEntity.RiskId = customerHareket.RiskId;

                                // Converted into the CustomerHareket shape that both
                                // TakeDeleteCommand and CustomerHareketToBakiye take.
                                var entityCustomerHareket = await searchEntity.TransactionMasterToCustomerHareket();

                                // Entries with CariId 0 or less, or with a zero amount, are
                                // skipped: no delete and no balance change is queued for them.
                                if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                {

                                    entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                    // The delete and the balance change are queued together per
                                    // entry, so each removed entry gets its balance change queued
                                    // once.
                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityCustomerHareket),
                                        Item = entityCustomerHareket
                                    });


                                    // Flag true for the reversal. New customer entries are posted
                                    // with true only for Sayım and with false otherwise.
                                    var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                    foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                    {
                                        itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                        // Customer balances are keyed by CariId, IsletmeId,
                                        // FirmaId, SubeId and RiskId, so a delta lands only on the
                                        // risk bucket the entry names. Example: (Cari 12, Risk 3)
                                        // holding 500 with a delta of -200 ends at 300, while the
                                        // same customer's Risk 0 row is untouched.
                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                            Item = itemCustomerBakiye
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only the closed-invoice option gates this path.
                        if (!fenbenixStockOptions.KapaliFaturalarCariHareketeIslenmesin)
                        {
                            // Same query as in the branch above: stored entries of the linked
                            // document under IslemTipiId 3.
                            foreach (var customerHareket in await dbcontext.Listele<CustomerHareket>(new
                            {
                                IslemId = tentity.IrsaliyeId,
                                IslemTipiId = 3
                            }, tokenInfo, false))
                            {
                                var searchEntity = new TransactionMasterBase()
                                {
                                    IslemTipId = 3,
                                };
                                searchEntity.Id = tentity.IrsaliyeId.Value;
                                searchEntity.CariId = customerHareket.CariId;
                                searchEntity.Tarih = customerHareket.Tarih;
                                searchEntity.VadeTarih = customerHareket.VadeTarih;
                                searchEntity.KisiId = customerHareket.KisiId;
                                searchEntity.ProjeId = customerHareket.ProjeId;
                                searchEntity.Onaylandi = customerHareket.Onaylandi;
                                // Stored amount passed unchanged, as in the other IslemTipiId 3
                                // reversals.
                                searchEntity.GenelToplam = customerHareket.Bakiye;
                                searchEntity.TipId = tentity.TipId;
                                searchEntity.RiskId = customerHareket.RiskId;

                                var entityCustomerHareket = await searchEntity.TransactionMasterToCustomerHareket();

                                // Zero-amount or customer-less entries are left alone.
                                if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                {

                                    entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityCustomerHareket),
                                        Item = entityCustomerHareket
                                    });


                                    // Reversal flag true, as in every customer reversal of this
                                    // method.
                                    var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                    foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                    {
                                        itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                        // Same risk-keyed update-or-insert on TblCustomerBakiye; a
                                        // missing row is created holding just the delta.
                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                            Item = itemCustomerBakiye
                                        });
                                    }
                                }
                            }
                        }
                    }

                }
                else
                {
                    // For TipId other than 1, the dispatch option gates the reversal when
                    // IslemTipId is 3 or 4; the closed-invoice option is not consulted here.
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        // Only IrsaliyelerCariHareketeIslenmesin is checked on this path.
                        if (!fenbenixStockOptions.IrsaliyelerCariHareketeIslenmesin)
                        {
                            foreach (var customerHareket in await dbcontext.Listele<CustomerHareket>(new
                            {
                                IslemId = tentity.IrsaliyeId,
                                IslemTipiId = 3
                            }, tokenInfo, false))
                            {
                                var searchEntity = new TransactionMasterBase()
                                {
                                    IslemTipId = 3,
                                };
                                searchEntity.Id = tentity.IrsaliyeId.Value;
                                searchEntity.CariId = customerHareket.CariId;
                                searchEntity.Tarih = customerHareket.Tarih;
                                searchEntity.VadeTarih = customerHareket.VadeTarih;
                                searchEntity.KisiId = customerHareket.KisiId;
                                searchEntity.ProjeId = customerHareket.ProjeId;
                                searchEntity.Onaylandi = customerHareket.Onaylandi;
                                // The stored Bakiye goes in as GenelToplam without a sign change.
                                searchEntity.GenelToplam = customerHareket.Bakiye;
                                searchEntity.TipId = tentity.TipId;
                                searchEntity.RiskId = customerHareket.RiskId;


                                var entityCustomerHareket = await searchEntity.TransactionMasterToCustomerHareket();
                                // Same skip rule: a customer is required and the amount must be
                                // nonzero.
                                if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                {
                                    entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityCustomerHareket),
                                        Item = entityCustomerHareket
                                    });


                                    // Reversal deltas come from the rebuilt entry, with flag true.
                                    var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);

                                    foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                    {
                                        itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                        // Update-or-insert keyed on customer, the organisation
                                        // columns and RiskId.
                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                            Item = itemCustomerBakiye
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // No option can suppress this reversal. Every stored IslemTipiId 3 entry
                        // of the linked document with a customer and a nonzero amount is deleted
                        // and reversed.
                        foreach (var customerHareket in await dbcontext.Listele<CustomerHareket>(new
                        {
                            IslemId = tentity.IrsaliyeId,
                            IslemTipiId = 3
                        }, tokenInfo, false))
                        {
                            var searchEntity = new TransactionMasterBase()
                            {
                                IslemTipId = 3,
                            };
                            searchEntity.Id = tentity.IrsaliyeId.Value;
                            searchEntity.CariId = customerHareket.CariId;
                            searchEntity.Tarih = customerHareket.Tarih;
                            searchEntity.VadeTarih = customerHareket.VadeTarih;
                            searchEntity.KisiId = customerHareket.KisiId;
                            searchEntity.ProjeId = customerHareket.ProjeId;
                            searchEntity.Onaylandi = customerHareket.Onaylandi;
                            searchEntity.GenelToplam = customerHareket.Bakiye;
                            searchEntity.TipId = tentity.TipId;
                            searchEntity.RiskId = customerHareket.RiskId;


                            var entityCustomerHareket = await searchEntity.TransactionMasterToCustomerHareket();

                            // Skip condition identical to the other reversal branches.
                            if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                            {

                                entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                // Removal of the stored entry, queued just ahead of its balance
                                // change.
                                sqlCommandList.Add(new TSqlExec()
                                {
                                    Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityCustomerHareket),
                                    Item = entityCustomerHareket
                                });


                                // Flag true, as for every customer reversal.
                                var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);

                                foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                {
                                    itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                    // Each delta adds to the existing customer balance row or
                                    // starts a new one.
                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                        Item = itemCustomerBakiye
                                    });
                                }
                            }
                        }
                    }
                }
            }
            else if (tentity.IslemTipId == 2) //Depo ve Sipariş için 
            {
                // For IslemTipId 2, the movements to undo are those stored under IrsaliyeId with
                // IslemTipiId 4, the type a document with IslemTipId 4 gives its own movements.
                var eskiKayit = await dbcontext.Listele<StockHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 4 }, tokenInfo, false);
                // Here the customer reversal is nested inside this check, unlike the IslemTipId 1
                // path, so it is skipped when no old stock movement exists.
                if (eskiKayit.Any())
                {
                    // Key-only master with IslemTipId 4, used solely to produce the delete command
                    // for the old movements.
                    var searchEntity = new TransactionMasterBase()
                    {
                        IslemTipId = 4
                    };
                    // .Value requires IrsaliyeId to be set.
                    searchEntity.Id = tentity.IrsaliyeId.Value;
                    searchEntity.Tarih = tentity.Tarih;


                    var entityStockHareket = await searchEntity.TransactionMasterToStockHareket();
                    // Stamped with the caller's token before queuing, like the IslemTipId 1
                    // delete.
                    entityStockHareket.SetTokenForInsert(tokenInfo);

                    sqlCommandList.Add(new TSqlExec()
                    {
                        Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityStockHareket),
                        Item = entityStockHareket
                    });

                    // No Sayım distinction on this path: the reversal flag is always true.
                    var bakiyeSilmeList = (await eskiKayit.ToList().StockHareketToBakiye(true));
                    foreach (var stockBakiye in bakiyeSilmeList)
                    {
                        stockBakiye.SetTokenForInsert(tokenInfo);
                        // Update-or-insert on TblStockBakiye. The delta is added unrounded, unlike
                        // the TblStockBakiyeSkt scripts, which round to four decimals.
                        sqlCommandList.Add(new TSqlExec()
                        {
                            Command = @"if exists (select Id from TblStockBakiye 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId)
begin
	update 
		TblStockBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId
end
else
begin
   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)
   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)
end",
                            Item = stockBakiye
                        });
                    }

                    // Expiry-date reversal for IslemTipId 2, per stored movement, with flag true.
                    if (fenbenixStockOptions.SktKullanilsin)
                    {
                        foreach (var stockHareket in eskiKayit)
                        {
                            var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHareket.StockId });

                            // Unit conversion from the movement's unit to the product's default
                            // unit.
                            var stokBirimDonusumu = await dbcontext.FirstAsync<StockBirimDonusum>(new
                            {
                                StockId = stockHareket.StockId,
                                BirimId = stockHareket.BirimId,
                                ToBirimId = stockMaster.VarsayilanBirimId
                            });

                            // Flag true, consistent with the TblStockBakiye reversal just above.
                            var newBakiyeSktList = (await stockHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stokBirimDonusumu, true));
                            foreach (var stockBakiye in newBakiyeSktList)
                            {
                                stockBakiye.SetTokenForInsert(tokenInfo);
                                // The Skt check picks a date-keyed or a null-keyed script; a delta
                                // of 2.71828 is applied as 2.7183 by ROUND(@Bakiye,4).
                                sqlCommandList.Add(new TSqlExec()
                                {
                                    Command = (stockBakiye.Skt != null)
                                        ? @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt = @Skt)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt = @Skt
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end"
                                        : @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt is null)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt is null
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end",
                                    Item = stockBakiye
                                });
                            }
                        }
                    }

                    // Customer reversal for IslemTipId 2 reads stored entries under IslemTipiId 4,
                    // with the same option gating as the IslemTipId 1 path.
                    if (tentity.TipId == 1)
                    {
                        if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                        {

                            // Both options must be off for this reversal.
                            if (!fenbenixStockOptions.IrsaliyelerCariHareketeIslenmesin
                                && !fenbenixStockOptions.KapaliFaturalarCariHareketeIslenmesin)
                            {
                                // Stored customer entries of the linked document under IslemTipiId
                                // 4.
                                foreach (var customerHareket in await dbcontext.Listele<CustomerHareket>(new
                                {
                                    IslemId = tentity.IrsaliyeId,
                                    IslemTipiId = 4
                                }, tokenInfo, false))
                                {
                                    var searchEntityCari = new TransactionMasterBase()
                                    {
                                        IslemTipId = 4,
                                    };
                                    searchEntityCari.Id = tentity.IrsaliyeId.Value;
                                    searchEntityCari.CariId = customerHareket.CariId;
                                    searchEntityCari.Tarih = customerHareket.Tarih;
                                    searchEntityCari.VadeTarih = customerHareket.VadeTarih;
                                    searchEntityCari.KisiId = customerHareket.KisiId;
                                    searchEntityCari.ProjeId = customerHareket.ProjeId;
                                    searchEntityCari.Onaylandi = customerHareket.Onaylandi;
                                    // Here the stored Bakiye is negated before conversion, whereas
                                    // the IslemTipiId 3 paths pass it unchanged: a stored 250
                                    // enters as GenelToplam -250.
                                    searchEntityCari.GenelToplam = -customerHareket.Bakiye;
                                    searchEntityCari.TipId = tentity.TipId;
                                    searchEntityCari.RiskId = customerHareket.RiskId;

                                    var entityCustomerHareket = await searchEntityCari.TransactionMasterToCustomerHareket();

                                    // Skipped when the rebuilt entry has no customer or a zero
                                    // amount.
                                    if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                    {

                                        entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityCustomerHareket),
                                            Item = entityCustomerHareket
                                        });


                                        // Reversal flag true as elsewhere; only GenelToplam's sign
                                        // differs from the IslemTipiId 3 paths.
                                        var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                        foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                        {
                                            itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                            // Risk-keyed update-or-insert; the delta is added to
                                            // whatever the row holds.
                                            sqlCommandList.Add(new TSqlExec()
                                            {
                                                Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                Item = itemCustomerBakiye
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Only the closed-invoice option gates this path.
                            if (!fenbenixStockOptions.KapaliFaturalarCariHareketeIslenmesin)
                            {
                                foreach (var customerHareket in await dbcontext.Listele<CustomerHareket>(new
                                {
                                    IslemId = tentity.IrsaliyeId,
                                    IslemTipiId = 4
                                }, tokenInfo, false))
                                {
                                    var searchEntityCari = new TransactionMasterBase()
                                    {
                                        IslemTipId = 4,
                                    };
                                    searchEntityCari.Id = tentity.IrsaliyeId.Value;
                                    searchEntityCari.CariId = customerHareket.CariId;
                                    searchEntityCari.Tarih = customerHareket.Tarih;
                                    searchEntityCari.VadeTarih = customerHareket.VadeTarih;
                                    searchEntityCari.KisiId = customerHareket.KisiId;
                                    searchEntityCari.ProjeId = customerHareket.ProjeId;
                                    searchEntityCari.Onaylandi = customerHareket.Onaylandi;
                                    // Negated as in the branch above: a stored -80 enters as 80.
                                    searchEntityCari.GenelToplam = -customerHareket.Bakiye;
                                    searchEntityCari.TipId = tentity.TipId;
                                    searchEntityCari.RiskId = customerHareket.RiskId;

                                    var entityCustomerHareket = await searchEntityCari.TransactionMasterToCustomerHareket();

                                    if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                    {

                                        entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityCustomerHareket),
                                            Item = entityCustomerHareket
                                        });


                                        // Flag true for the reversal.
                                        var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                        foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                        {
                                            itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                            // Same TblCustomerBakiye update-or-insert, keyed on
                                            // the stored entry's RiskId.
                                            sqlCommandList.Add(new TSqlExec()
                                            {
                                                Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                Item = itemCustomerBakiye
                                            });
                                        }
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        // For TipId other than 1, the dispatch option gates IslemTipId 3 or 4;
                        // anything else is reversed unconditionally.
                        if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                        {
                            if (!fenbenixStockOptions.IrsaliyelerCariHareketeIslenmesin)
                            {
                                foreach (var customerHareket in await dbcontext.Listele<CustomerHareket>(new
                                {
                                    IslemId = tentity.IrsaliyeId,
                                    IslemTipiId = 4
                                }, tokenInfo, false))
                                {
                                    var searchEntityCari = new TransactionMasterBase()
                                    {
                                        IslemTipId = 4,
                                    };
                                    searchEntityCari.Id = tentity.IrsaliyeId.Value;
                                    searchEntityCari.CariId = customerHareket.CariId;
                                    searchEntityCari.Tarih = customerHareket.Tarih;
                                    searchEntityCari.VadeTarih = customerHareket.VadeTarih;
                                    searchEntityCari.KisiId = customerHareket.KisiId;
                                    searchEntityCari.ProjeId = customerHareket.ProjeId;
                                    searchEntityCari.Onaylandi = customerHareket.Onaylandi;
                                    // Negation of the stored Bakiye, as on every IslemTipiId 4
                                    // reversal path.
                                    searchEntityCari.GenelToplam = -customerHareket.Bakiye;
                                    searchEntityCari.TipId = tentity.TipId;
                                    searchEntityCari.RiskId = customerHareket.RiskId;


                                    var entityCustomerHareket = await searchEntityCari.TransactionMasterToCustomerHareket();
                                    // Same skip rule for a missing customer or a zero amount.
                                    if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                    {
                                        entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityCustomerHareket),
                                            Item = entityCustomerHareket
                                        });


                                        // Reversal deltas with flag true.
                                        var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);

                                        foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                        {
                                            itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                            sqlCommandList.Add(new TSqlExec()
                                            {
                                                Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                Item = itemCustomerBakiye
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Unconditional reversal of the linked document's IslemTipiId 4
                            // customer entries.
                            foreach (var customerHareket in await dbcontext.Listele<CustomerHareket>(new
                            {
                                IslemId = tentity.IrsaliyeId,
                                IslemTipiId = 4
                            }, tokenInfo, false))
                            {
                                var searchEntityCari = new TransactionMasterBase()
                                {
                                    IslemTipId = 4,
                                };
                                searchEntityCari.Id = tentity.IrsaliyeId.Value;
                                searchEntityCari.CariId = customerHareket.CariId;
                                searchEntityCari.Tarih = customerHareket.Tarih;
                                searchEntityCari.VadeTarih = customerHareket.VadeTarih;
                                searchEntityCari.KisiId = customerHareket.KisiId;
                                searchEntityCari.ProjeId = customerHareket.ProjeId;
                                searchEntityCari.Onaylandi = customerHareket.Onaylandi;
                                // Sign flip again: a stored 1200 becomes -1200.
                                searchEntityCari.GenelToplam = -customerHareket.Bakiye;
                                searchEntityCari.TipId = tentity.TipId;
                                searchEntityCari.RiskId = customerHareket.RiskId;


                                var entityCustomerHareket = await searchEntityCari.TransactionMasterToCustomerHareket();

                                if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                {

                                    entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                    // Removal of the stored entry, queued just ahead of its
                                    // balance reversal.
                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = Telvenor.Data.DatabaseCommandHelper.TakeDeleteCommand(entityCustomerHareket),
                                        Item = entityCustomerHareket
                                    });


                                    var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);

                                    foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                    {
                                        itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                        // Update-or-insert on the risk-keyed customer balance.
                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                            Item = itemCustomerBakiye
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }


            #endregion


            // Holds the new stock movements, so their balance deltas and brand totals below come
            // from exactly what this batch inserts.
            var tbStockHareketList = new List<StockHareket>();

            // With null details, nothing is inserted and the list stays empty, so the stock
            // balance block is skipped and a brand-split customer posting has no groups. The
            // single-entry customer posting still uses the master's totals.
            if (details != null)
            {
                // Numbers the output parameters so each line's movement refers to its own line id:
                // three lines publish RDetayId0, RDetayId1 and RDetayId2.
                var i = 0;
                foreach (var detail in details)
                {
                    // Stamped before its insert is generated.
                    detail.SetTokenForInsert(tokenInfo);

                    // @MasterId becomes @RMasterId, so the line's master reference is filled from
                    // the master insert's output. The line's own new id is published as
                    // RDetayId{i} for its stock movement.
                    sqlCommandList.Add(new TSqlExec()
                    {
                        Command = Telvenor.Data.DatabaseCommandHelper.TakeInsertCommand(detail).Replace("@MasterId", "@RMasterId"),
                        Item = detail,
                        SqlOut = new TSqlOutParams { OutParamName = $"RDetayId{i}" }
                    });

                    // Derived from the line and the master; IslemTipiId is then set to the
                    // master's IslemTipId. A later IslemTipId 1 document linked by IrsaliyeId
                    // looks for IslemTipiId 3 movements, and an IslemTipId 2 document for
                    // IslemTipiId 4. So this value decides which later documents reverse these
                    // rows.
                    var tbStockHareket = (await detail.TransactionMasterDetayToStockHareket<Tentity2, Tentity>(tentity));
                    tbStockHareket.IslemTipiId = tentity.IslemTipId;

                    // Stamped like the line itself before its insert is generated.
                    tbStockHareket.SetTokenForInsert(tokenInfo);

                    // Both references come from outputs queued earlier: @IslemDetayId from this
                    // line's insert and @IslemId from the master's. For the second line (i = 1)
                    // the SQL refers to @RDetayId1.
                    sqlCommandList.Add(new TSqlExec()
                    {
                        Command = Telvenor.Data.DatabaseCommandHelper.TakeInsertCommand(tbStockHareket)
                            .Replace("@IslemDetayId", $"@RDetayId{i}")
                            .Replace("@IslemId", $"@RMasterId"),
                        Item = tbStockHareket
                    });
                    // Kept in memory for the balance and brand steps; it has no database id yet.
                    tbStockHareketList.Add(tbStockHareket);

                    // Incremented after both commands, so the line and its movement share one
                    // index.
                    i++;
                }

            }

            // Skipped entirely when no line was given.
            if (tbStockHareketList.Count > 0)
            {
                // Sayım posts with flag true and other types with false, the opposite of their
                // reversal flags above.
                if (tentity.TipId == 5) // Sayım Fişi
                {
                    // Deltas are computed from the in-memory movements, not re-read from the
                    // database.
                    var newBakiyeList = (await tbStockHareketList.ToList().StockHareketToBakiye(true));
                    foreach (var stockBakiye in newBakiyeList)
                    {
                        stockBakiye.SetTokenForInsert(tokenInfo);
                        // Update-or-insert; a product with no balance row yet in that depot gets a
                        // row holding the first delta.
                        sqlCommandList.Add(new TSqlExec()
                        {
                            Command = @"if exists (select Id from TblStockBakiye 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId)
begin
	update 
		TblStockBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId
end
else
begin
   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)
   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)
end",
                            Item = stockBakiye
                        });
                    }

                    // Expiry-date posting for Sayım, only with SktKullanilsin on.
                    if (fenbenixStockOptions.SktKullanilsin)
                    {
                        foreach (var stockHareket in tbStockHareketList)
                        {
                            // Two lookups per line, so n lines cost 2n reads here.
                            var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHareket.StockId });

                            var stokBirimDonusumu = await dbcontext.FirstAsync<StockBirimDonusum>(new
                            {
                                StockId = stockHareket.StockId,
                                BirimId = stockHareket.BirimId,
                                ToBirimId = stockMaster.VarsayilanBirimId
                            });

                            // Flag true, matching the Sayım posting above.
                            var newBakiyeSktList = (await stockHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stokBirimDonusumu, true));
                            foreach (var stockBakiye in newBakiyeSktList)
                            {
                                stockBakiye.SetTokenForInsert(tokenInfo);
                                // A null Skt uses the Skt is null key; a dated delta updates or
                                // creates the row for its date.
                                sqlCommandList.Add(new TSqlExec()
                                {
                                    Command = (stockBakiye.Skt != null)
                                        ? @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt = @Skt)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt = @Skt
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end"
                                        : @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt is null)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt is null
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end",
                                    Item = stockBakiye
                                });
                            }
                        }
                    }
                }
                else
                {
                    // Non-Sayım posting with flag false.
                    var newBakiyeList = (await tbStockHareketList.ToList().StockHareketToBakiye(false));
                    foreach (var stockBakiye in newBakiyeList)
                    {
                        stockBakiye.SetTokenForInsert(tokenInfo);
                        // Same TblStockBakiye update-or-insert as the Sayım posting.
                        sqlCommandList.Add(new TSqlExec()
                        {
                            Command = @"if exists (select Id from TblStockBakiye 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId)
begin
	update 
		TblStockBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId
end
else
begin
   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)
   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)
end",
                            Item = stockBakiye
                        });
                    }

                    // Expiry-date posting for non-Sayım documents.
                    if (fenbenixStockOptions.SktKullanilsin)
                    {
                        foreach (var stockHareket in tbStockHareketList)
                        {
                            // Product read to find the default unit for this line.
                            var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHareket.StockId });

                            var stokBirimDonusumu = await dbcontext.FirstAsync<StockBirimDonusum>(new
                            {
                                StockId = stockHareket.StockId,
                                BirimId = stockHareket.BirimId,
                                ToBirimId = stockMaster.VarsayilanBirimId
                            });


                            // Flag false, the opposite of the true used to reverse non-Sayım
                            // expiry balances.
                            var newBakiyeSktList = (await stockHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stokBirimDonusumu, false));
                            foreach (var stockBakiye in newBakiyeSktList)
                            {
                                stockBakiye.SetTokenForInsert(tokenInfo);
                                // Rounding to four decimals applies to both dated and undated
                                // rows.
                                sqlCommandList.Add(new TSqlExec()
                                {
                                    Command = (stockBakiye.Skt != null)
                                        ? @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt = @Skt)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt = @Skt
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end"
                                        : @"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt is null)
begin
	update 
		TblStockBakiyeSkt 
	set 
		Bakiye = Bakiye + ROUND(@Bakiye,4)  
	where 
		StockId = @StockId AND
		BirimId = @BirimId AND
		DepoId = @DepoId AND
		IsletmeId = @IsletmeId AND 
		FirmaId = @FirmaId AND 
		SubeId = @SubeId AND
        Skt is null
end
else
begin
   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)
   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)
end",
                                    Item = stockBakiye
                                });
                            }
                        }
                    }
                }
            }

            // Customer entries are posted only for approved documents; the stock movements and
            // balances above are queued whatever Onaylandi is.
            if (tentity.Onaylandi)
            {
                //İrsaliye Faturaya aktarılıyorsa cari harekete işlenmesin ayarı karşılaştırılsın;
                //eğer ayar işaretli değilse Fiyat ve Tutarlar
                if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                {
                    // For dispatch types 3 and 4, this option can suppress the posting entirely;
                    // other types skip this check in the else branch.
                    if (!fenbenixStockOptions.IrsaliyelerCariHareketeIslenmesin)
                    {
                        // With brand splitting on, the posting is divided into one customer entry
                        // per brand, each on the risk assigned to that brand.
                        if (fenbenixStockOptions.MarkaRiskeGoreCariHareketKaydedilsin)
                        {
                            // Pairs each new line's brand with its Tutar.
                            var hareketBilgileriList = new List<VwStockHareketInfo>();
                            foreach (var item in tbStockHareketList)
                            {
                                var hareketBilgileri = new VwStockHareketInfo();
                                // Only MarkaId is taken from the product; Tutar comes from the
                                // movement built above.
                                var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = item.StockId });
                                hareketBilgileri.MarkaId = stockMaster.MarkaId;
                                hareketBilgileri.Tutar = item.Tutar;
                                hareketBilgileriList.Add(hareketBilgileri);
                            }

                            // Groups by brand and sums Tutar. Lines of brand 7 for 100 and 50 and
                            // of brand 9 for 30 give two groups: 7 → 150 and 9 → 30.
                            var markaSatislar = hareketBilgileriList.GroupBy(x => new { x.MarkaId }).Select(group => new { MarkaId = group.Key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) }).ToList();

                            // One master per brand group, each later turned into one customer
                            // entry.
                            var entityList = new List<TransactionMasterBase>();
                            foreach (var markaBilgileri in markaSatislar)
                            {
                                // Carries only the brand's RiskId to the conversion; its other
                                // fields stay at their defaults.
                                var newSearchEntity = new TransactionDetailBase();

                                // Header copied from the new document, so every brand entry shares
                                // customer, dates and numbering and differs only in amount and
                                // risk.
                                var searchEntity = new TransactionMasterBase()
                                {
                                    IslemTipId = tentity.IslemTipId,
                                    TipId = tentity.TipId
                                };
                                searchEntity.Id = tentity.Id;
                                searchEntity.CariId = tentity.CariId;
                                searchEntity.Tarih = tentity.Tarih;
                                searchEntity.VadeTarih = tentity.VadeTarih;
                                searchEntity.KisiId = tentity.KisiId;
                                searchEntity.ProjeId = tentity.ProjeId;
                                searchEntity.Onaylandi = tentity.Onaylandi;
                                searchEntity.EntegreSeri = tentity.EntegreSeri;
                                searchEntity.EntegreNo = tentity.EntegreNo;
                                // The brand's summed Tutar replaces the document total.
                                searchEntity.GenelToplam = markaBilgileri.GenelToplam;
                                // The document's own RiskId is still set, while the brand's risk
                                // travels separately through the detail.
                                searchEntity.RiskId = tentity.RiskId;

                                searchEntity.transactionDetailBases = new List<TransactionDetailBase>();

                                // Brand-to-risk mapping; a brand with no mapping falls back to
                                // RiskId 0. With brand 7 mapped to risk 2 and brand 9 unmapped,
                                // the entries land on risk 2 and risk 0.
                                var stockRiskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = markaBilgileri.MarkaId });

                                if (stockRiskMarka != null)
                                {
                                    newSearchEntity.RiskId = stockRiskMarka.RiskId;
                                }
                                else
                                    newSearchEntity.RiskId = 0;

                                searchEntity.transactionDetailBases.Add(newSearchEntity);
                                entityList.Add(searchEntity);


                            }


                            // For TipId 1, the closed-invoice option can suppress the brand
                            // entries; other types post them without that check.
                            if (tentity.TipId == 1)
                            {

                                if (!fenbenixStockOptions.KapaliFaturalarCariHareketeIslenmesin)
                                {
                                    foreach (var item in entityList)
                                    {

                                        // Each entity got exactly one detail above, so First()
                                        // returns the holder of the brand's RiskId, which is
                                        // passed explicitly to the conversion.
                                        var entityCustomerHareket = await item.TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                                        // A brand whose lines sum to zero, or a document without a
                                        // customer, produces no entry.
                                        if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                        {
                                            entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                            // IslemId is bound to the master's output parameter,
                                            // so the entry points to the row this batch inserts.
                                            sqlCommandList.Add(new TSqlExec()
                                            {
                                                Command = Telvenor.Data.DatabaseCommandHelper.TakeInsertCommand(entityCustomerHareket).Replace("@IslemId", "@RMasterId"),
                                                Item = entityCustomerHareket
                                            });
                                            // Sayım posts its customer deltas with flag true,
                                            // other types with false.
                                            if (tentity.TipId == 5)
                                            {

                                                var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                                foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                                {
                                                    itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                                    // Update-or-insert on the risk bucket named by the
                                                    // new entry.
                                                    sqlCommandList.Add(new TSqlExec()
                                                    {
                                                        Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                        Item = itemCustomerBakiye
                                                    });
                                                }
                                            }
                                            else
                                            {

                                                // Non-Sayım posting flag false, the opposite of the
                                                // true used by the reversals above.
                                                var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(false);
                                                foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                                {
                                                    itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                                    // Adds the delta to this customer's bucket for the
                                                    // brand's risk.
                                                    sqlCommandList.Add(new TSqlExec()
                                                    {
                                                        Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                        Item = itemCustomerBakiye
                                                    });
                                                }

                                            }


                                        }
                                    }
                                }

                            }
                            else
                            {
                                // For TipId other than 1, the brand entries are posted without the
                                // closed-invoice check.
                                foreach (var item in entityList)
                                {
                                    // The brand's RiskId is passed explicitly, as in the TipId 1
                                    // branch.
                                    var entityCustomerHareket = await item.TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                                    // Zero-sum brands or a missing customer produce nothing.
                                    if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                    {
                                        entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                        // Each brand entry is inserted and then its deltas added,
                                        // one brand after another.
                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = Telvenor.Data.DatabaseCommandHelper.TakeInsertCommand(entityCustomerHareket).Replace("@IslemId", "@RMasterId"),
                                            Item = entityCustomerHareket
                                        });
                                        // Flag choice by Sayım, as in the TipId 1 branch.
                                        if (tentity.TipId == 5)
                                        {

                                            var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                            foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                            {
                                                itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                                // Risk-keyed update-or-insert on TblCustomerBakiye.
                                                sqlCommandList.Add(new TSqlExec()
                                                {
                                                    Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                    Item = itemCustomerBakiye
                                                });
                                            }
                                        }
                                        else
                                        {

                                            // Flag false for non-Sayım posting.
                                            var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(false);
                                            foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                            {
                                                itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                                // The delta adds to, or starts, the brand risk row
                                                // of this customer.
                                                sqlCommandList.Add(new TSqlExec()
                                                {
                                                    Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                    Item = itemCustomerBakiye
                                                });
                                            }

                                        }


                                    }
                                }

                            }
                        }
                        else
                        {
                            // Without brand splitting, one entry is built from the whole document
                            // and its document-level RiskId; for TipId 1 the closed-invoice option
                            // suppresses it, as in the brand path.
                            var entityCustomerHareket = await tentity.TransactionMasterToCustomerHareket<Tentity>();



                            // Example: TipId 1 with the closed-invoice option on queues nothing,
                            // even for CariId 12 and Bakiye 300; TipId 3 with the same option on
                            // still posts.
                            if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0 && (tentity.TipId != 1 || !fenbenixStockOptions.KapaliFaturalarCariHareketeIslenmesin))
                            {
                                entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                // Single entry for the whole document, tied to the new master
                                // through its output parameter.
                                sqlCommandList.Add(new TSqlExec()
                                {
                                    Command = Telvenor.Data.DatabaseCommandHelper.TakeInsertCommand(entityCustomerHareket).Replace("@IslemId", "@RMasterId"),
                                    Item = entityCustomerHareket
                                });
                                // Flag true for Sayım, false otherwise, as in the brand path.
                                if (tentity.TipId == 5)
                                {

                                    var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                    foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                    {
                                        itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                        // Update-or-insert keyed on the document-level RiskId.
                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                            Item = itemCustomerBakiye
                                        });
                                    }
                                }
                                else
                                {

                                    // Non-Sayım posting with flag false.
                                    var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(false);
                                    foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                    {
                                        itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                            Item = itemCustomerBakiye
                                        });
                                    }

                                }

                            }
                        }
                    }
                }
                else
                {
                    // Non-dispatch documents use the same brand split, but
                    // IrsaliyelerCariHareketeIslenmesin is not consulted.
                    if (fenbenixStockOptions.MarkaRiskeGoreCariHareketKaydedilsin)
                    {
                        var hareketBilgileriList = new List<VwStockHareketInfo>();
                        foreach (var item in tbStockHareketList)
                        {
                            var hareketBilgileri = new VwStockHareketInfo();
                            // One product read per new line to find its brand.
                            var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = item.StockId });
                            hareketBilgileri.MarkaId = stockMaster.MarkaId;
                            hareketBilgileri.Tutar = item.Tutar;
                            hareketBilgileriList.Add(hareketBilgileri);
                        }

                        // Brand totals; a document whose lines all share one brand yields a single
                        // group holding the full sum.
                        var markaSatislar = hareketBilgileriList.GroupBy(x => new { x.MarkaId }).Select(group => new { MarkaId = group.Key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) }).ToList();

                        var entityList = new List<TransactionMasterBase>();
                        foreach (var markaBilgileri in markaSatislar)
                        {
                            var newSearchEntity = new TransactionDetailBase();

                            var searchEntity = new TransactionMasterBase()
                            {
                                IslemTipId = tentity.IslemTipId,
                                TipId = tentity.TipId
                            };
                            searchEntity.Id = tentity.Id;
                            searchEntity.CariId = tentity.CariId;
                            searchEntity.Tarih = tentity.Tarih;
                            searchEntity.VadeTarih = tentity.VadeTarih;
                            searchEntity.KisiId = tentity.KisiId;
                            searchEntity.ProjeId = tentity.ProjeId;
                            searchEntity.Onaylandi = tentity.Onaylandi;
                            searchEntity.EntegreSeri = tentity.EntegreSeri;
                            searchEntity.EntegreNo = tentity.EntegreNo;
                            searchEntity.GenelToplam = markaBilgileri.GenelToplam;
                            searchEntity.RiskId = tentity.RiskId;

                            searchEntity.transactionDetailBases = new List<TransactionDetailBase>();

                            // Risk lookup per brand group; a missing mapping gives RiskId 0.
                            var stockRiskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = markaBilgileri.MarkaId });

                            if (stockRiskMarka != null)
                            {
                                newSearchEntity.RiskId = stockRiskMarka.RiskId;
                            }
                            else
                                newSearchEntity.RiskId = 0;

                            searchEntity.transactionDetailBases.Add(newSearchEntity);
                            entityList.Add(searchEntity);


                        }


                        // TipId 1 is gated by the closed-invoice option; other types post without
                        // it.
                        if (tentity.TipId == 1)
                        {

                            if (!fenbenixStockOptions.KapaliFaturalarCariHareketeIslenmesin)
                            {
                                foreach (var item in entityList)
                                {

                                    // The brand's RiskId from the single detail is passed
                                    // explicitly.
                                    var entityCustomerHareket = await item.TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                                    if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                    {
                                        entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                        sqlCommandList.Add(new TSqlExec()
                                        {
                                            Command = Telvenor.Data.DatabaseCommandHelper.TakeInsertCommand(entityCustomerHareket).Replace("@IslemId", "@RMasterId"),
                                            Item = entityCustomerHareket
                                        });
                                        // Sayım uses flag true, other types false.
                                        if (tentity.TipId == 5)
                                        {

                                            var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                            foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                            {
                                                itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                                // Update-or-insert on the brand's risk bucket.
                                                sqlCommandList.Add(new TSqlExec()
                                                {
                                                    Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                    Item = itemCustomerBakiye
                                                });
                                            }
                                        }
                                        else
                                        {

                                            var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(false);
                                            foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                            {
                                                itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                                sqlCommandList.Add(new TSqlExec()
                                                {
                                                    Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                    Item = itemCustomerBakiye
                                                });
                                            }

                                        }


                                    }
                                }

                            }

                        }
                        else
                        {
                            // Brand posting without any option check for TipId other than 1.
                            foreach (var item in entityList)
                            {

                                var entityCustomerHareket = await item.TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                                // No entry for a zero brand total or a missing customer.
                                if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0)
                                {
                                    entityCustomerHareket.SetTokenForInsert(tokenInfo);

                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = Telvenor.Data.DatabaseCommandHelper.TakeInsertCommand(entityCustomerHareket).Replace("@IslemId", "@RMasterId"),
                                        Item = entityCustomerHareket
                                    });
                                    // Flag chosen by Sayım as in the other posting branches.
                                    if (tentity.TipId == 5)
                                    {

                                        var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                        foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                        {
                                            itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                            sqlCommandList.Add(new TSqlExec()
                                            {
                                                Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                Item = itemCustomerBakiye
                                            });
                                        }
                                    }
                                    else
                                    {

                                        var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(false);
                                        foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                        {
                                            itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                            // Adds the posting delta to the customer's brand risk
                                            // row.
                                            sqlCommandList.Add(new TSqlExec()
                                            {
                                                Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                                Item = itemCustomerBakiye
                                            });
                                        }

                                    }


                                }
                            }

                        }
                    }
                    else
                    {
                        // Single-entry posting for non-dispatch operations uses the document's own
                        // total and RiskId; for TipId 1 the closed-invoice option suppresses it.
                        var entityCustomerHareket = await tentity.TransactionMasterToCustomerHareket<Tentity>();



                        // Same gate as the dispatch path: a customer present, a nonzero amount,
                        // and for TipId 1 the closed-invoice option off.
                        if (entityCustomerHareket.CariId > 0 && entityCustomerHareket.Bakiye != 0 && (tentity.TipId != 1 || !fenbenixStockOptions.KapaliFaturalarCariHareketeIslenmesin))
                        {
                            entityCustomerHareket.SetTokenForInsert(tokenInfo);

                            sqlCommandList.Add(new TSqlExec()
                            {
                                Command = Telvenor.Data.DatabaseCommandHelper.TakeInsertCommand(entityCustomerHareket).Replace("@IslemId", "@RMasterId"),
                                Item = entityCustomerHareket
                            });
                            // Sayım flag true, otherwise false.
                            if (tentity.TipId == 5)
                            {

                                var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(true);
                                foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                {
                                    itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                        Item = itemCustomerBakiye
                                    });
                                }
                            }
                            else
                            {

                                var newCustomerBakiyeList = await entityCustomerHareket.CustomerHareketToBakiye(false);
                                foreach (var itemCustomerBakiye in newCustomerBakiyeList)
                                {
                                    itemCustomerBakiye.SetTokenForInsert(tokenInfo);

                                    // Adds the posting delta to the document-level risk bucket.
                                    sqlCommandList.Add(new TSqlExec()
                                    {
                                        Command = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end",
                                        Item = itemCustomerBakiye
                                    });
                                }

                            }

                        }
                    }
                }
            }



            // Sends the whole queued list in one ExecuteAsync call and returns its result
            // unchanged. Every value the batch writes was decided from reads made before any of it
            // runs.
            return await dbcontext.ExecuteAsync(sqlCommandList, true);
        }
    }
}
