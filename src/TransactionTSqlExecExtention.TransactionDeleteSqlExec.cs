/*
 * Builds, without running anything, the ordered SQL commands that remove one transaction detail
 * row and undo its effect on stock balances. The detail's master is loaded first, because both the
 * derived stock movement row and the reversal direction depend on it. The movement row and the
 * detail get delete commands. The movement is then turned into balance rows, and each becomes an
 * upsert into TblStockBakiye. When SktKullanilsin is set, it also becomes an upsert into
 * TblStockBakiyeSkt.
 */
using Telvenor.Data;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;
using GalbeLor.Stock.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalbeLor.Stock.Context
{

    public static partial class TransactionTSqlExecExtention
    {
        public static async Task<List<TSqlExec>> TransactionDeleteSqlExec<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext) where Tentity : TransactionDetailBase where Tentity2 : TransactionMasterBase
        {
            // The master supplies the data for the movement conversion and the TipId checked
            // later.
            var entityMaster = await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });

            var commands = new List<TSqlExec>();

            // Only SktKullanilsin is read from these options, deciding whether the
            // TblStockBakiyeSkt upserts are added.
            var options = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

            // Rebuilds, from the detail and its master, the movement row whose delete is the first
            // command.
            var modelStockHareket = await tentity.TransactionMasterDetayToStockHareketForDelete<Tentity, Tentity2>(entityMaster);
            modelStockHareket.SetTokenForInsert(tokenInfo);
            commands.Add(new TSqlExec
            {
                Command = modelStockHareket.TakeDeleteCommand(default(DeleteSource)),
                Item = modelStockHareket
            });

            tentity.SetTokenForInsert(tokenInfo);
            commands.Add(new TSqlExec
            {
                Command = tentity.TakeDeleteCommand(),
                Item = tentity
            });

            // The reversal runs the other way for a count (TipId 5), as in StockTransactionsDelete;
            // the balance rows built here are what the loop adds back to the warehouse balances.
            var modelStockBakiyes = await modelStockHareket.StockHareketToBakiye(entityMaster.TipId != 5);
            // Each balance row yields one upsert, matched on all six key columns: an existing
            // row's Bakiye grows by @Bakiye (10 plus 3 gives 13), otherwise a row starts at
            // @Bakiye; an empty list adds nothing.
            foreach (var modelStockBakiye in modelStockBakiyes)
            {
                modelStockBakiye.SetTokenForInsert(tokenInfo);

                commands.Add(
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
                        Item = modelStockBakiye,
                    });
            }

            if (options.SktKullanilsin)
            {
                // VarsayilanBirimId is nullable; .Value below throws InvalidOperationException
                // when it has no value.
                var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = modelStockHareket.StockId });
                // Looks up the conversion from the movement's unit to the stock's default unit,
                // which the Skt balance rows are expressed in.
                var birimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = modelStockHareket.StockId, BirimId = modelStockHareket.BirimId, ToBirimId = stockMaster.VarsayilanBirimId });

                var listStockBakiyeSkts = await modelStockHareket.StockHareketToBakiyeSktDonusum(stockMaster.VarsayilanBirimId.Value, birimDonusum, entityMaster.TipId != 5);
                foreach (var modelStockBakiyeSkt in listStockBakiyeSkts)
                {
                    modelStockBakiyeSkt.SetTokenForInsert(tokenInfo);

                    // A null Skt needs its own text because "Skt = @Skt" never matches NULL in
                    // SQL; both variants round @Bakiye to four places, so 1.23456 is stored as
                    // 1.2346.
                    commands.Add(
                        new TSqlExec
                        {
                            Command = modelStockBakiyeSkt.Skt.HasValue ? @"if exists (select Id from TblStockBakiyeSkt 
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
end" : 
@"if exists (select Id from TblStockBakiyeSkt 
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
                            Item = modelStockBakiyeSkt,
                        });

                }
            }

            // Order is movement delete, detail delete, balance upserts, then Skt upserts; the
            // caller runs them.
            return commands;
        }
    }
}
