/*
 * Deletes a transaction detail line together with the stock movement derived from it, and reverses
 * that movement's effect on stock balances. The master record is loaded first. The movement is
 * then built from the detail and the master. Every database change is queued as a TSqlExec in one
 * list and is only sent at the end, in a single ExecuteAsync call, so nothing is written while the
 * list is built. Rows in TblStockBakiye are adjusted with if-exists upserts. When the stock
 * options enable SktKullanilsin, rows in TblStockBakiyeSkt are adjusted the same way after a unit
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;

using GalbeLor.Stock.Model;

namespace GalbeLor.Stock.Context;

public static partial class TransactionTSqlExecExtention
{

	/// <summary>
	/// Tentity2 is the master type; its row is found through the detail's MasterId. The method
	/// returns the long that dbcontext.ExecuteAsync gives for the queued commands.
	/// </summary>
	public static async Task<long> TransactionMasterDetayToStockHareketForDeleteExec<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext) where Tentity : TransactionDetailBase where Tentity2 : TransactionMasterBase
	{
		var master = await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });

		var commands = new List<TSqlExec>();


		// The movement's delete command, with DeleteSource.User, is queued before the detail's own
		// delete.
		var hareket = await tentity.TransactionMasterDetayToStockHareketForDelete(master);
		hareket.SetTokenForInsert(tokenInfo);
		commands.Add(new TSqlExec { Command = hareket.TakeDeleteCommand(Telvenor.Data.DeleteSource.User), Item = hareket });

		// The detail gets the same token info as the movement before its delete command is taken.
		tentity.SetTokenForInsert(tokenInfo);

		commands.Add(new TSqlExec { Command = tentity.TakeDeleteCommand(), Item = tentity });

		// The options are read through OptionsOperationCache for this token, and only
		// SktKullanilsin is used here.
		var options = await OptionsOperationCache<Model.FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

		// The two branches differ only in the bool passed to StockHareketToBakiye and
		// StockHareketToBakiyeSktDonusum: false when the master's TipId is 5, true otherwise.
		if (master.TipId == 5)
		{
			var giden = await hareket.StockHareketToBakiye(false);
			
			foreach (var item in giden)
			{
				item.SetTokenForInsert(tokenInfo);
				// This upsert adds the item's Bakiye to the row matching StockId, BirimId, DepoId,
				// IsletmeId, FirmaId and SubeId, or inserts a row that starts at Bakiye if none
				// matches. For example, an existing 10 with an item of 2.5 becomes 12.5, and with
				// no row the new row holds 2.5.
				commands.Add(new TSqlExec { Command = @"if exists (select Id from TblStockBakiye 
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
end", Item = item });				
			}

			if (options.SktKullanilsin)
			{
				// VarsayilanBirimId must be set, because .Value on an empty nullable throws
				// InvalidOperationException. The conversion row from the movement's BirimId to
				// that unit is then passed along with it.
				var stokmaster = await dbcontext.FirstAsync<Model.StockMaster>(new { Id = hareket.StockId });
				var birimdonusum = await dbcontext.FirstAsync<Model.StockBirimDonusum>(new { StockId = hareket.StockId, BirimId = hareket.BirimId, ToBirimId = stokmaster.VarsayilanBirimId });
				var gidenskt = await hareket.StockHareketToBakiyeSktDonusum(stokmaster.VarsayilanBirimId.Value,birimdonusum , false);
				foreach (var item in gidenskt)
				{
					item.SetTokenForInsert(tokenInfo);
					// Two query texts are needed because in SQL "Skt = @Skt" is never true when
					// @Skt is NULL. With only the equality form, an item with no Skt would never
					// find its row and would insert a new one each time. @Bakiye is rounded to
					// four decimals before use, so 1.23456 is applied as 1.2346.
					commands.Add(new TSqlExec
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
					});
				}
			}
		}
		else
		{
			// This follows the same steps as the TipId 5 branch, but passes true where that branch
			// passes false.
			var giden = await hareket.StockHareketToBakiye(true);
			
			foreach (var item in giden)
			{
				item.SetTokenForInsert(tokenInfo);
				commands.Add(new TSqlExec { Command = @"if exists (select Id from TblStockBakiye 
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
end", Item = item });				
			}

			if (options.SktKullanilsin)
			{
				var stokmaster = await dbcontext.FirstAsync<Model.StockMaster>(new { Id = hareket.StockId });
				var birimdonusum = await dbcontext.FirstAsync<Model.StockBirimDonusum>(new { StockId = hareket.StockId, BirimId = hareket.BirimId, ToBirimId = stokmaster.VarsayilanBirimId });
				// As in the other branch, this relies on the stock's VarsayilanBirimId being set.
				var gidenskt = await hareket.StockHareketToBakiyeSktDonusum(stokmaster.VarsayilanBirimId.Value, birimdonusum, true);
				foreach (var item in gidenskt)
				{
					item.SetTokenForInsert(tokenInfo);
					commands.Add(new TSqlExec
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
					});
				}
			}
		}

		// At this point the list holds, in order, the movement delete, the detail delete, the
		// balance upserts and then any Skt upserts.
		return await dbcontext.ExecuteAsync(commands, true);
	}
	
}
