/*
 * Builds, without running them, the ordered list of SQL commands that saves a stock transaction
 * header with its sofor lines and detail lines, and keeps stock, expiry-date and customer balances
 * in step with it. The header insert comes first and exposes an output parameter named RMasterId.
 * Each later insert rewrites its own master or IslemId parameter to @RMasterId, and each detail
 * insert exposes RDetayId{i} for the stock movement queued right after it, so the caller has to
 * keep the list order. When IslemTipId is 1 or 2, the movements already stored against the linked
 * note (IrsaliyeId) are looked up and their delete and balance reversals are queued before the new
 * postings. Balances change through inline if-exists update-else-insert T-SQL, and an options
 * snapshot read once decides whether expiry-date balances and customer movements are written and
 * whether customer movements are split by brand risk.
 */
using GalbeLor.Stock.Model.ViewModel;

namespace GalbeLor.Stock.Context
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Telvenor.Data;
    using Telvenor.Model.General;
    using Context;
    using Customer.Model;
    using Microsoft.EntityFrameworkCore;
    using GalbeLor.Stock.Model;
    using GalbeLor.Stock.Model.Entities;
    using Telvenor.Helper.Services.Options;

    public static partial class TransactionTSqlExecExtention
    {
        /// <summary>
        /// Commands are only collected here and returned; the caller runs them. The method itself
        /// awaits reads through dbcontext: options, stored stock and customer movements, stock
        /// masters, unit conversions and brand risk rows. The header, every sofor line, every
        /// detail and every derived row is stamped with SetTokenForInsert before it is queued.
        /// details and detailssofor may be null, which skips their inserts. When details is null,
        /// no new stock movements or stock balances are queued either, but a customer movement can
        /// still be queued from the header alone on the whole-document path.
        /// </summary>
        public static async Task<List<TSqlExec>> IslemTSqlExec<Tentity, Tentity2,Tentity3>(this Tentity tentity,
            List<Tentity3> detailssofor, List<Tentity2> details, TokenInfo tokenInfo, DbContext dbcontext) where Tentity : TransactionMasterBase
            where Tentity2 : TransactionDetailBase
            where Tentity3 : TransactionMasterSoforBase
        {
            // The order of entries is the order in which they must run: header insert, sofor
            // inserts, reversal deletes with their balance reversals, then detail and movement
            // inserts in pairs, new stock and expiry-date balances, and last the customer
            // movements with their balances.
            var list = new List<TSqlExec>();
            // The token is stamped before TakeInsertCommand reads the header, so the command is
            // built from the stamped entity. Every other queued item follows the same
            // stamp-then-build order.
            tentity.SetTokenForInsert(tokenInfo);
            // Only this entry and the detail inserts declare an output parameter. RMasterId
            // carries the header's new key to every later command that swaps @MasterId or @IslemId
            // for @RMasterId, so this entry has to stay ahead of all of them in the list.
            list.Add(new TSqlExec
            {
                Command = DatabaseCommandHelper.TakeInsertCommand(tentity),
                Item = tentity,
                SqlOut = new TSqlOutParams
                {
                    OutParamName = "RMasterId"
                }
            });

            // Options are read once here, and every later branch tests this same snapshot:
            // SktKullanilsin, IrsaliyelerCariHareketeIslenmesin,
            // KapaliFaturalarCariHareketeIslenmesin and MarkaRiskeGoreCariHareketKaydedilsin. A
            // change to options made while the method runs does not reach the branches below.
            var options = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

            // A null sofor list is accepted and adds nothing, and so does an empty one. The header
            // insert stays the first entry either way.
            if (detailssofor != null)
            {
                foreach (var detailsofor in detailssofor)
                {
                    detailsofor.SetTokenForInsert(tokenInfo);
                    // Sofor rows export no key, so no SqlOut is set. The text swap ties each row
                    // to the header inserted by the first entry. For example, two sofor rows give
                    // two inserts right after the header, and both name @RMasterId.
                    list.Add(new TSqlExec
                    {
                        Command = DatabaseCommandHelper.TakeInsertCommand(detailsofor).Replace("@MasterId", "@RMasterId"),
                        Item = detailsofor
                    });
                }
            }



            // The linked note is reversed only when IslemTipId is 1 or 2; any other value goes
            // straight to the detail inserts. The two branches differ in the lookup type: 1
            // searches stored rows under IslemTipiId 3 and 2 searches under 4. The reversal
            // headers carry that same 3 or 4.
            if (tentity.IslemTipId == 1)
            {

                // This looks up the movements earlier recorded against the linked note
                // (IrsaliyeId) under IslemTipiId 3. If none are found, there is nothing to
                // reverse, and no delete or balance commands are added for them.
                var dbStockList = await dbcontext.Listele<StockHareket>(
                    new
                    {
                        IslemId = tentity.IrsaliyeId,
                        IslemTipiId = 3
                    }, tokenInfo);

                // The list returned by Listele is tested here and also feeds the balance and
                // expiry-date reversals below. Balances are therefore undone for exactly the
                // stored rows that were found, not for anything taken from the new document.
                if (dbStockList.Any())
                {
                    // This header exists only to feed TransactionMasterToStockHareket. Id is the
                    // linked note's id, IslemTipId 3 matches the lookup type, and Tarih comes from
                    // the new document. A single delete command is queued for the whole note,
                    // however many stored movements were found.
                    var deletedTransaction = new TransactionMasterBase()
                    {
                        IslemTipId = 3,
                        Id = (long)tentity.IrsaliyeId,
                        Tarih = tentity.Tarih
                    };

                    var delete = await StockHareketExtentions.TransactionMasterToStockHareket(deletedTransaction);

                    // The stamp goes on before TakeDeleteCommand reads the object, in the same
                    // order as the inserts.
                    delete.SetTokenForInsert(tokenInfo);

                    list.Add(new TSqlExec
                    {
                        Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                        Item = delete
                    });


                    // Balance rows are derived from the stored movements with true passed as the
                    // flag. The new movements further down use the same helper with false. ToList
                    // gives the helper a separate list object.
                    foreach (var bakiye in (await dbStockList.ToList().StockHareketToBakiye(true)))
                    {
                        // Each derived balance row is stamped before it is queued as the Item of
                        // its upsert command.
                        bakiye.SetTokenForInsert(tokenInfo);
                        // This upsert is keyed on StockId, BirimId, DepoId, IsletmeId, FirmaId and
                        // SubeId. If a matching balance row exists, @Bakiye is added to it; if
                        // not, a row is inserted with @Bakiye as its starting value. For example,
                        // an existing Bakiye of 40 with @Bakiye -15 leaves 25, and with no
                        // existing row the insert stores -15.
                        list.Add(new TSqlExec
                        {
                            Command = $@"if exists (select Id from TblStockBakiye 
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
                            Item = bakiye
                        });
                    }

                    // Expiry-date balances are touched only when SktKullanilsin is set; otherwise
                    // only TblStockBakiye is reversed. Each stored movement is handled separately
                    // here, while the plain balance above takes the whole list in one call.
                    if (options.SktKullanilsin)
                        foreach (var stockHareket in dbStockList)
                        {
                            // Each stored movement costs two reads: the stock master, to get its
                            // default unit, and then the conversion row from the movement's unit
                            // to that default unit. VarsayilanBirimId has to be set, because
                            // .Value on an empty nullable throws InvalidOperationException, which
                            // stops the list from being built.
                            var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHareket.StockId });
                            // The conversion row is looked up by the movement's StockId and
                            // BirimId, with ToBirimId set to the master's default unit. The result
                            // goes to the expiry-date helper exactly as it is returned.
                            var stockBirimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(
                                new
                                {
                                    StockId = stockHareket.StockId,
                                    BirimId = stockHareket.BirimId,
                                    ToBirimId = stockMaster.VarsayilanBirimId
                                });

                            // The helper gets the default unit id, the conversion row and true for
                            // a reversal. It can return several rows for one movement, and each
                            // row carries its own Skt or none.
                            foreach (var bakiye in (await
                                            stockHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value,
                                            stockBirimDonusum, true)))
                        {
                            // Each returned row is stamped separately before it is queued.
                            bakiye.SetTokenForInsert(tokenInfo);
                            // The command is chosen per row. A row with Skt matches on Skt = @Skt,
                            // and a row without one matches on Skt is null, because under SQL
                            // Server's default ANSI null handling an equality test against NULL
                            // never matches and the update could never find the row. Both inserts
                            // write @Skt. ROUND(@Bakiye,4) keeps four decimals, so 2.34567 is
                            // added as 2.3457.
                            list.Add(new TSqlExec
                            {
                                Command = bakiye.Skt != null ?
                                $@"if exists (select Id from TblStockBakiyeSkt 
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
                            :
 $@"if exists (select Id from TblStockBakiyeSkt 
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
                                Item = bakiye
                            });
                        }

                    }

                }



                // After the stock part, the customer reversal path is chosen by TipId and then
                // IslemTipId, with options as gates. It is evaluated whether or not any stored
                // stock movements were found above.
                if (
                    tentity.TipId == 1
                    )
                {
                    // With TipId 1, the IslemTipId 3 or 4 path needs both
                    // IrsaliyelerCariHareketeIslenmesin and KapaliFaturalarCariHareketeIslenmesin
                    // off. The else path needs only KapaliFaturalarCariHareketeIslenmesin off.
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        // If either option is set, no customer reversal is queued on this path,
                        // even when stored customer movements exist for the linked note.
                        if (!options.IrsaliyelerCariHareketeIslenmesin && !options.KapaliFaturalarCariHareketeIslenmesin)
                        {
                            // The customer movement previously posted for the linked note is
                            // matched on IslemId and IslemTipiId 3, and every match is reversed. If
                            // nothing matches, no customer reversal is queued.
                            foreach (var customerHareket in
                                await dbcontext.Listele<CustomerHareket>(new
                                {
                                    IslemId = tentity.IrsaliyeId,
                                    IslemTipiId = 3
                                },tokenInfo))
                            {
                                // The reversal header is filled from the stored customer movement
                                // (CariId, dates, person, project, approval, and Bakiye as
                                // GenelToplam), not from the new document. This way the amount
                                // undone equals what was actually posted, on its own RiskId. TipId
                                // still comes from the new document.
                                var deletedCustomerHareket = new TransactionMasterBase()
                                {
                                    IslemTipId = 3,
                                    Id = (long)tentity.IrsaliyeId,
                                    CariId = customerHareket.CariId,
                                    Tarih = customerHareket.Tarih,
                                    VadeTarih = customerHareket.VadeTarih,
                                    KisiId = customerHareket.KisiId,
                                    ProjeId = customerHareket.ProjeId,
                                    Onaylandi = customerHareket.Onaylandi,
                                    GenelToplam = customerHareket.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = customerHareket.RiskId
                                };

                                // The helper turns the reversal header into the customer movement
                                // row that TakeDeleteCommand and CustomerHareketToBakiye both
                                // consume. Its CariId and Bakiye are what the guard below tests.
                                ModelToCustomerHareket delete = await CariHareketExtentions.TransactionMasterToCustomerHareket(deletedCustomerHareket);

                                // A row with no customer (CariId 0 or less) or with a zero amount
                                // is skipped entirely: neither a delete nor a balance change is
                                // queued for it. A stored movement that converts to Bakiye 0
                                // therefore leaves nothing in the list.
                                if (delete.CariId > 0 && delete.Bakiye != 0)
                                {
                                    // The stamp is applied only after the guard passes, so skipped
                                    // rows are never stamped.
                                    delete.SetTokenForInsert(tokenInfo);

                                    // One delete is queued for each matched stored movement. Two
                                    // matches under the same linked note give two delete commands,
                                    // each built from its own stored values.
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                                        Item = delete

                                    });

                                    // Balance changes come from the converted row with true, the
                                    // flag used on every customer reversal path. New customer
                                    // postings further down pass false.
                                    foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(delete, true))
                                    {
                                        bakiye.SetTokenForInsert(tokenInfo);
                                        // The customer balance upsert is keyed on CariId,
                                        // IsletmeId, FirmaId, SubeId and RiskId, so a separate row
                                        // is kept for each RiskId and the reversal lands on the
                                        // risk it carries. With a stored Bakiye of 500 and @Bakiye
                                        // -500, the row ends at 0 and stays in the table.
                                        list.Add(new TSqlExec
                                        {
                                            Command =
                                                $@"if exists (select Id from TblCustomerBakiye 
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
                                            Item = bakiye
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // On this TipId 1 path, only KapaliFaturalarCariHareketeIslenmesin can
                        // block the reversal; IrsaliyelerCariHareketeIslenmesin is not read.
                        if (!options.KapaliFaturalarCariHareketeIslenmesin)
                        {
                            foreach (var customerHareket in
                                await dbcontext.Listele<CustomerHareket>(new
                                {
                                    IslemId = tentity.IrsaliyeId,
                                    IslemTipiId = 3
                                }, tokenInfo))
                            {
                                // The header is built the same way as the one above, with
                                // GenelToplam taken unchanged from the stored Bakiye and TipId
                                // taken from the new document.
                                var deletedCustomerHareket = new TransactionMasterBase()
                                {
                                    IslemTipId = 3,
                                    Id = (long)tentity.IrsaliyeId,
                                    CariId = customerHareket.CariId,
                                    Tarih = customerHareket.Tarih,
                                    VadeTarih = customerHareket.VadeTarih,
                                    KisiId = customerHareket.KisiId,
                                    ProjeId = customerHareket.ProjeId,
                                    Onaylandi = customerHareket.Onaylandi,
                                    GenelToplam = customerHareket.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = customerHareket.RiskId
                                };

                                ModelToCustomerHareket delete = await CariHareketExtentions.TransactionMasterToCustomerHareket(deletedCustomerHareket);

                                // Same guard: a match with no customer or a zero amount queues
                                // nothing.
                                if (delete.CariId > 0 && delete.Bakiye != 0)
                                {
                                    delete.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                                        Item = delete

                                    });

                                    // The reversal flag true is passed again, and the upsert that
                                    // follows is the same customer balance upsert keyed by RiskId.
                                    foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(delete, true))
                                    {
                                        bakiye.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command =
                                                $@"if exists (select Id from TblCustomerBakiye 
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
                                            Item = bakiye
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // When TipId is not 1, KapaliFaturalarCariHareketeIslenmesin plays no part. On
                    // the IslemTipId 3 or 4 path, only IrsaliyelerCariHareketeIslenmesin can stop
                    // the reversal.
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        if (!options.IrsaliyelerCariHareketeIslenmesin)
                        {
                            foreach (var customerHareket in
                                await dbcontext.Listele<CustomerHareket>(new
                                {
                                    IslemId = tentity.IrsaliyeId,
                                    IslemTipiId = 3
                                }, tokenInfo))
                            {
                                // The stored movement's customer, dates, person, project, approval
                                // and risk are copied, so the reversal targets what was posted and
                                // not the new document's values.
                                var deletedCustomerHareket = new TransactionMasterBase()
                                {
                                    IslemTipId = 3,
                                    Id = (long)tentity.IrsaliyeId,
                                    CariId = customerHareket.CariId,
                                    Tarih = customerHareket.Tarih,
                                    VadeTarih = customerHareket.VadeTarih,
                                    KisiId = customerHareket.KisiId,
                                    ProjeId = customerHareket.ProjeId,
                                    Onaylandi = customerHareket.Onaylandi,
                                    GenelToplam = customerHareket.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = customerHareket.RiskId
                                };

                                ModelToCustomerHareket delete = await CariHareketExtentions.TransactionMasterToCustomerHareket(deletedCustomerHareket);

                                // Rows with no customer or a zero amount are passed over without a
                                // delete or a balance entry.
                                if (delete.CariId > 0 && delete.Bakiye != 0)
                                {
                                    delete.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                                        Item = delete

                                    });

                                    // Reversal balances again use true, and each returned row
                                    // becomes one upsert.
                                    foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(delete, true))
                                    {
                                        bakiye.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command =
                                                $@"if exists (select Id from TblCustomerBakiye 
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
                                            Item = bakiye
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // With TipId not 1 and IslemTipId other than 3 or 4, no option gates the
                        // customer reversal. Every matched stored movement that has a customer and
                        // a non-zero amount is deleted, and its balance is reversed.
                        foreach (var customerHareket in
                            await dbcontext.Listele<CustomerHareket>(new
                            {
                                IslemId = tentity.IrsaliyeId,
                                IslemTipiId = 3
                            }, tokenInfo))
                        {
                            // The fields are copied as on the other reversal paths, with
                            // GenelToplam equal to the stored Bakiye.
                            var deletedCustomerHareket = new TransactionMasterBase()
                            {
                                IslemTipId = 3,
                                Id = (long)tentity.IrsaliyeId,
                                CariId = customerHareket.CariId,
                                Tarih = customerHareket.Tarih,
                                VadeTarih = customerHareket.VadeTarih,
                                KisiId = customerHareket.KisiId,
                                ProjeId = customerHareket.ProjeId,
                                Onaylandi = customerHareket.Onaylandi,
                                GenelToplam = customerHareket.Bakiye,
                                TipId = tentity.TipId,
                                RiskId = customerHareket.RiskId
                            };

                            ModelToCustomerHareket delete = await CariHareketExtentions.TransactionMasterToCustomerHareket(deletedCustomerHareket);

                            // The same guard applies before anything is stamped or queued.
                            if (delete.CariId > 0 && delete.Bakiye != 0)
                            {
                                delete.SetTokenForInsert(tokenInfo);
                                list.Add(new TSqlExec
                                {
                                    Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                                    Item = delete

                                });

                                // Each balance row the helper returns for the deleted movement
                                // gets its own upsert entry.
                                foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(delete, true))
                                {
                                    bakiye.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command =
                                            $@"if exists (select Id from TblCustomerBakiye 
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
                                        Item = bakiye
                                    });
                                }
                            }
                        }
                    }
                }

            }
            else if (tentity.IslemTipId == 2)
            {

                // This branch repeats the reversal for IslemTipId 2. The only differences are that
                // it uses IslemTipiId 4 for the lookups and IslemTipId 4 on the reversal headers.
                var dbStockList = await dbcontext.Listele<StockHareket>(
                    new
                    {
                        IslemId = tentity.IrsaliyeId,
                        IslemTipiId = 4
                    }, tokenInfo);

                // If the linked note has no movements under IslemTipiId 4, the stock and
                // expiry-date reversal is skipped, but the customer reversal below is still
                // evaluated.
                if (dbStockList.Any())
                {

                    // This header has the same shape as the one in the IslemTipId 1 branch, with
                    // IslemTipId 4 so that the delete is built for the movements found under type
                    // 4.
                    var deletedTransaction = new TransactionMasterBase()
                    {
                        IslemTipId = 4,
                        Id = (long)tentity.IrsaliyeId,
                        Tarih = tentity.Tarih
                    };

                    // TransactionMasterToStockHareket builds the object that TakeDeleteCommand
                    // reads. Only the header's type, id and date are set.
                    var delete = await StockHareketExtentions.TransactionMasterToStockHareket(deletedTransaction);

                    delete.SetTokenForInsert(tokenInfo);

                    // A single delete entry covers all type-4 rows of the linked note.
                    list.Add(new TSqlExec
                    {
                        Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                        Item = delete

                    });
                    // The balance reversal runs over the type-4 stored rows, again with true, and
                    // uses the same TblStockBakiye upsert.
                    foreach (var bakiye in (await dbStockList.ToList().StockHareketToBakiye(true)))
                    {
                        bakiye.SetTokenForInsert(tokenInfo);
                        list.Add(new TSqlExec
                        {
                            Command = $@"if exists (select Id from TblStockBakiye 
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
                            Item = bakiye
                        });
                    }

                    // The expiry-date reversal for type-4 rows uses the same per-movement reads
                    // and the same null-aware command choice as the IslemTipId 1 branch. It runs
                    // only with SktKullanilsin set.
                    if (options.SktKullanilsin)
                        foreach (var stockHareket in dbStockList)
                        {
                            // If the master's VarsayilanBirimId is empty, the .Value call below
                            // throws and no list is returned.
                            var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHareket.StockId });
                            var stockBirimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new
                            {
                                StockId = stockHareket.StockId,
                                BirimId = stockHareket.BirimId,
                                ToBirimId = stockMaster.VarsayilanBirimId
                            });


                            // true marks these rows as a reversal. The helper may return several
                            // rows, each with or without Skt.
                            foreach (var bakiye in (await stockHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stockBirimDonusum, true)))
                        {
                            bakiye.SetTokenForInsert(tokenInfo);
                            // A row with Skt uses the equality form, and a row without uses the
                            // Skt is null form. Both add ROUND(@Bakiye,4).
                            list.Add(new TSqlExec
                            {
                                Command = bakiye.Skt != null ?
 $@"if exists (select Id from TblStockBakiyeSkt 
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
                            :
 $@"if exists (select Id from TblStockBakiyeSkt 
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
                                Item = bakiye
                            });
                        }
                    }
                }

                // The customer reversal for IslemTipId 2 uses the same TipId and option gating as
                // the IslemTipId 1 branch, but with type 4 and a negated amount.
                if (
                    tentity.TipId == 1
                        )
                {
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        // Both IrsaliyelerCariHareketeIslenmesin and
                        // KapaliFaturalarCariHareketeIslenmesin must be off for this TipId 1 path
                        // to queue anything.
                        if (!options.IrsaliyelerCariHareketeIslenmesin && !options.KapaliFaturalarCariHareketeIslenmesin)
                        {
                            // The customer movement lookup uses IslemTipiId 4 in this branch. A
                            // movement stored under 3 is not found here.
                            foreach (var customerHareket in
                                await dbcontext.Listele<CustomerHareket>(new
                                {
                                    IslemId = tentity.IrsaliyeId,
                                    IslemTipiId = 4
                                }, tokenInfo))
                            {
                                // GenelToplam is the negated stored Bakiye here, while the
                                // IslemTipId 1 branch copies it unchanged. For example, a stored
                                // Bakiye of 250 gives GenelToplam -250 on this path and 250 on
                                // that one. The guard below tests the Bakiye that the helper
                                // derives from this value.
                                var deletedCustomerHareket = new TransactionMasterBase()
                                {
                                    IslemTipId = 4,
                                    Id = (long)tentity.IrsaliyeId,
                                    CariId = customerHareket.CariId,
                                    Tarih = customerHareket.Tarih,
                                    VadeTarih = customerHareket.VadeTarih,
                                    KisiId = customerHareket.KisiId,
                                    ProjeId = customerHareket.ProjeId,
                                    Onaylandi = customerHareket.Onaylandi,
                                    GenelToplam = -customerHareket.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = customerHareket.RiskId
                                };

                                ModelToCustomerHareket delete = await CariHareketExtentions.TransactionMasterToCustomerHareket(deletedCustomerHareket);

                                // A zero amount stays zero after negation, so such a match is
                                // still skipped by this guard.
                                if (delete.CariId > 0 && delete.Bakiye != 0)
                                {
                                    delete.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                                        Item = delete

                                    });

                                    // true is passed as on the other reversal paths. The upsert
                                    // keys on the RiskId the deleted row carries.
                                    foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(delete, true))
                                    {
                                        bakiye.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command =
                                                $@"if exists (select Id from TblCustomerBakiye 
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
                                            Item = bakiye
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only KapaliFaturalarCariHareketeIslenmesin gates this TipId 1 path;
                        // IrsaliyelerCariHareketeIslenmesin is not read.
                        if (!options.KapaliFaturalarCariHareketeIslenmesin)
                        {
                            foreach (var customerHareket in
                                await dbcontext.Listele<CustomerHareket>(new
                                {
                                    IslemId = tentity.IrsaliyeId,
                                    IslemTipiId = 4
                                }, tokenInfo))
                            {
                                // The amount is negated again, as on every IslemTipId 2 customer
                                // reversal.
                                var deletedCustomerHareket = new TransactionMasterBase()
                                {
                                    IslemTipId = 4,
                                    Id = (long)tentity.IrsaliyeId,
                                    CariId = customerHareket.CariId,
                                    Tarih = customerHareket.Tarih,
                                    VadeTarih = customerHareket.VadeTarih,
                                    KisiId = customerHareket.KisiId,
                                    ProjeId = customerHareket.ProjeId,
                                    Onaylandi = customerHareket.Onaylandi,
                                    GenelToplam = -customerHareket.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = customerHareket.RiskId
                                };

                                ModelToCustomerHareket delete = await CariHareketExtentions.TransactionMasterToCustomerHareket(deletedCustomerHareket);

                                // No customer or a zero amount means no delete and no balance
                                // change for this match.
                                if (delete.CariId > 0 && delete.Bakiye != 0)
                                {
                                    delete.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                                        Item = delete

                                    });

                                    foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(delete, true))
                                    {
                                        bakiye.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command =
                                                $@"if exists (select Id from TblCustomerBakiye 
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
                                            Item = bakiye
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        // When TipId is not 1, only IrsaliyelerCariHareketeIslenmesin can stop
                        // this reversal.
                        if (!options.IrsaliyelerCariHareketeIslenmesin)
                        {
                            foreach (var customerHareket in
                                await dbcontext.Listele<CustomerHareket>(new
                                {
                                    IslemId = tentity.IrsaliyeId,
                                    IslemTipiId = 4
                                }, tokenInfo))
                            {
                                // Same negated amount and copied fields, with IslemTipId 4 on the
                                // header.
                                var deletedCustomerHareket = new TransactionMasterBase()
                                {
                                    IslemTipId = 4,
                                    Id = (long)tentity.IrsaliyeId,
                                    CariId = customerHareket.CariId,
                                    Tarih = customerHareket.Tarih,
                                    VadeTarih = customerHareket.VadeTarih,
                                    KisiId = customerHareket.KisiId,
                                    ProjeId = customerHareket.ProjeId,
                                    Onaylandi = customerHareket.Onaylandi,
                                    GenelToplam = -customerHareket.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = customerHareket.RiskId
                                };

                                ModelToCustomerHareket delete = await CariHareketExtentions.TransactionMasterToCustomerHareket(deletedCustomerHareket);

                                // The same customer and amount guard applies.
                                if (delete.CariId > 0 && delete.Bakiye != 0)
                                {
                                    delete.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                                        Item = delete

                                    });

                                    foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(delete, true))
                                    {
                                        bakiye.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command =
                                                $@"if exists (select Id from TblCustomerBakiye 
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
                                            Item = bakiye
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // No option gates this path. Each type-4 customer movement of the linked
                        // note that passes the guard is deleted and reversed.
                        foreach (var customerHareket in
                            await dbcontext.Listele<CustomerHareket>(new
                            {
                                IslemId = tentity.IrsaliyeId,
                                IslemTipiId = 4
                            }, tokenInfo))
                        {
                            // The header uses the negated stored Bakiye, consistent with the rest
                            // of the IslemTipId 2 branch.
                            var deletedCustomerHareket = new TransactionMasterBase()
                            {
                                IslemTipId = 4,
                                Id = (long)tentity.IrsaliyeId,
                                CariId = customerHareket.CariId,
                                Tarih = customerHareket.Tarih,
                                VadeTarih = customerHareket.VadeTarih,
                                KisiId = customerHareket.KisiId,
                                ProjeId = customerHareket.ProjeId,
                                Onaylandi = customerHareket.Onaylandi,
                                GenelToplam = -customerHareket.Bakiye,
                                TipId = tentity.TipId,
                                RiskId = customerHareket.RiskId
                            };

                            ModelToCustomerHareket delete = await CariHareketExtentions.TransactionMasterToCustomerHareket(deletedCustomerHareket);

                            // The guard keeps rows with no customer or a zero amount out of the
                            // list.
                            if (delete.CariId > 0 && delete.Bakiye != 0)
                            {
                                delete.SetTokenForInsert(tokenInfo);
                                list.Add(new TSqlExec
                                {
                                    Command = DatabaseCommandHelper.TakeDeleteCommand(delete),
                                    Item = delete

                                });

                                foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(delete, true))
                                {
                                    bakiye.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command =
                                            $@"if exists (select Id from TblCustomerBakiye 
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
                                        Item = bakiye
                                    });
                                }
                            }
                        }
                    }
                }

            }


            // Collects the new stock movements, so that the balance, expiry-date and brand steps
            // below work from the same objects that were queued for insert.
            var stockHarekets = new List<StockHareket>();
            // With null details, nothing is inserted here and stockHarekets stays empty. That
            // skips the stock balance steps and leaves the brand path with no groups.
            if (details != null)
            {
                // i counts details and names each detail's output parameter. With three details
                // the names are RDetayId0, RDetayId1 and RDetayId2. i is not the position in the
                // command list, which also holds movements and other entries.
                int i = 0;
                foreach (var detayList in details)
                {

                    // The detail is stamped before its insert command is built from it.
                    detayList.SetTokenForInsert(tokenInfo);
                    // The detail insert reads @RMasterId and exports its own new key as
                    // RDetayId{i}. Only the stock movement queued right after it uses that key.
                    list.Add(new TSqlExec
                    {
                        Command = DatabaseCommandHelper.TakeInsertCommand(detayList).Replace("@MasterId", "@RMasterId"),
                        Item = detayList,
                        SqlOut = new TSqlOutParams
                        {
                            OutParamName = $"RDetayId{i}"
                        }
                    });

                    // The movement is derived from the detail and the header. Its insert text is
                    // then rewritten, so the command reads the output parameters instead of the
                    // object's own IslemDetayId and IslemId.
                    var stockHareket =
                        await StockHareketExtentions.TransactionMasterDetayToStockHareket(detayList, tentity);
                    // IslemTipiId is overwritten with the header's IslemTipId, whatever the helper
                    // set. The reversal lookups in this method filter stored movements on
                    // IslemTipiId 3 or 4, so only movements saved with those values can be found
                    // by them.
                    stockHareket.IslemTipiId = tentity.IslemTipId;
                    stockHareket.SetTokenForInsert(tokenInfo);
                    // Two swaps are made: @IslemDetayId points at this detail's key and @IslemId
                    // at the header's key. For the second detail (i = 1), the text reads
                    // @RDetayId1 and @RMasterId.
                    list.Add(new TSqlExec
                    {
                        Command = DatabaseCommandHelper.TakeInsertCommand(stockHareket).Replace("@IslemDetayId", $"@RDetayId{i}").Replace("@IslemId", "@RMasterId"),
                        Item = stockHareket

                    });

                    // The same object that was queued for insert is kept for the balance and brand
                    // steps below.
                    stockHarekets.Add(stockHareket);

                    // i advances only after both entries for this detail are queued, so each
                    // movement names the key of the detail just before it.
                    i++;
                }
            }

            // This step is skipped when details was null or empty, because no new movement exists
            // to post.
            if (stockHarekets.Count > 0)
            {
                // New movements go through the same balance helper as the reversal, but with
                // false.
                foreach (var bakiye in (await stockHarekets.ToList().StockHareketToBakiye(false)))
                {
                    bakiye.SetTokenForInsert(tokenInfo);
                    // This is the same upsert as the reversal, so a new movement and an undone old
                    // one on the same stock, unit and warehouse both act on one balance row.
                    list.Add(new TSqlExec
                    {
                        Command = $@"if exists (select Id from TblStockBakiye 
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
                        Item = bakiye
                    });
                }


                // Expiry-date balances for the new movements are written only with SktKullanilsin
                // set. Each movement costs two reads.
                if (options.SktKullanilsin)
                    foreach (var stockHareket in stockHarekets)
                    {
                        // A stock master with VarsayilanBirimId set is needed for each new
                        // movement's StockId; otherwise .Value throws below.
                        var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHareket.StockId });
                        var stockBirimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new
                        {
                            StockId = stockHareket.StockId,
                            BirimId = stockHareket.BirimId,
                            ToBirimId = stockMaster.VarsayilanBirimId
                        });

                        // false marks these rows as a posting rather than a reversal.
                        foreach (var bakiye in (await stockHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stockBirimDonusum, false)))
                        {
                            bakiye.SetTokenForInsert(tokenInfo);
                            // The command is chosen by Skt as in the reversal: a null Skt matches
                            // rows where Skt is null, and any other value matches by equality.
                            list.Add(new TSqlExec
                            {
                                Command = bakiye.Skt != null ?
 $@"if exists (select Id from TblStockBakiyeSkt 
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
 :
 $@"if exists (select Id from TblStockBakiyeSkt 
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
                                Item = bakiye
                            });
                        }
                    }
            }

            // New customer movements are queued only for an approved header. An unapproved
            // document still writes stock, and the customer reversals above do not depend on
            // Onaylandi.
            if (tentity.Onaylandi)
            {
                // The gates run in order. IslemTipId 3 or 4 needs
                // IrsaliyelerCariHareketeIslenmesin off. TipId 1 then also needs
                // KapaliFaturalarCariHareketeIslenmesin off, and any other IslemTipId skips the
                // first check. Where posting is allowed, MarkaRiskeGoreCariHareketKaydedilsin
                // chooses one movement per brand over one for the whole document.
                if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                {
                    // With this option set, IslemTipId 3 or 4 documents get no new customer
                    // movement at all.
                    if (!options.IrsaliyelerCariHareketeIslenmesin)
                    {
                        // TipId 1 adds the KapaliFaturalarCariHareketeIslenmesin gate; any other
                        // TipId goes straight to the brand-or-whole choice.
                        if (tentity.TipId == 1)
                        {
                            if (!options.KapaliFaturalarCariHareketeIslenmesin)
                            {
                                // On the brand path, amounts come from summing the new movements'
                                // Tutar per brand, not from the header's GenelToplam.
                                if (options.MarkaRiskeGoreCariHareketKaydedilsin)
                                {
                                    var brandLines = new List<VwStockHareketInfo>();

                                    // One stock master is read per new movement to take its
                                    // MarkaId, and Tutar is copied from the movement. With no new
                                    // movements, the list stays empty and nothing is queued on
                                    // this path.
                                    foreach (var item in stockHarekets)
                                    {
                                        var stockMaster = await dbcontext.FirstAsync<StockMaster>(new
                                        {
                                            Id = item.StockId
                                        });
                                        VwStockHareketInfo brandLine = new VwStockHareketInfo();
                                        brandLine.MarkaId = stockMaster.MarkaId;
                                        brandLine.Tutar = item.Tutar;
                                        brandLines.Add(brandLine);
                                    }

                                    // Groups by MarkaId and sums Tutar. For example, lines A 100,
                                    // A 50 and B 30 give two groups, A 150 and B 30, and so two
                                    // customer movements.
                                    var brandGroups = brandLines.GroupBy(x => x.MarkaId).Select(group => new
                                    {
                                        MarkaId = group.Key,
                                        Tutar = group.Sum(x => x.Tutar)
                                    }).ToList();


                                    // Each group becomes a header copied from tentity, with
                                    // GenelToplam set to the group total.
                                    var brandMasters = new List<TransactionMasterBase>();
                                    foreach (var brandGroup in brandGroups)
                                    {
                                        // det only carries the brand's RiskId into the conversion
                                        // call below.
                                        var det = new TransactionDetailBase();
                                        var newMaster = new TransactionMasterBase();
                                        newMaster.IslemTipId = tentity.IslemTipId;
                                        newMaster.TipId = tentity.TipId;
                                        // Id is copied from tentity as it stands. The insert below
                                        // refers to the header through @RMasterId.
                                        newMaster.Id = tentity.Id;
                                        newMaster.CariId = tentity.CariId;
                                        newMaster.Tarih = tentity.Tarih;
                                        newMaster.VadeTarih = tentity.VadeTarih;
                                        newMaster.KisiId = tentity.KisiId;
                                        newMaster.ProjeId = tentity.ProjeId;
                                        newMaster.Onaylandi = tentity.Onaylandi;
                                        newMaster.EntegreSeri = tentity.EntegreSeri;
                                        newMaster.EntegreNo = tentity.EntegreNo;
                                        newMaster.GenelToplam = brandGroup.Tutar;
                                        // The header's RiskId keeps the document's value. The
                                        // brand's RiskId travels on det and is passed to the
                                        // conversion as a separate argument.
                                        newMaster.RiskId = tentity.RiskId;
                                        newMaster.transactionDetailBases = new List<TransactionDetailBase>();

                                        // The brand risk row is looked up by MarkaId. When none is
                                        // returned, 0 is what the conversion receives as the
                                        // RiskId.
                                        var riskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = brandGroup.MarkaId });
                                        if (riskMarka != null)
                                            det.RiskId = riskMarka.RiskId;
                                        else
                                            det.RiskId = 0;

                                        newMaster.transactionDetailBases.Add(det);
                                        brandMasters.Add(newMaster);

                                    }

                                    // Headers are built in one loop and converted in a second.
                                    // Each header yields at most one customer insert plus its
                                    // balance upserts.
                                    foreach (var brandMaster in brandMasters)
                                    {
                                        // Each header's transactionDetailBases holds exactly the
                                        // one det added above, so First always has an element to
                                        // return.
                                        var cusHaraketDataModel = await CariHareketExtentions.TransactionMasterToCustomerHareket(brandMaster, brandMaster.transactionDetailBases.First().RiskId);
                                        // A brand whose total converts to zero, or a document with
                                        // no customer, adds nothing.
                                        if (cusHaraketDataModel.CariId > 0 && cusHaraketDataModel.Bakiye != 0)
                                        {
                                            cusHaraketDataModel.SetTokenForInsert(tokenInfo);
                                            // @IslemId is rewritten to @RMasterId so the customer
                                            // movement points at the header inserted first.
                                            list.Add(new TSqlExec
                                            {
                                                Command = DatabaseCommandHelper.TakeInsertCommand(cusHaraketDataModel).Replace("@IslemId", "@RMasterId"),
                                                Item = cusHaraketDataModel
                                            });

                                            // false is passed for a posting, while the reversal
                                            // paths pass true.
                                            foreach (var itemBakiye in await cusHaraketDataModel.CustomerHareketToBakiye(false))
                                            {
                                                itemBakiye.SetTokenForInsert(tokenInfo);
                                                // This is the same customer balance upsert, keyed by
                                                // the RiskId the movement carries.
                                                list.Add(new TSqlExec
                                                {
                                                    Command =
                                                        $@"if exists (select Id from TblCustomerBakiye 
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
                                                    Item = itemBakiye
                                                });

                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // On the whole-document path, one customer movement is
                                    // converted from tentity itself, with no brand split and no
                                    // RiskId argument.
                                    var cusHaraketDataModel = await CariHareketExtentions.TransactionMasterToCustomerHareket(tentity);
                                    // The same skip rule applies: no customer or a zero amount
                                    // means no insert and no balance change.
                                    if (cusHaraketDataModel.CariId > 0 && cusHaraketDataModel.Bakiye != 0)
                                    {
                                        cusHaraketDataModel.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command = DatabaseCommandHelper.TakeInsertCommand(cusHaraketDataModel).Replace("@IslemId", "@RMasterId"),
                                            Item = cusHaraketDataModel
                                        });

                                        // Each balance row from the posting is queued as its own
                                        // upsert.
                                        foreach (var itemBakiye in await CariHareketExtentions.CustomerHareketToBakiye(cusHaraketDataModel, false))
                                        {
                                            itemBakiye.SetTokenForInsert(tokenInfo);
                                            list.Add(new TSqlExec
                                            {
                                                Command =
                                                    $@"if exists (select Id from TblCustomerBakiye 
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
                                                Item = itemBakiye
                                            });

                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For TipId other than 1 with IslemTipId 3 or 4, only the
                            // IrsaliyelerCariHareketeIslenmesin gate above applies.
                            // MarkaRiskeGoreCariHareketKaydedilsin picks brand posting or
                            // whole-document posting.
                            if (options.MarkaRiskeGoreCariHareketKaydedilsin)
                            {
                                var brandLines = new List<VwStockHareketInfo>();

                                foreach (var item in stockHarekets)
                                {
                                    var stockMaster = await dbcontext.FirstAsync<StockMaster>(new
                                    {
                                        Id = item.StockId
                                    });
                                    VwStockHareketInfo brandLine = new VwStockHareketInfo();
                                    brandLine.MarkaId = stockMaster.MarkaId;
                                    brandLine.Tutar = item.Tutar;
                                    brandLines.Add(brandLine);
                                }

                                var brandGroups = brandLines.GroupBy(x => x.MarkaId).Select(group => new
                                {
                                    MarkaId = group.Key,
                                    Tutar = group.Sum(x => x.Tutar)
                                }).ToList();


                                var brandMasters = new List<TransactionMasterBase>();
                                foreach (var brandGroup in brandGroups)
                                {
                                    var det = new TransactionDetailBase();
                                    var newMaster = new TransactionMasterBase();
                                    newMaster.IslemTipId = tentity.IslemTipId;
                                    newMaster.TipId = tentity.TipId;
                                    newMaster.Id = tentity.Id;
                                    newMaster.CariId = tentity.CariId;
                                    newMaster.Tarih = tentity.Tarih;
                                    newMaster.VadeTarih = tentity.VadeTarih;
                                    newMaster.KisiId = tentity.KisiId;
                                    newMaster.ProjeId = tentity.ProjeId;
                                    newMaster.Onaylandi = tentity.Onaylandi;
                                    newMaster.EntegreSeri = tentity.EntegreSeri;
                                    newMaster.EntegreNo = tentity.EntegreNo;
                                    newMaster.GenelToplam = brandGroup.Tutar;
                                    newMaster.RiskId = tentity.RiskId;
                                    newMaster.transactionDetailBases = new List<TransactionDetailBase>();

                                    // With no StockRiskMarka row for the brand, RiskId 0 is used.
                                    var riskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = brandGroup.MarkaId });
                                    if (riskMarka != null)
                                        det.RiskId = riskMarka.RiskId;
                                    else
                                        det.RiskId = 0;

                                    newMaster.transactionDetailBases.Add(det);
                                    brandMasters.Add(newMaster);

                                }

                                foreach (var brandMaster in brandMasters)
                                {
                                    // The conversion receives the brand RiskId from the single
                                    // det.
                                    var cusHaraketDataModel = await CariHareketExtentions.TransactionMasterToCustomerHareket(brandMaster, brandMaster.transactionDetailBases.First().RiskId);
                                    if (cusHaraketDataModel.CariId > 0 && cusHaraketDataModel.Bakiye != 0)
                                    {
                                        cusHaraketDataModel.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command = DatabaseCommandHelper.TakeInsertCommand(cusHaraketDataModel).Replace("@IslemId", "@RMasterId"),
                                            Item = cusHaraketDataModel
                                        });

                                        foreach (var itemBakiye in await cusHaraketDataModel.CustomerHareketToBakiye(false))
                                        {
                                            itemBakiye.SetTokenForInsert(tokenInfo);
                                            list.Add(new TSqlExec
                                            {
                                                Command =
                                                    $@"if exists (select Id from TblCustomerBakiye 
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
                                                Item = itemBakiye
                                            });

                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A single customer movement is built from the header's own
                                // amounts.
                                var cusHaraketDataModel = await CariHareketExtentions.TransactionMasterToCustomerHareket(tentity);
                                if (cusHaraketDataModel.CariId > 0 && cusHaraketDataModel.Bakiye != 0)
                                {
                                    cusHaraketDataModel.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeInsertCommand(cusHaraketDataModel).Replace("@IslemId", "@RMasterId"),
                                        Item = cusHaraketDataModel
                                    });
                                    foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(cusHaraketDataModel, false))
                                    {
                                        bakiye.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command =
                                                $@"if exists (select Id from TblCustomerBakiye 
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
                                            Item = bakiye
                                        });

                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // For IslemTipId other than 3 or 4, IrsaliyelerCariHareketeIslenmesin is not
                    // consulted. TipId 1 still needs KapaliFaturalarCariHareketeIslenmesin off.
                    if (tentity.TipId == 1)
                    {
                        if (!options.KapaliFaturalarCariHareketeIslenmesin)
                        {
                            // The choice between brand split and whole document is made the same
                            // way as for IslemTipId 3 or 4.
                            if (options.MarkaRiskeGoreCariHareketKaydedilsin)
                            {
                                var brandLines = new List<VwStockHareketInfo>();

                                foreach (var item in stockHarekets)
                                {
                                    var stockMaster = await dbcontext.FirstAsync<StockMaster>(new
                                    {
                                        Id = item.StockId
                                    });
                                    VwStockHareketInfo brandLine = new VwStockHareketInfo();
                                    brandLine.MarkaId = stockMaster.MarkaId;
                                    brandLine.Tutar = item.Tutar;
                                    brandLines.Add(brandLine);
                                }

                                // Brand totals are summed from the new movements' Tutar.
                                var brandGroups = brandLines.GroupBy(x => x.MarkaId).Select(group => new
                                {
                                    MarkaId = group.Key,
                                    Tutar = group.Sum(x => x.Tutar)
                                }).ToList();


                                var brandMasters = new List<TransactionMasterBase>();
                                foreach (var brandGroup in brandGroups)
                                {
                                    var det = new TransactionDetailBase();
                                    var newMaster = new TransactionMasterBase();
                                    newMaster.IslemTipId = tentity.IslemTipId;
                                    newMaster.TipId = tentity.TipId;
                                    newMaster.Id = tentity.Id;
                                    newMaster.CariId = tentity.CariId;
                                    newMaster.Tarih = tentity.Tarih;
                                    newMaster.VadeTarih = tentity.VadeTarih;
                                    newMaster.KisiId = tentity.KisiId;
                                    newMaster.ProjeId = tentity.ProjeId;
                                    newMaster.Onaylandi = tentity.Onaylandi;
                                    newMaster.EntegreSeri = tentity.EntegreSeri;
                                    newMaster.EntegreNo = tentity.EntegreNo;
                                    newMaster.GenelToplam = brandGroup.Tutar;
                                    newMaster.RiskId = tentity.RiskId;
                                    newMaster.transactionDetailBases = new List<TransactionDetailBase>();

                                    // A brand without a risk row falls back to RiskId 0.
                                    var riskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = brandGroup.MarkaId });
                                    if (riskMarka != null)
                                        det.RiskId = riskMarka.RiskId;
                                    else
                                        det.RiskId = 0;

                                    newMaster.transactionDetailBases.Add(det);
                                    brandMasters.Add(newMaster);

                                }

                                foreach (var brandMaster in brandMasters)
                                {
                                    // The brand RiskId is read from the one det on this header.
                                    var cusHaraketDataModel = await CariHareketExtentions.TransactionMasterToCustomerHareket(brandMaster, brandMaster.transactionDetailBases.First().RiskId);
                                    if (cusHaraketDataModel.CariId > 0 && cusHaraketDataModel.Bakiye != 0)
                                    {
                                        cusHaraketDataModel.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command = DatabaseCommandHelper.TakeInsertCommand(cusHaraketDataModel).Replace("@IslemId", "@RMasterId"),
                                            Item = cusHaraketDataModel
                                        });

                                        foreach (var itemBakiye in await cusHaraketDataModel.CustomerHareketToBakiye(false))
                                        {
                                            itemBakiye.SetTokenForInsert(tokenInfo);
                                            list.Add(new TSqlExec
                                            {
                                                Command =
                                                    $@"if exists (select Id from TblCustomerBakiye 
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
                                                Item = itemBakiye
                                            });

                                        }
                                    }
                                }
                            }
                            else
                            {
                                // One movement is built from the whole header when brand splitting
                                // is off.
                                var cusHaraketDataModel = await CariHareketExtentions.TransactionMasterToCustomerHareket(tentity);
                                if (cusHaraketDataModel.CariId > 0 && cusHaraketDataModel.Bakiye != 0)
                                {
                                    cusHaraketDataModel.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeInsertCommand(cusHaraketDataModel).Replace("@IslemId", "@RMasterId"),
                                        Item = cusHaraketDataModel
                                    });
                                    foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(cusHaraketDataModel, false))
                                    {
                                        bakiye.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command =
                                                $@"if exists (select Id from TblCustomerBakiye 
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
                                            Item = bakiye
                                        });

                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // No option blocks this path. Any approved document with TipId not 1 and
                        // IslemTipId not 3 or 4 gets a customer movement that passes the guard,
                        // split by brand if MarkaRiskeGoreCariHareketKaydedilsin is set.
                        if (options.MarkaRiskeGoreCariHareketKaydedilsin)
                        {
                            var brandLines = new List<VwStockHareketInfo>();

                            foreach (var item in stockHarekets)
                            {
                                var stockMaster = await dbcontext.FirstAsync<StockMaster>(new
                                {
                                    Id = item.StockId
                                });
                                VwStockHareketInfo brandLine = new VwStockHareketInfo();
                                brandLine.MarkaId = stockMaster.MarkaId;
                                brandLine.Tutar = item.Tutar;
                                brandLines.Add(brandLine);
                            }

                            // One group is formed per MarkaId, and its Tutar is the group sum.
                            var brandGroups = brandLines.GroupBy(x => x.MarkaId).Select(group => new
                            {
                                MarkaId = group.Key,
                                Tutar = group.Sum(x => x.Tutar)
                            }).ToList();


                            var brandMasters = new List<TransactionMasterBase>();
                            foreach (var brandGroup in brandGroups)
                            {
                                var det = new TransactionDetailBase();
                                var newMaster = new TransactionMasterBase();
                                newMaster.IslemTipId = tentity.IslemTipId;
                                newMaster.TipId = tentity.TipId;
                                newMaster.Id = tentity.Id;
                                newMaster.CariId = tentity.CariId;
                                newMaster.Tarih = tentity.Tarih;
                                newMaster.VadeTarih = tentity.VadeTarih;
                                newMaster.KisiId = tentity.KisiId;
                                newMaster.ProjeId = tentity.ProjeId;
                                newMaster.Onaylandi = tentity.Onaylandi;
                                newMaster.EntegreSeri = tentity.EntegreSeri;
                                newMaster.EntegreNo = tentity.EntegreNo;
                                newMaster.GenelToplam = brandGroup.Tutar;
                                newMaster.RiskId = tentity.RiskId;
                                newMaster.transactionDetailBases = new List<TransactionDetailBase>();

                                // A missing brand risk row gives RiskId 0.
                                var riskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = brandGroup.MarkaId });
                                if (riskMarka != null)
                                    det.RiskId = riskMarka.RiskId;
                                else
                                    det.RiskId = 0;

                                newMaster.transactionDetailBases.Add(det);
                                brandMasters.Add(newMaster);

                            }

                            foreach (var brandMaster in brandMasters)
                            {
                                // Each brand header is converted with its own RiskId, and the zero
                                // and customer guard follows.
                                var cusHaraketDataModel = await CariHareketExtentions.TransactionMasterToCustomerHareket(brandMaster, brandMaster.transactionDetailBases.First().RiskId);
                                if (cusHaraketDataModel.CariId > 0 && cusHaraketDataModel.Bakiye != 0)
                                {
                                    cusHaraketDataModel.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeInsertCommand(cusHaraketDataModel).Replace("@IslemId", "@RMasterId"),
                                        Item = cusHaraketDataModel
                                    });

                                    foreach (var itemBakiye in await cusHaraketDataModel.CustomerHareketToBakiye(false))
                                    {
                                        itemBakiye.SetTokenForInsert(tokenInfo);
                                        list.Add(new TSqlExec
                                        {
                                            Command =
                                                $@"if exists (select Id from TblCustomerBakiye 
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
                                            Item = itemBakiye
                                        });

                                    }
                                }
                            }
                        }
                        else
                        {
                            // On the whole-document path, the header's own GenelToplam and RiskId
                            // feed the conversion.
                            var cusHaraketDataModel = await CariHareketExtentions.TransactionMasterToCustomerHareket(tentity);
                            if (cusHaraketDataModel.CariId > 0 && cusHaraketDataModel.Bakiye != 0)
                            {
                                cusHaraketDataModel.SetTokenForInsert(tokenInfo);
                                list.Add(new TSqlExec
                                {
                                    Command = DatabaseCommandHelper.TakeInsertCommand(cusHaraketDataModel).Replace("@IslemId", "@RMasterId"),
                                    Item = cusHaraketDataModel
                                });
                                // The balance rows of the new customer movement are posted with
                                // false.
                                foreach (var bakiye in await CariHareketExtentions.CustomerHareketToBakiye(cusHaraketDataModel, false))
                                {
                                    bakiye.SetTokenForInsert(tokenInfo);
                                    list.Add(new TSqlExec
                                    {
                                        Command =
                                            $@"if exists (select Id from TblCustomerBakiye 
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
                                        Item = bakiye
                                    });

                                }
                            }
                        }
                    }
                }
            }

            // The list is returned without being run. Its entries depend on the RMasterId and
            // RDetayId{i} outputs of earlier entries, so they must be run in the order given.
            return list;
        }
    }
}
