/*
 * Builds the SQL that keeps per-expiry-date stock balances in TblStockBakiyeSkt, and the text that
 * records which expiry dates a transaction line uses. SktIslemHazirla fills SonKulQuantities. For
 * the listed incoming types it writes the line's own date and quantity. For the listed outgoing
 * types it calls CikisYaslandirmasktoneri, which spreads the quantity over the depot's batches,
 * oldest date first. SktIslemleri2 turns a balance change into one or more upsert commands. When
 * Tip is not 1 it draws the amount across existing batches in date order and sends any leftover to
 * the undated row by calling itself. The commands are only returned, not run.
 */
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;
using GalbeLor.Stock.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalbeLor.Stock.Context
{
    public static partial class TransactionTSqlExecExtention
    {

        /// <summary>
        /// Returns upsert commands without executing them; dbcontext is used only to read batches
        /// and unit conversions. item is changed in place: its token fields always, and its Skt,
        /// BirimId and Bakiye on the exact-match, cancellation and leftover paths. IptalMi true
        /// sends the whole signed amount to the undated row in the item's unit.
        /// </summary>
        private async static Task<List<TSqlExec>> SktIslemleri2(ModelToStockBakiyeSkt item, TokenInfo tokenInfo, TSqlContext dbcontext, bool IptalMi = false)
        {
            List<TSqlExec> sqlExec = new List<TSqlExec>();
            // Runs first, so every command that binds item itself sees it applied; each row built
            // as newitem below gets its own call because it is a new object.
            item.SetTokenForInsert(tokenInfo);

            // Tip 1 posts the signed amount straight to the row for the item's own date and unit,
            // with no batch matching; this is the only path that reaches the final return.
            if (item.Tip == 1)
            {
                // Two texts are needed because Skt = @Skt is never true in SQL when @Skt is NULL,
                // so an undated row must be found with Skt is null. The update adds the amount
                // rounded to 4 places, and the insert creates the row when none matches; every
                // upsert below uses the same pair.
                sqlExec.Add(
                new TSqlExec
                {
                    Command = item.Skt is null ?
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
end"
                     :
                    @"if exists (select Id from TblStockBakiyeSkt 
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
            else
            {
                // Cancellation, and the leftover call from the end of the loop, ignore batches:
                // Skt is cleared so the undated text is used and the matching row is the undated
                // one.
                if (IptalMi)
                {
                    item.Skt = null;


                    sqlExec.Add(new TSqlExec
                    {
                        Command = @"if exists (select Id from TblStockBakiyeSkt 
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
                        Item = item
                    });
                    return sqlExec;
                }

                // Only batches with a positive balance, across every unit of the stock in this
                // branch and depot. Ascending order in SQL Server puts a NULL Skt first, so an
                // undated row with balance is drawn before dated ones.
                string sktListCommand = $@"Select * From TblStockBakiyeSkt Where SubeId = @SubeId and DepoId = @DepoId and StockId = @StockId and Bakiye > 0 Order By Skt";
                var sktList = await dbcontext.Listele<StockBakiyeSkt>(sktListCommand, new { item.StockId, item.DepoId, item.SubeId });
                // Conversion rows looked up with the item's StockId and BirimId; below, each batch
                // is matched to one by its BirimId.
                var donusumList = await dbcontext.Listele<StockBirimDonusum>(new { item.StockId, item.BirimId });
                // The walk works on a positive amount and puts the sign of item.Bakiye back on
                // each command, so it serves both increases and decreases.
                double miktar = Math.Abs(item.Bakiye);

                foreach (var items in sktList)
                {
                    // A batch held in a unit with no conversion row gets a factor of 0, so it
                    // counts as holding nothing and is skipped.
                    var donusumControl = donusumList.FirstOrDefault(x => x.BirimId == items.BirimId);
                    var value = donusumControl == null ? 0 : donusumControl.Deger;
                    if (value == 0) continue;
                    // The batch balance expressed in the item's unit; for example 3 held at a
                    // factor of 2 gives 6.
                    double sktDonMik = items.Bakiye * value;

                    // Exact match: the batch covers what is left, so item itself is rewritten onto
                    // that batch's date and unit and becomes the last command. Example: 6 left and
                    // a batch of 3 at factor 2 give Bakiye 3, negated when the request was
                    // negative.
                    if (miktar - sktDonMik == 0)
                    {
                        item.SetTokenForInsert(tokenInfo);
                        item.Skt = items.Skt;
                        item.BirimId = items.BirimId;
                        item.Bakiye = item.Bakiye < 0 ? (miktar / value) * -1 : miktar / value;
                        sqlExec.Add(
                         new TSqlExec
                         {
                             Command = item.Skt is null ?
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
end"
                     :
                    @"if exists (select Id from TblStockBakiyeSkt 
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

                        return sqlExec;

                    }
                    else if (sktDonMik - miktar < 0)
                    {

                        // Batch smaller than what is left: its whole balance, in its own unit, is
                        // posted with the request's sign. Example: a request of -10 at factor 1
                        // over batches of 4 and 8 posts -4 here and leaves 6.
                        StockBakiyeSkt newitem = new StockBakiyeSkt
                        {
                            StockId = item.StockId,
                            BirimId = items.BirimId,
                            DepoId = item.DepoId,
                            Skt = items.Skt,
                            Bakiye = item.Bakiye < 0 ? items.Bakiye * -1 : items.Bakiye,
                        };
                        newitem.SetTokenForInsert(tokenInfo);
                        sqlExec.Add(
                        new TSqlExec
                        {
                            Command = newitem.Skt is null ?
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
end"
                             :
                            @"if exists (select Id from TblStockBakiyeSkt 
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
                            Item = newitem
                        }
                        );
                        // Only this branch keeps the loop going; the other two return once the
                        // request is covered. What is left when every batch is used up is taken
                        // from the undated balance after the loop.
                        miktar -= sktDonMik;

                    }
                    else
                    {

                        // Batch larger than what is left: only the remainder, divided back into
                        // the batch unit, is posted and the walk ends. In the example above, the
                        // batch of 8 gets -6.
                        StockBakiyeSkt newitem = new StockBakiyeSkt
                        {
                            StockId = item.StockId,
                            BirimId = items.BirimId,
                            DepoId = item.DepoId,
                            Skt = items.Skt,
                            Bakiye = item.Bakiye < 0 ? (miktar / value) * -1 : miktar / value,
                        };
                        newitem.SetTokenForInsert(tokenInfo);
                        sqlExec.Add(
                         new TSqlExec
                         {
                             Command = newitem.Skt is null ?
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
end"
                             :
                            @"if exists (select Id from TblStockBakiyeSkt 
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
                             Item = newitem
                         }
                         );

                        return sqlExec;

                    }

                }

                // The remainder that no batch covers goes to the undated balance, as a
                // cancellation does.
                if (miktar > 0)
                {
                    // The sign is put back on the remainder before the recursive call; its
                    // undated-row command is appended after the batch commands.
                    item.Bakiye = item.Bakiye < 0 ? miktar * -1 : miktar;
                    sqlExec.AddRange(await SktIslemleri2(item, tokenInfo, dbcontext, true));
                }

                return sqlExec;
            }
            return sqlExec;
        }

        /// <summary>
        /// Fills SonKulQuantities with a suggested split of the line's quantity over the issuing
        /// depot's batches, oldest date first, as comma-separated date(quantity) pairs. Unlike the
        /// query in SktIslemleri2, this one does not filter by SubeId. A null befvaldetay, or one
        /// for another stock or depot, means only current balances are used.
        /// </summary>
        public static async Task CikisYaslandirmasktoneri<TEntity>(this TEntity modulesEntities, TSqlContext dbcontext, TEntity befvaldetay = null) where TEntity : TransactionDetailBase
        {
            string sktListCommand = $@"Select * From TblStockBakiyeSkt Where DepoId = @DepoId and StockId = @StockId and Bakiye > 0 Order By Skt";
            var sktList = (await dbcontext.Listele<StockBakiyeSkt>(sktListCommand, new { modulesEntities.StockId, DepoId = modulesEntities.CikisDepoId })).ToList();


            #region Eski Belge Bakiye İşlemleri

            // When befvaldetay has the same stock and depot, the quantities recorded in its
            // SonKulQuantities are added back to the batch list before the split, so those amounts
            // count as available again.
            if (befvaldetay is not null && befvaldetay.StockId == modulesEntities.StockId && befvaldetay.CikisDepoId == modulesEntities.CikisDepoId)
            {
                var stockbef = await dbcontext.FirstAsync<StockMaster>(new { Id = befvaldetay.StockId });
                var donusumbef = await dbcontext.FirstAsync<StockBirimDonusum>(new { befvaldetay.StockId, befvaldetay.BirimId, ToBirimId = stockbef.VarsayilanBirimId });
                var vallist = await befvaldetay.SonKulQuantities.SonKulQuantitiesToBakiyeSkt();
                foreach (var item in vallist)
                {
                    // Entries are matched by date only. A returned quantity for a date with no
                    // live batch becomes a new entry in the stock's default unit, rounded to 4
                    // places.
                    var returnitem = sktList.FirstOrDefault(t => t.Skt == item.Skt);
                    if (returnitem is not null) returnitem.Bakiye += item.Bakiye;
                    else
                        sktList.Add(new StockBakiyeSkt
                        {
                            StockId = befvaldetay.StockId,
                            BirimId = stockbef.VarsayilanBirimId.Value,
                            DepoId = befvaldetay.CikisDepoId.Value,
                            Skt = item.Skt,
                            Tip = 1,
                            Bakiye = Math.Round(item.Bakiye, 4)
                        });
                }
                // Re-sorted because added entries go at the end; LINQ orders a null Skt before any
                // date, so an undated entry comes first.
                sktList = sktList.OrderBy(t => t.Skt).ToList();

            }

            #endregion Eski Belge Bakiye İşlemleri

            var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = modulesEntities.StockId });
            var donusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { modulesEntities.StockId, modulesEntities.BirimId, ToBirimId = stock.VarsayilanBirimId });
            // The line quantity plus MFMiktar, divided by the conversion factor to the default
            // unit and rounded to 4 places; for example 10 + 2 at Deger 4 gives 3.
            double totalmik = Math.Round((modulesEntities.Miktar + modulesEntities.MFMiktar) / donusum.Deger, 4);
            string sktsquantity = "";
            foreach (var item in sktList)
            {
                // A batch is taken whole while the total covers it; otherwise the rest is taken
                // from it and the walk stops. Example: a total of 10 over batches of 4 and 8
                // writes the first date with (4), then the second with (6).
                if (totalmik >= item.Bakiye)
                {
                    // A null date is written as null, and a comma goes before every entry but the
                    // first.
                    sktsquantity += $"{(sktsquantity != "" ? "," : "")}{item.Skt?.ToString("yyyy-MM-dd") ?? "null"}({item.Bakiye})";
                    totalmik -= item.Bakiye;
                }
                else
                {
                    sktsquantity += $"{(sktsquantity != "" ? "," : "")}{item.Skt?.ToString("yyyy-MM-dd") ?? "null"}({totalmik})";
                    // This sets the total to 0 so the check below ends the walk.
                    totalmik -= totalmik;
                }

                // With a zero total and a positive first batch, that batch is still written with
                // (0) before this stops the walk.
                if (totalmik <= 0) break;
            }
            // What no batch covers is written as undated, for example "null(2)", the whole quantity
            // when there is no batch at all.
            if (totalmik > 0 && sktsquantity != "") sktsquantity += $",null({totalmik})";
            modulesEntities.SonKulQuantities = !string.IsNullOrEmpty(sktsquantity) ? sktsquantity : $"null({totalmik})";
        }

        /// <summary>
        /// Fills SonKulQuantities only when the expiry option is on. The listed incoming type ids
        /// record the line's own expiry date and its quantity in the stock's default unit, and the
        /// listed outgoing type ids get a batch suggestion.
        /// </summary>
        public static async Task SktIslemHazirla<Tentity, Tentity2>(this Tentity modulesEntities, TokenInfo tokenInfo, TSqlContext dbcontext, Tentity befvaldetay = null, Tentity2 master = null
            ) where Tentity : TransactionDetailBase where Tentity2 : TransactionMasterBase
        {
            // Options are read through the cache first, and the master is loaded even when the
            // expiry option is off.
            var param = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

            // The master is needed only for IslemTipId; a caller that already holds it can pass it
            // and skip this read.
            if (master is null)
            {
                master = await dbcontext.FirstAsync<Tentity2>(new { Id = modulesEntities.MasterId });
            }
            if (param.SktKullanilsin)
            {
                if (master.IslemTipId == (long)IslemTipEnum.GirisSevkiyati || master.IslemTipId == (long)IslemTipEnum.AlisFaturasi || master.IslemTipId == (long)IslemTipEnum.AlisIrsaliyesi
                    || master.IslemTipId == (long)IslemTipEnum.GiderTipGirisSevkiyati)
                {
                    // Recorded in the stock's default unit, converted as CikisYaslandirmasktoneri does.
                    var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = modulesEntities.StockId });
                    // Deger converts from the line's unit to the stock's default unit.
                    var donusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { modulesEntities.StockId, modulesEntities.BirimId, ToBirimId = stock.VarsayilanBirimId });
                    // Example: no SonKulTar, Miktar 10, MFMiktar 2 and Deger 4 give null(3); a set
                    // date is written in yyyy-MM-dd form.
                    modulesEntities.SonKulQuantities = $"{(modulesEntities.SonKulTar == null ? "null" : modulesEntities.SonKulTar.Value.ToString("yyyy-MM-dd"))}({Math.Round((modulesEntities.Miktar + modulesEntities.MFMiktar) / donusum.Deger, 4)})";
                }

                if (master.IslemTipId == (long)IslemTipEnum.CikisSevkiyati || master.IslemTipId == (long)IslemTipEnum.SatisFaturasi || master.IslemTipId == (long)IslemTipEnum.SatisIrsaliyesi || master.IslemTipId == (long)IslemTipEnum.VardiyaKapanisi
                    || master.IslemTipId == (long)IslemTipEnum.GiderTipCikisSevkiyati)
                {
                    // befvaldetay is passed on so the quantities it recorded can be added back
                    // before the split.
                    await modulesEntities.CikisYaslandirmasktoneri(dbcontext, befvaldetay);
                }
            }
        }
    }
}
