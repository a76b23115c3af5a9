/*
 * Rebuilds the stock movements and running balances of one master transaction by queuing SQL
 * commands in a list and running them all in one call at the end. It reads the movements already
 * stored for the transaction, queues a delete for each and queues the balance commands derived
 * from it. It then turns each detail line into a new movement, queues its insert, and queues
 * balance commands for the new set. Balances are written to TblStockBakiye and, when the options
 * enable it, also to TblStockBakiyeSkt, which is keyed additionally by Skt. Reads run while the
 * list is built, but no queued command runs until the final ExecuteAsync call, and they run in the
 * order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Telvenor.Data;
using Telvenor.Model.General;
using GalbeLor.Stock.Model;

namespace GalbeLor.Stock.Context
{
    public static partial class TransactionTSqlExecExtention
    {
        /// <summary>
        /// Returns whatever ExecuteAsync reports for the queued list. tentity supplies Id and
        /// IslemTipId to find earlier movements, and TipId and ModeId to pick the flag passed to
        /// the balance helpers; it is also handed to each detail's conversion. When details is null
        /// or empty, the old movements are still deleted and their balance commands queued.
        /// </summary>
        public static async Task<long> TransactionMantikOtomatikTransactionTSqlExec<Tentity,Tentity2>(this DbContext dbcontext, Tentity tentity,List<Tentity2> details, TokenInfo tokenInfo)
            where Tentity : TransactionMasterBase
            where Tentity2 : TransactionDetailBase
        {
            // Holds every command in run order; each entry pairs SQL text with the object passed
            // alongside it as Item.
            List<TSqlExec> tSqlExecs = new List<TSqlExec>();


            // options.SktKullanilsin decides whether the expiry-date balance table is kept alongside
            // the plain balance table. It is checked the same way in both the reversal and the
            // new-movement passes, so both tables stay in step.
            var options = await Telvenor.Helper.Services.Options.OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

            // Earlier movements are matched on both IslemId and IslemTipiId, so a transaction of
            // another type that shares the same Id is not picked up.
            var tranHareketleri = await dbcontext.Listele<StockHareket>(new { IslemId = tentity.Id, IslemTipiId = tentity.IslemTipId }, tokenInfo);

            // For each old movement, its delete is queued first, followed by the balance rows
            // derived from it. When nothing was stored before, this loop queues nothing.
            foreach(var itemHareket in tranHareketleri)
            {

                itemHareket.SetTokenForDelete(tokenInfo);
                tSqlExecs.Add(new()
                {
                    Command = DatabaseCommandHelper.TakeDeleteCommand(itemHareket),
                    Item = itemHareket
                });

                // When TipId is 5 and ModeId is 1, this pass calls the balance helpers without the
                // flag, so they use their default. Every other transaction passes true here. The
                // new-movement pass below passes true and false respectively, so in the second
                // case the old and new rows get opposite flags.
                if(tentity.TipId== 5 && tentity.ModeId == 1)
                {

                    #region bakiye hareketleri
                    // Converts a single movement into one or more balance rows, each applied by
                    // the upsert queued below.
                    var bakiyeHar = await itemHareket.StockHareketToBakiye();

                    foreach (var stockBakiye in bakiyeHar)
                    {
                        stockBakiye.SetTokenForInsert(tokenInfo);

                        // Upsert keyed on StockId, BirimId, DepoId, IsletmeId, FirmaId and SubeId:
                        // an existing row has @Bakiye added to it, otherwise a row holding @Bakiye
                        // is inserted. For example, a stored Bakiye of 10 with @Bakiye of -4
                        // becomes 6, and a key not yet present starts at -4. Several commands for
                        // the same key in one list simply accumulate in order.
                        tSqlExecs.Add(new()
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
                    #endregion

                    // The Skt table mirrors the plain one, but its rows come from a separate
                    // per-movement conversion into the stock's default unit.
                    if(options.SktKullanilsin)
                    {
                        // The stock's master row is read only for its default unit, which is the
                        // target unit of the conversion used for the Skt table.
                        var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = itemHareket.StockId });
                        // Looks up the conversion from the movement's unit to the stock's default
                        // unit. VarsayilanBirimId is nullable, and the .Value on the next line
                        // throws InvalidOperationException when it is empty, so a stock needs a
                        // default unit once SktKullanilsin is on.
                        var stockBirimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = itemHareket.StockId, BirimId = itemHareket.BirimId, ToBirimId = stockMaster.VarsayilanBirimId });
                        // Produces Skt balance rows expressed in the default unit; ToList
                        // materializes them before the loop.
                        var bakiyeDonusumSkt=(await itemHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value,stockBirimDonusum))

                            .ToList();

                        foreach (var stockBakiye in bakiyeDonusumSkt)
                        {
                            stockBakiye.SetTokenForInsert(tokenInfo);

                            // The null branch matches with Skt is null because Skt = @Skt is never
                            // true for NULL in SQL. Without it, every row without an expiry date
                            // would be inserted again instead of updated. Both branches round
                            // @Bakiye to 4 decimals, so 1.23456 is added as 1.2346, while the
                            // plain table adds the value unrounded.
                            tSqlExecs.Add(new()
                            {
                                Command = stockBakiye.Skt==null ? @"if exists (select Id from TblStockBakiyeSkt 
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
end"

                                : @"if exists (select Id from TblStockBakiyeSkt 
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
end",
                                
                                Item = stockBakiye
                            });
                        }
                    }
                        
                }
                else 
                {

                    #region bakiye hareketleri
                    // Same per-movement conversion as in the branch above, but with the flag
                    // explicitly true.
                    var bakiyeHar = await itemHareket.StockHareketToBakiye(true);

                    foreach (var stockBakiye in bakiyeHar)
                    {
                        stockBakiye.SetTokenForInsert(tokenInfo);

                        // Same upsert as the branch above; only the rows produced by the
                        // conversion differ.
                        tSqlExecs.Add(new()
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
                    #endregion

                    // Identical Skt handling to the branch above, except that the conversion below
                    // receives true.
                    if (options.SktKullanilsin)
                    {
                        var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = itemHareket.StockId });
                        var stockBirimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = itemHareket.StockId, BirimId = itemHareket.BirimId, ToBirimId = stockMaster.VarsayilanBirimId });
                        // The flag passed here matches the plain-balance call at the start of this
                        // branch.
                        var bakiyeDonusumSkt = (await itemHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stockBirimDonusum, true))

                            .ToList();

                        foreach (var stockBakiye in bakiyeDonusumSkt)
                        {
                            stockBakiye.SetTokenForInsert(tokenInfo);

                            tSqlExecs.Add(new()
                            {
                                Command = stockBakiye.Skt == null ? @"if exists (select Id from TblStockBakiyeSkt 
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
end"

                                : @"if exists (select Id from TblStockBakiyeSkt 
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
end",

                                Item = stockBakiye
                            });
                        }
                    }
                }

            }


            #region Stok Hareket

            // Collects the new movements so their balance effect can be derived once all their
            // inserts are queued.
            List<StockHareket> stockHareketItems = new List<StockHareket>();
            // A null details list skips insertion entirely and leaves stockHareketItems empty,
            // which also skips the balance pass below.
            if(details!=null)
            {
                foreach (var item in details)
                {
                    // Each detail is turned into a movement, with the master passed in for shared
                    // values. The detail's own Id is then stored in IslemDetayId.
                    var stokHareket = await item.TransactionMasterDetayToStockHareket(tentity);
                    // IslemTipiId set here is one of the two keys the lookup at the top matches on
                    // when this transaction is saved again.
                    stokHareket.IslemTipiId = tentity.IslemTipId;
                    stokHareket.IslemDetayId = item.Id;

                    stokHareket.SetTokenForInsert(tokenInfo);

                   

                    // These inserts are queued after all the deletes, so during execution the old
                    // rows are removed before the new ones are added.
                    tSqlExecs.Add(new TSqlExec
                    {
                        Command = DatabaseCommandHelper.TakeInsertCommand(stokHareket),
                        Item = stokHareket
                    });

                    // Only movements queued for insert go into this list, so the balance pass
                    // covers exactly what is being inserted.
                    stockHareketItems.Add(stokHareket);
                }

            }

            #endregion


            #region Bakiye hareket

            // With no new movements, no balance command is queued for them and only the reversal
            // work above runs.
            if(stockHareketItems.Count > 0)
            {
                // Same TipId and ModeId test as in the reversal pass, so the flag choice for the
                // new rows pairs with the one made for the old rows.
                if (tentity.TipId == 5 && tentity.ModeId == 1)
                {
                    

                    // Unlike the reversal pass, plain balance rows here come from one call over
                    // the whole list, a copy made by ToList, rather than one call per movement.
                    // The Skt rows below are still built per movement.
                    var bakiyeHar = await stockHareketItems.ToList().StockHareketToBakiye(true);

                    foreach (var stockBakiye in bakiyeHar)
                    {
                        stockBakiye.SetTokenForInsert(tokenInfo);

                        tSqlExecs.Add(new()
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

                    if(options.SktKullanilsin)
                    {
                        // Each new movement needs its own master and conversion lookups, so this
                        // loop issues two reads per movement before anything is executed.
                        foreach (var itemHareket in stockHareketItems)
                        {
                            var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = itemHareket.StockId });
                            var stockBirimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = itemHareket.StockId, BirimId = itemHareket.BirimId, ToBirimId = stockMaster.VarsayilanBirimId });
                            // Passes true, matching the plain-balance call over the list above.
                            var bakiyeDonusumSkt = (await itemHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stockBirimDonusum, true))

                                .ToList();

                            foreach (var stockBakiye in bakiyeDonusumSkt)
                            {
                                stockBakiye.SetTokenForInsert(tokenInfo);

                                tSqlExecs.Add(new()
                                {
                                    Command = stockBakiye.Skt == null ? @"if exists (select Id from TblStockBakiyeSkt 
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
end"

                                : @"if exists (select Id from TblStockBakiyeSkt 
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
end",

                                    Item = stockBakiye
                                });
                            }
                        }
                        
                    }
                }
                else
                {
                    // Passes false, against true in the reversal pass for the same kind of
                    // transaction.
                    var bakiyeHar = await stockHareketItems.StockHareketToBakiye(false);

                    foreach (var stockBakiye in bakiyeHar)
                    {
                        stockBakiye.SetTokenForInsert(tokenInfo);

                        tSqlExecs.Add(new()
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
                    // Mirrors the Skt block of the other branch, with the lookups done per new
                    // movement.
                    if (options.SktKullanilsin)
                    {
                        foreach (var itemHareket in stockHareketItems)
                        {
                            var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = itemHareket.StockId });
                            var stockBirimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = itemHareket.StockId, BirimId = itemHareket.BirimId, ToBirimId = stockMaster.VarsayilanBirimId });
                            // Passes false, matching the plain-balance call above; the same rule
                            // on a missing default unit applies through .Value.
                            var bakiyeDonusumSkt = (await itemHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, stockBirimDonusum, false))

                                .ToList();

                            foreach (var stockBakiye in bakiyeDonusumSkt)
                            {
                                stockBakiye.SetTokenForInsert(tokenInfo);

                                tSqlExecs.Add(new()
                                {
                                    Command = stockBakiye.Skt == null ? @"if exists (select Id from TblStockBakiyeSkt 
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
end"

                                : @"if exists (select Id from TblStockBakiyeSkt 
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
end",

                                    Item = stockBakiye
                                });
                            }
                        }

                    }

                }
            }

            #endregion

            // Hands the whole list over in one call, in the order built above: deletes and
            // reversal balances first, then inserts and new balances. The second argument is true
            // on every call from this method.
            var done=await dbcontext.ExecuteAsync(tSqlExecs,true);

            // Returns ExecuteAsync's long result unchanged; this method adds no check of its own
            // on it.
            return done;
        }
    }
}
