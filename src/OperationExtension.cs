/*
 * Builds the SQL command lists that keep stock movement rows and the stock balance tables in step
 * when a document line is inserted, deleted or updated, and sets the flags that say whether a
 * document writes stock movements. Each of the three transaction methods loads the master if the
 * caller passed none and reads the cached stock options. It turns the line into a StockHareket
 * movement and adds a command for that row. It then adds one upsert per balance row into
 * TblStockBakiye and, when SktKullanilsin is on and StockId > 0, one upsert per expiry-date row
 * into TblStockBakiyeSkt, converted to the stock's default unit. Nothing is run here: each
 * TSqlExec only pairs SQL text with the object it was built from, in the order the commands were
 * added. StokHareketYazAtama works on its own and sets the Giris/Cikis write flags from the
 * options.
 */
using Telvenor.Data;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model;
using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalbeLor.Stock.Context
{
    /// <summary>
    /// Holds only extension methods. They share no state; every call reads options and rows through
    /// the dbcontext it is given.
    /// </summary>
    public static  class OperationExtension
    {
        /// <summary>
        /// Returns the commands for a newly added line: one movement insert, then the balance
        /// upserts. It returns an empty list when the line yields no movement.
        /// </summary>
        public static async Task<List<TSqlExec>> StockTransactionsInsert<Tentity, Tentity2>(this Tentity tentity , TokenInfo tokenInfo, TSqlContext dbcontext, Tentity2 tentity2 = null, int itemSay = 0)
            where Tentity : TransactionDetailBase
            where Tentity2 : TransactionMasterBase

        {
            List<TSqlExec> sqlExec = new List<TSqlExec>();
            // Sign flag passed to StockHareketToBakiye and StockHareketToBakiyeSktDonusum. Insert
            // passes false unless the master's TipId is 5, which is the opposite of what
            // StockTransactionsDelete passes for the same master.
            bool tersMi = false;
           // The master is queried by MasterId only when the caller passed null, so callers that
           // already hold it save a round trip.
           tentity2 ??=await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });
            var options = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);
            if (tentity2 != null && tentity2.TipId == 5)
                tersMi = true;

            // A null movement means this line moves no stock. In that case no movement or balance
            // command is built at all.
            StockHareket sthar = await tentity.TransactionMasterDetayToStockHareket(tentity2);
            if (sthar == null)
                return new List<TSqlExec>();
            // Reads IslemTipId from the master, so from here on the master must be non-null.
            sthar.IslemTipiId = tentity2.IslemTipId;
            sthar.SetTokenForInsert(tokenInfo);
            // The generated insert's placeholders are rewritten textually. With itemSay 0,
            // @IslemDetayId becomes @RDetayId; with itemSay 3 it becomes @RDetayId3, so several
            // lines in one batch can each name their own detail-Id parameter. A master with Id 42
            // puts the literal 42 in the SQL, while an Id of 0 or less leaves the @RMasterId
            // parameter.
            sqlExec.Add(
                    new TSqlExec
                    {
                        Command = DatabaseCommandHelper.TakeInsertCommand(sthar)
                            .Replace("@IslemDetayId",itemSay>0 ? "@RDetayId" + itemSay : "@RDetayId")
                            .Replace("@IslemId", tentity2 != null  && tentity2.Id > 0 ? tentity2.Id.ToString() : "@RMasterId"),
                        Item = sthar
                    }
                );
           // Balance deltas come from the movement and the sign flag. One movement may give
           // several rows, such as entry and exit warehouse sides.
           var stbak = await sthar.StockHareketToBakiye(tersMi);
            foreach( var  item in stbak)
            {
                item.SetTokenForInsert(tokenInfo);
                // Upsert keyed on StockId, BirimId, DepoId, IsletmeId, FirmaId and SubeId. An
                // existing row has @Bakiye added to it, so a negative delta lowers it. The first
                // movement for a key creates the row with the delta as its balance.
                sqlExec.Add(
                        new TSqlExec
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
                            Item = item
                        }
                    );
                
            }
            // The expiry-date balance is kept only when the option is on and the movement names a
            // real stock (StockId > 0).
            if (options.SktKullanilsin && sthar.StockId > 0) 
            {
                var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = sthar.StockId });
                // Fetches the unit conversion from the movement's unit to the stock's default
                // unit, so that expiry balances are all held in that one unit.
                var donusum = await dbcontext.FirstAsync<StockBirimDonusum>(
                    new { StockId = sthar.StockId, BirimId = sthar.BirimId, ToBirimId = stock.VarsayilanBirimId }
                    );
                // Expects the stock master to exist and to have a default unit.
                // VarsayilanBirimId.Value throws InvalidOperationException when it is null.
                var stbakSkt = await sthar.StockHareketToBakiyeSktDonusum(stock.VarsayilanBirimId.Value, donusum, tersMi);
                foreach(var item in stbakSkt)
                {
                    item.SetTokenForInsert(tokenInfo);
                    // A null Skt needs its own statement because in SQL "Skt = @Skt" is never true
                    // for NULL. That form would miss the existing row and insert a new one each
                    // time. Both forms round the delta to 4 decimals, for example 1.23456 becomes
                    // 1.2346, which keeps converted quantities from collecting long fractions.
                    sqlExec.Add(
                        new TSqlExec
                        {
                            Command = item.Skt == null ? @"if exists (select Id from TblStockBakiyeSkt 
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
end": @"if exists (select Id from TblStockBakiyeSkt 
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
                            Item = item
                            
                        }
                    );
                
                }
            }


            // The order is movement insert, plain balance upserts, then expiry upserts.
            return sqlExec;
        }

        /// <summary>
        /// Mirrors the insert: a delete of the movement, then the balance upserts with the opposite
        /// sign flag. The optional stockHareket is used only for masters with IrsaliyeId &gt; 0.
        /// </summary>
        public static async Task<List<TSqlExec>> StockTransactionsDelete<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, Tentity2 tentity2 = null,StockHareket  stockHareket  = null)
        where Tentity : TransactionDetailBase
            where Tentity2 : TransactionMasterBase

        {
            List<TSqlExec> sqlExec = new List<TSqlExec>();
            // The default is true and becomes false for TipId 5, the reverse of the insert. Unlike
            // the insert, TipId is read without a null check, so the master must resolve.
            bool tersMi = true;
            tentity2 ??= await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });
            var options = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);
            if (tentity2.TipId == 5)
            { 
                    tersMi = false;
            
            }

            // When the master has IrsaliyeId > 0, the movement is not derived from the line; the
            // caller-supplied stockHareket is used. If the caller passed none, the method returns
            // an empty list.
            StockHareket sthar = tentity2.IrsaliyeId > 0 ? stockHareket : await tentity.TransactionMasterDetayToStockHareketForDelete(tentity2);
            if (sthar == null)
                return new List<TSqlExec>();
            sthar.SetTokenForInsert(tokenInfo);
            // TakeDeleteCommand is built from the movement object, so its key values must match
            // the stored movement row for the delete to hit it.
            sqlExec.Add(
                    new TSqlExec
                    {
                        Command = DatabaseCommandHelper.TakeDeleteCommand(sthar),
                        Item = sthar
                    }
                );
            // The same upsert as the insert, fed with reversed-sign deltas. Balance rows are
            // therefore adjusted and never removed, even when they drop to zero.
            var stbak = await sthar.StockHareketToBakiye(tersMi);
            foreach (var item in stbak)
            {
                item.SetTokenForInsert(tokenInfo);
                sqlExec.Add(
                        new TSqlExec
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
                            Item = item
                        }
                    );

            }
            // Same expiry handling as the insert: conversion to the default unit, and the Skt-null
            // split, with the reversed sign.
            if (options.SktKullanilsin && sthar.StockId > 0)
            {
                var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = sthar.StockId });
                var donusum = await dbcontext.FirstAsync<StockBirimDonusum>(
                    new { StockId = sthar.StockId, BirimId = sthar.BirimId, ToBirimId = stock.VarsayilanBirimId }
                    );
                var stbakSkt = await sthar.StockHareketToBakiyeSktDonusum(stock.VarsayilanBirimId.Value, donusum, tersMi);
                foreach (var item in stbakSkt)
                {
                    item.SetTokenForInsert(tokenInfo);
                    sqlExec.Add(
                        new TSqlExec
                        {
                            Command = item.Skt==null ? @"if exists (select Id from TblStockBakiyeSkt 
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
end": @"if exists (select Id from TblStockBakiyeSkt 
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

                            Item = item
                        }
                    );
                }
            }

            // Same order as the insert, with the movement delete first.
            return sqlExec;
        }

        /// <summary>
        /// Handles an edited line in two passes. It first reverses the balance effect of the stored
        /// version, then applies the new version. The movement row itself is updated, inserted or
        /// deleted depending on which versions produce a movement.
        /// </summary>
        public static async Task<List<TSqlExec>> StockTransactionsUpdate<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, Tentity2 tentity2 = null)
    where Tentity : TransactionDetailBase
    where Tentity2 : TransactionMasterBase

        {
            List<TSqlExec> sqlExec = new List<TSqlExec>();
            // The first pass uses delete-style signs: true, or false for TipId 5.
            bool tersMi = true;
            tentity2 ??= await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });

            var options = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);
            if (tentity2.TipId == 5)
            {
                tersMi = false;
            }

            // The stored row is re-read by Id because tentity already carries the edited values.
            // Reversing must use the values as they were saved.
            var eskiKayit = await dbcontext.FirstAsync<Tentity>(new { Id = tentity.Id });
            // Both passes use the ForDelete conversion, so old and new movements are built the
            // same way and their keys line up.
            var stockHarketi  = await eskiKayit.TransactionMasterDetayToStockHareketForDelete(tentity2);
            var eskiHareket = stockHarketi;

            // If the stored line produces no movement, there is nothing to reverse, and the new
            // version's movement is inserted below.
            stockHarketi?.SetTokenForInsert(tokenInfo);
            // Skips reversal cleanly when the stored line had no movement, because an empty list
            // means the loop adds nothing.
            var stbak = stockHarketi == null ? new List<ModelToStockBakiye>() : await stockHarketi.StockHareketToBakiye(tersMi);
            foreach (var item in stbak)
            {
                item.SetTokenForInsert(tokenInfo);
                sqlExec.Add(
                        new TSqlExec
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
                            Item = item
                        }
                    );

            }
            // With a null movement, "stockHarketi?.StockId > 0" compares null with 0, which is
            // false in C#, so the expiry block is skipped.
            if (options.SktKullanilsin && stockHarketi?.StockId > 0)
            {
                var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHarketi.StockId });
                var donusum = await dbcontext.FirstAsync<StockBirimDonusum>(
                    new { StockId = stockHarketi.StockId, BirimId = stockHarketi.BirimId, ToBirimId = stock.VarsayilanBirimId }
                    );
                var stbakSkt = await stockHarketi.StockHareketToBakiyeSktDonusum(stock.VarsayilanBirimId.Value, donusum, tersMi);
                foreach (var item in stbakSkt)
                {
                    item.SetTokenForInsert(tokenInfo);
                    sqlExec.Add(
                        new TSqlExec
                        {
                            Command = item.Skt == null ? @"if exists (select Id from TblStockBakiyeSkt 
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
end" : @"if exists (select Id from TblStockBakiyeSkt 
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

                            Item = item
                        }
                    );
                }
            }

            // The sign is reset to the insert rule (false, or true for TipId 5) before the new
            // version's deltas are computed.
            tersMi = false;
            if (tentity2.TipId == 5)
                tersMi = true;

            // The master is not re-read here: both passes use the same tentity2.
            stockHarketi  = await tentity.TransactionMasterDetayToStockHareketForDelete(tentity2);
            // A new version that moves no stock only removes the stored movement reversed above.
            if (stockHarketi == null)
                return eskiHareket == null ? sqlExec : sqlExec.Append(new TSqlExec { Command = DatabaseCommandHelper.TakeDeleteCommand(eskiHareket), Item = eskiHareket }).ToList();

            stockHarketi.SetTokenForInsert(tokenInfo);
            // The new movement is written with an update command rather than an insert. This keeps
            // the existing movement row, whose balance effect was reversed above; a line that had
            // no movement gets one inserted.
            sqlExec.Add(
                    new TSqlExec
                    {
                        Command = eskiHareket == null ? DatabaseCommandHelper.TakeInsertCommand(stockHarketi) : DatabaseCommandHelper.TakeUpdateCommand(stockHarketi),
                        Item = stockHarketi
                    }
                );
            // These new-version deltas come after the reversal commands in the list. For example,
            // a quantity edited from 10 to 12 gives a -10 reversal followed by a +12 application
            // on the same balance key.
            var stbakYeni = await stockHarketi.StockHareketToBakiye(tersMi);
            foreach (var item in stbakYeni)
            {
                item.SetTokenForInsert(tokenInfo);
                sqlExec.Add(
                        new TSqlExec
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
                            Item = item
                        }
                    );

            }
            // Uses the new movement's StockId and BirimId. A changed unit therefore fetches a
            // different conversion row than the reversal pass did.
            if (options.SktKullanilsin && stockHarketi.StockId > 0)
            {
                var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = stockHarketi.StockId });
                var donusum = await dbcontext.FirstAsync<StockBirimDonusum>(
                    new { StockId = stockHarketi.StockId, BirimId = stockHarketi.BirimId, ToBirimId = stock.VarsayilanBirimId }
                    );
                var stbakSkt = await stockHarketi.StockHareketToBakiyeSktDonusum(stock.VarsayilanBirimId.Value, donusum, tersMi);
                foreach (var item in stbakSkt)
                {
                    item.SetTokenForInsert(tokenInfo);
                    sqlExec.Add(
                        new TSqlExec
                        {
                            Command = item.Skt == null ? @"if exists (select Id from TblStockBakiyeSkt 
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
end": @"if exists (select Id from TblStockBakiyeSkt 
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

                            Item = item
                        }
                    );
                }
            }

            // The order is reversal upserts, the movement update or insert, then the new-version
            // upserts.
            return sqlExec;
        }

        /// <summary>
        /// Sets GirisStockHareketeYaz and CikisStockHareketeYaz on the master and on its first
        /// detail line only, from the document-type and warehouse options. It reads index 0 without
        /// checking, so it expects at least one detail line.
        /// </summary>
        public static async Task StokHareketYazAtama<Tentity>(this Tentity modulesEntities, TokenInfo tokenInfo, TSqlContext dbcontext) where Tentity : TransactionMasterBase
        {


            var param = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

            // With neither option on, the else branch at the end turns every flag on.
            if (param.EvrakBazindaStokHareketYonetilsin || param.StokHareketeYazDepoBazindaYapilsin)
            {
                if (param.EvrakBazindaStokHareketYonetilsin)
                {
                    string islem = "";

                    // Maps IslemTipId to the short code used in StokHareketYonetilenEvrakTipleri.
                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.SatisFaturasi) islem = "SF";
                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.SatisIrsaliyesi) islem = "SI";
                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.AlisFaturasi) islem = "AF";
                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.AlisIrsaliyesi) islem = "AI";
                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.VardiyaKapanisi) islem = "DAT";
                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.GirisSevkiyati) islem = "AG";
                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.CikisSevkiyati) islem = "AC";
                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.GiderTipGirisSevkiyati) islem = "DG";
                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.GiderTipCikisSevkiyati) islem = "DC";
                    // Document-level rule: a listed type turns all four flags on and an unlisted
                    // one turns them all off, for entry and exit alike.
                    if (param.StokHareketYonetilenEvrakTipleri.Contains(islem))
                    {

                        modulesEntities.transactionDetailBases[0].GirisStockHareketeYaz = true;
                        modulesEntities.transactionDetailBases[0].CikisStockHareketeYaz = true;
                        modulesEntities.GirisStockHareketeYaz = true;
                        modulesEntities.CikisStockHareketeYaz = true;
                    }
                    else
                    {
                        modulesEntities.transactionDetailBases[0].GirisStockHareketeYaz = false;
                        modulesEntities.transactionDetailBases[0].CikisStockHareketeYaz = false;
                        modulesEntities.GirisStockHareketeYaz = false;
                        modulesEntities.CikisStockHareketeYaz = false;
                    }

                }

                // Runs after the document-level rule, so when both options are on it overrides the
                // result for each side that has a warehouse.
                if (param.StokHareketeYazDepoBazindaYapilsin)
                {
                    // A side whose warehouse Id is 0 or less keeps whatever value it already had.
                    // For example, with the type listed and only GirisDepoId 7 set, no row for
                    // (IslemTipId, 7) turns Giris off while Cikis stays on.
                    if (modulesEntities.transactionDetailBases[0].GirisDepoId > 0)
                    {
                        // Only the existence of a StockDepoHareketEvrakTip row for this document
                        // type and warehouse matters; none of its fields are read.
                        var gd = await dbcontext.FirstAsync<StockDepoHareketEvrakTip>(
                            new { IslemTipId = modulesEntities.IslemTipId, DepoId = modulesEntities.transactionDetailBases[0].GirisDepoId });
                        if (gd != null)
                        {
                            modulesEntities.transactionDetailBases[0].GirisStockHareketeYaz = true;
                            modulesEntities.GirisStockHareketeYaz = true;
                        }
                        else
                        {
                            modulesEntities.transactionDetailBases[0].GirisStockHareketeYaz = false;
                            modulesEntities.GirisStockHareketeYaz = false;
                        }
                    }

                    // The exit side repeats the entry-side check with CikisDepoId and updates only
                    // the Cikis flags.
                    if (modulesEntities.transactionDetailBases[0].CikisDepoId > 0)
                    {
                        var cd = await dbcontext.FirstAsync<StockDepoHareketEvrakTip>(
                            new { IslemTipId = modulesEntities.IslemTipId, DepoId = modulesEntities.transactionDetailBases[0].CikisDepoId });
                        if (cd != null)
                        {
                            modulesEntities.transactionDetailBases[0].CikisStockHareketeYaz = true;
                            modulesEntities.CikisStockHareketeYaz = true;
                        }
                        else
                        {
                            modulesEntities.transactionDetailBases[0].CikisStockHareketeYaz = false;
                            modulesEntities.CikisStockHareketeYaz = false;
                        }
                    }
                }


            }            else
            {
                // Without either option, every document writes both entry and exit movements.
                modulesEntities.transactionDetailBases[0].GirisStockHareketeYaz = true;
                        modulesEntities.transactionDetailBases[0].CikisStockHareketeYaz = true;
                        modulesEntities.GirisStockHareketeYaz = true;
                        modulesEntities.CikisStockHareketeYaz = true;
            }
        }


    }
}
