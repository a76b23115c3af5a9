using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model;
using GalbeLor.Stock.Model.Entities;
using GalbeLor.Stock.Model.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalbeLor.Stock.Context
{
    public static partial class TransactionTSqlExecExtention
    {
        /// <summary>
        /// details and detailssofor may be null, which skips their rows, but tentity is read at
        /// once and must not be null. Its IrsaliyeId is read with .Value only inside blocks that
        /// already found rows or movements for the linked note, so a null IrsaliyeId throws there
        /// and not at entry. The result is the number ExecuteAsync returns for the whole batch.
        /// </summary>
        public static async Task<long> BeginTransactionTSqlExec<Tentity, Tentity2, Tentity3>(
            this Tentity tentity
            , List<Tentity2> details
            , List<Tentity3> detailssofor
            , TokenInfo tokenInfo
            , GalbeLorStockDatabaseContext dbcontext) 
            where Tentity : TransactionMasterBase 
            where Tentity2 : TransactionDetailBase
            where Tentity3 : TransactionMasterSoforBase
        {
            // This is the batch in the order it will be handed to ExecuteAsync. Every command that
            // uses @RMasterId or @RDetayId{n} has to sit after the command that declares that out
            // parameter, so commands are only ever appended, never inserted.
            List<TSqlExec> commands = new List<TSqlExec>();

            // Token fields are set on each object before its command is built from it, here and
            // for every item below, so the Item bound to the command already carries them.
            tentity.SetTokenForInsert(tokenInfo);

            // The header insert comes first because its generated key, published as RMasterId, is
            // what every later @RMasterId in this batch refers to.
            commands.Add(new TSqlExec()
            {
                Command = tentity.TakeInsertCommand(),
                Item = tentity,
                SqlOut = new TSqlOutParams()
                {
                    OutParamName = "RMasterId"
                }
            });

            // A null list skips this block, and an empty list adds nothing.
            if (detailssofor != null)
            {
                // These rows are queued straight after the header, before any reversal, detail or
                // balance command.
                foreach (var item in detailssofor)
                {
                    item.SetTokenForInsert(tokenInfo);

                    // Renaming @MasterId to @RMasterId binds the row to the key the header insert
                    // returns, not to whatever MasterId the object holds. No SqlOut is set, so no
                    // later command can refer to these rows.
                    commands.Add(new TSqlExec()
                    {
                        Command = item.TakeInsertCommand().Replace("@MasterId", "@RMasterId"),
                        Item = item,
                    });
                }
            }

            // Options are loaded once via OptionsOperationCache for this token and context. Every
            // later branch reads SktKullanilsin, IrsaliyelerCariHareketeIslenmesin,
            // KapaliFaturalarCariHareketeIslenmesin and MarkaRiskeGoreCariHareketKaydedilsin from
            // this one object.
            var options = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);


            // Purchase document. The movements of a purchase delivery note (IslemTipiId 3) that
            // this document replaces are reversed before the new lines are written.
            if (tentity.IslemTipId == 1)// alım ise
            {
                // This reads the stock movements stored for the linked note, matched on the note
                // id in IrsaliyeId and IslemTipiId 3. These rows alone decide whether the stock
                // reversal below happens and supply its amounts. The customer reversal further
                // down runs its own query and does not depend on this result.
                var cikanirsaliye = await dbcontext
                    .Listele<StockHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 3 }, tokenInfo);

                if (cikanirsaliye.Any()) // alım fatura öncesi irsaliye girilmiş ise çıkan irsaliye stok hareketleri fatura ile değiştirilecek
                {
                    // This is only a key carrier. Id is the delivery note id and IslemTipId 3
                    // matches IslemTipiId 3 in the query above, so the delete targets the note's
                    // movements and not this document's. Value throws if IrsaliyeId is null, which
                    // requires a linked note whenever rows were found.
                    var master = new TransactionMasterBase()
                    {
                        Id = tentity.IrsaliyeId.Value,
                        IslemTipId = 3,
                        Tarih = tentity.Tarih,
                    };

                    // The delete built from this model is queued before any balance command, so
                    // the batch removes the note's movement rows before it corrects the balances
                    // they fed.
                    ModelToStockHareket model = await master
                        .TransactionMasterToStockHareket();
                    model.SetTokenForInsert(tokenInfo);
                    // Only one delete command is queued for the note, however many rows
                    // cikanirsaliye holds.
                    commands.Add(new TSqlExec()
                    {
                        Command = model.TakeDeleteCommand(),
                        Item = model
                    });

                    // Balance deltas come from the note's stored rows and are converted with true.
                    // The new lines further down use the same conversion with false. Each returned
                    // ModelToStockBakiye becomes its own upsert command.
                    List<ModelToStockBakiye> bakiyes = await cikanirsaliye
                        .ToList()
                        .StockHareketToBakiye(true);

                    foreach (var bakiye in bakiyes)
                    {
                        bakiye.SetTokenForInsert(tokenInfo);
                        // This is an upsert on the key StockId, BirimId, DepoId, IsletmeId,
                        // FirmaId and SubeId: an existing row gets @Bakiye added, and a missing
                        // one is created holding @Bakiye. The delta is added with its sign, so a
                        // row at 40 given -15 ends at 25, and a missing row given -15 starts at
                        // -15.
                        commands.Add(new TSqlExec()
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
                            Item = bakiye,
                        });
                    }

                    // Expiry-date balances are touched only when SktKullanilsin is on. They are
                    // built row by row from cikanirsaliye, not from the bakiyes list above,
                    // because each row needs its own stock card and unit conversion.
                    if (options.SktKullanilsin)
                    {
                        foreach (var item in cikanirsaliye)
                        {
                            // This loads the stock card for its default unit. Each row costs two
                            // awaited lookups, one after the other. If the card is not found,
                            // reading VarsayilanBirimId throws.
                            var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = item.StockId });
                            // This is the conversion from the row's own unit BirimId to the card's
                            // default unit, passed on to the converter as returned.
                            var birimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = item.StockId, BirimId = item.BirimId, ToBirimId = stock.VarsayilanBirimId });
                            // VarsayilanBirimId.Value throws when the card has no default unit.
                            // The flag is true here, as for the plain balances of the same note
                            // rows.
                            List<ModelToStockBakiyeSkt> sktBakiyes = await StockHareketExtentions.StockHareketToBakiyeSktDonusum(item, stock.VarsayilanBirimId.Value, birimDonusum, true);
                            foreach (var bakiye in sktBakiyes)
                            {
                                bakiye.SetTokenForInsert(tokenInfo);
                                // This is the same upsert as the plain balance, with Skt added to
                                // the key. The Skt test is written into the SQL text per row: with
                                // a date it reads Skt = @Skt, and with null it reads Skt is null.
                                // An equality test against NULL never matches and would insert a
                                // fresh null row on every run. The delta is rounded to 4 places in
                                // both the update and the insert, so 2.123456 is applied as
                                // 2.1235.
                                commands.Add(new TSqlExec()
                                {
                                    Command = @$"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt {(bakiye.Skt.HasValue ? "= @Skt" : "is null")})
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
        Skt {(bakiye.Skt.HasValue ? "= @Skt" : "is null")}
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
                }

                //cari varsa cari bakiyeyi de cıkan irsaliyenin tersine cevir
                if (tentity.TipId == 1)
                {
                    // The customer movement of the delivery note (IslemTipiId 3) is reversed only
                    // when both options allow delivery notes and closed invoices on the account.
                    // Those options decide whether the note ever wrote a movement here.
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        if (options.IrsaliyelerCariHareketeIslenmesin == false && options.KapaliFaturalarCariHareketeIslenmesin == false)
                        {
                            // Every customer movement of the note is read (one per brand risk when
                            // split). None means the note wrote nothing to the account, and
                            // nothing is reversed.
                            foreach (var irshr in await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 3 }, tokenInfo))
                            {
                                // This rebuilds the note as a header from its stored customer
                                // movement. GenelToplam takes the stored Bakiye, so the reversal
                                // amount equals what was posted. TipId comes from the current
                                // document; RiskId is the movement's own and picks the balance
                                // bucket.
                                var irsaliyeMaster = new TransactionMasterBase
                                {
                                    Id = tentity.IrsaliyeId.Value,
                                    IslemTipId = 3,
                                    CariId = irshr.CariId,
                                    Tarih = irshr.Tarih,
                                    VadeTarih = irshr.VadeTarih,
                                    KisiId = irshr.KisiId,
                                    ProjeId = irshr.ProjeId,
                                    Onaylandi = irshr.Onaylandi,
                                    GenelToplam = irshr.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = irshr.RiskId
                                };
                                // This turns the rebuilt note header into the customer movement
                                // whose delete and balance deltas are queued next.
                                ModelToCustomerHareket cari = await irsaliyeMaster
                                    .TransactionMasterToCustomerHareket();
                                // A movement with CariId 0 or below, or with zero Bakiye after
                                // conversion, queues nothing: no delete and no balance change.
                                if (cari.CariId > 0 && cari.Bakiye != 0)
                                {
                                    cari.SetTokenForInsert(tokenInfo);
                                    // A delete is queued for each stored movement that passes the
                                    // guard. A note with two stored movements gets two deletes,
                                    // each built from its own rebuilt header.
                                    commands.Add(new TSqlExec
                                    {
                                        Command = cari.TakeDeleteCommand(),
                                        Item = cari
                                    });

                                    // Balance deltas for the rebuilt movement are converted with
                                    // true, like the note's stock balances.
                                    var customerBakiyes = await cari.CustomerHareketToBakiye(true);
                                    foreach (var item in customerBakiyes)
                                    {
                                        item.SetTokenForInsert(tokenInfo);
                                        // This is the customer balance upsert keyed by CariId,
                                        // IsletmeId, FirmaId, SubeId and RiskId. @Bakiye is added
                                        // with its sign, and a RiskId with no balance row yet gets
                                        // a new row holding only this delta, e.g. -300.
                                        commands.Add(new TSqlExec()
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
                                            Item = item

                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Outside the delivery-note types, the reversal for an invoice depends
                        // only on KapaliFaturalarCariHareketeIslenmesin.
                        // IrsaliyelerCariHareketeIslenmesin is not read on this path.
                        if (options.KapaliFaturalarCariHareketeIslenmesin == false)
                        {
                            // This reads the same customer movements of the purchase note. None
                            // skips the reversal.
                            foreach (var irshr in await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 3 }, tokenInfo))
                            {
                                // The header is rebuilt the same way as in the branch above: the
                                // stored Bakiye goes unchanged into GenelToplam, and the dates and
                                // RiskId come from the movement.
                                var irsaliyeMaster = new TransactionMasterBase
                                {
                                    Id = tentity.IrsaliyeId.Value,
                                    IslemTipId = 3,
                                    CariId = irshr.CariId,
                                    Tarih = irshr.Tarih,
                                    VadeTarih = irshr.VadeTarih,
                                    KisiId = irshr.KisiId,
                                    ProjeId = irshr.ProjeId,
                                    Onaylandi = irshr.Onaylandi,
                                    GenelToplam = irshr.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = irshr.RiskId
                                };
                                ModelToCustomerHareket cari = await irsaliyeMaster
                                    .TransactionMasterToCustomerHareket();
                                // A customer and a nonzero amount are required again before
                                // anything is queued.
                                if (cari.CariId > 0 && cari.Bakiye != 0)
                                {
                                    cari.SetTokenForInsert(tokenInfo);
                                    // The delete goes first and the balance upserts after, in the
                                    // same order the other reversal paths use.
                                    commands.Add(new TSqlExec
                                    {
                                        Command = cari.TakeDeleteCommand(),
                                        Item = cari
                                    });

                                    // The deltas are converted with true, as for every reversal in
                                    // this method.
                                    var customerBakiyes = await cari.CustomerHareketToBakiye(true);
                                    foreach (var item in customerBakiyes)
                                    {
                                        item.SetTokenForInsert(tokenInfo);
                                        // This is the same customer balance upsert, and its delta
                                        // comes from the note's stored amount.
                                        commands.Add(new TSqlExec()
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
                                            Item = item

                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // For a TipId other than 1 the closed-invoice option is never read.
                    // Delivery-note types look only at IrsaliyelerCariHareketeIslenmesin, and all
                    // other types fall to the path further down that checks no option.
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        // When this option is on, the note's customer movements are left as they
                        // are.
                        if (options.IrsaliyelerCariHareketeIslenmesin == false)
                        {
                            // Purchase note, IslemTipiId 3. No movement skips the reversal.
                            foreach (var irshr in await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 3 }, tokenInfo))
                            {
                                // This is the same rebuild as the invoice path. Amount and dates
                                // come from the stored movement, RiskId too, and TipId comes from
                                // this document.
                                var irsaliyeMaster = new TransactionMasterBase
                                {
                                    Id = tentity.IrsaliyeId.Value,
                                    IslemTipId = 3,
                                    CariId = irshr.CariId,
                                    Tarih = irshr.Tarih,
                                    VadeTarih = irshr.VadeTarih,
                                    KisiId = irshr.KisiId,
                                    ProjeId = irshr.ProjeId,
                                    Onaylandi = irshr.Onaylandi,
                                    GenelToplam = irshr.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = irshr.RiskId
                                };
                                // The conversion receives the same fields as on the invoice path,
                                // with TipId taken from this document rather than from the note.
                                ModelToCustomerHareket cari = await irsaliyeMaster
                                    .TransactionMasterToCustomerHareket();
                                if (cari.CariId > 0 && cari.Bakiye != 0)
                                {
                                    cari.SetTokenForInsert(tokenInfo);
                                    // This is queued after the stock-side commands of this branch,
                                    // so the batch removes the note's stock rows before its
                                    // customer rows.
                                    commands.Add(new TSqlExec
                                    {
                                        Command = cari.TakeDeleteCommand(),
                                        Item = cari
                                    });

                                    // The deltas from the rebuilt movement are converted with
                                    // true, and each becomes its own upsert.
                                    var customerBakiyes = await cari.CustomerHareketToBakiye(true);
                                    foreach (var item in customerBakiyes)
                                    {
                                        item.SetTokenForInsert(tokenInfo);
                                        commands.Add(new TSqlExec()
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
                                            Item = item

                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // This path reverses without checking any option. It reads every customer
                        // movement of the note, and none skips the reversal.
                        foreach (var irshr in await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 3 }, tokenInfo))
                        {
                            // This is the same rebuild as on the option-gated paths, and the
                            // purchase side passes the stored Bakiye unchanged.
                            var irsaliyeMaster = new TransactionMasterBase
                            {
                                Id = tentity.IrsaliyeId.Value,
                                IslemTipId = 3,
                                CariId = irshr.CariId,
                                Tarih = irshr.Tarih,
                                VadeTarih = irshr.VadeTarih,
                                KisiId = irshr.KisiId,
                                ProjeId = irshr.ProjeId,
                                Onaylandi = irshr.Onaylandi,
                                GenelToplam = irshr.Bakiye,
                                TipId = tentity.TipId,
                                RiskId = irshr.RiskId
                            };
                            ModelToCustomerHareket cari = await irsaliyeMaster
                                .TransactionMasterToCustomerHareket();
                            // This guard is the only check on this path, so any movement with a
                            // customer and a nonzero amount is reversed.
                            if (cari.CariId > 0 && cari.Bakiye != 0)
                            {
                                cari.SetTokenForInsert(tokenInfo);
                                commands.Add(new TSqlExec
                                {
                                    Command = cari.TakeDeleteCommand(),
                                    Item = cari
                                });

                                var customerBakiyes = await cari.CustomerHareketToBakiye(true);
                                foreach (var item in customerBakiyes)
                                {
                                    item.SetTokenForInsert(tokenInfo);
                                    // This is the customer balance upsert for the reversal. The
                                    // delta, not a fixed value, decides whether the balance rises
                                    // or falls.
                                    commands.Add(new TSqlExec()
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
                                        Item = item

                                    });
                                }
                            }
                        }
                    }
                }
            }
            else if (tentity.IslemTipId == 2) // satış ise
            {
                // Sales document. It mirrors the purchase branch, but uses sales delivery notes
                // (IslemTipiId 4 and IslemTipId 4) throughout.
                var cikanirsaliye = await dbcontext
                   .Listele<StockHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 4 }, tokenInfo);

                if (cikanirsaliye.Any()) // satış fatura öncesi irsaliye girilmiş ise çıkan irsaliye stok hareketleri fatura ile değiştirilecek
                {
                    // This is a key carrier for the delete. IslemTipId 4 matches IslemTipiId 4
                    // above. Value throws if IrsaliyeId is null.
                    var master = new TransactionMasterBase()
                    {
                        Id = tentity.IrsaliyeId.Value,
                        IslemTipId = 4,
                        Tarih = tentity.Tarih,
                    };

                    // This queues the delete for the sales note's movements ahead of the balance
                    // commands, as in the purchase branch.
                    ModelToStockHareket model = await master
                        .TransactionMasterToStockHareket();
                    model.SetTokenForInsert(tokenInfo);
                    // One delete is queued per note, however many rows were read.
                    commands.Add(new TSqlExec()
                    {
                        Command = model.TakeDeleteCommand(),
                        Item = model
                    });

                    // The deltas come from the note's stored rows and are converted with true, as
                    // on the purchase side.
                    List<ModelToStockBakiye> bakiyes = await cikanirsaliye
                        .ToList()
                        .StockHareketToBakiye(true);

                    foreach (var bakiye in bakiyes)
                    {
                        bakiye.SetTokenForInsert(tokenInfo);
                        // This is the same stock balance upsert. The sign of each delta comes from
                        // the conversion, not from this SQL.
                        commands.Add(new TSqlExec()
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
                            Item = bakiye
                        });
                    }

                    // Expiry balances for the sales note follow the same rules as on the purchase
                    // side.
                    if (options.SktKullanilsin)
                    {
                        foreach (var item in cikanirsaliye)
                        {
                            // Each note row costs two awaited lookups, and a missing stock card
                            // throws when its default unit is read.
                            var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = item.StockId });
                            var birimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = item.StockId, BirimId = item.BirimId, ToBirimId = stock.VarsayilanBirimId });
                            // The card's default unit must be set, since .Value throws otherwise.
                            // The flag is true, as for this note's plain balances.
                            List<ModelToStockBakiyeSkt> sktBakiyes = await StockHareketExtentions.StockHareketToBakiyeSktDonusum(item, stock.VarsayilanBirimId.Value, birimDonusum, true);
                            foreach (var bakiye in sktBakiyes)
                            {
                                bakiye.SetTokenForInsert(tokenInfo);
                                // Skt = @Skt or Skt is null is chosen per row when the text is
                                // built, so dated and undated rows get different command texts.
                                // ROUND(@Bakiye,4) applies in both the update and the insert.
                                commands.Add(new TSqlExec()
                                {
                                    Command = @$"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt {(bakiye.Skt.HasValue ? "= @Skt" : "is null")})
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
        Skt {(bakiye.Skt.HasValue ? "= @Skt" : "is null")}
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
                }

                //cari varsa cari bakiyeyi de cıkan irsaliyenin tersine cevir
                if (tentity.TipId == 1)
                {
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        // The same two options as on the purchase side must both be false before
                        // the sales note's customer movements are touched.
                        if (options.IrsaliyelerCariHareketeIslenmesin == false && options.KapaliFaturalarCariHareketeIslenmesin == false)
                        {
                            // Sales note, IslemTipiId 4. No movement skips the reversal.
                            foreach (var irshr in await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 4 }, tokenInfo))
                            {
                                // GenelToplam takes the negated stored Bakiye here, while the
                                // purchase paths pass it unchanged. A stored Bakiye of 250 is
                                // rebuilt as -250 for a sales note and as 250 for a purchase note.
                                // Apart from IslemTipId 4, this sign is the only difference
                                // between the two rebuilds.
                                var irsaliyeMaster = new TransactionMasterBase
                                {
                                    Id = tentity.IrsaliyeId.Value,
                                    IslemTipId = 4,
                                    CariId = irshr.CariId,
                                    Tarih = irshr.Tarih,
                                    VadeTarih = irshr.VadeTarih,
                                    KisiId = irshr.KisiId,
                                    ProjeId = irshr.ProjeId,
                                    Onaylandi = irshr.Onaylandi,
                                    GenelToplam = -irshr.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = irshr.RiskId
                                };
                                ModelToCustomerHareket cari = await irsaliyeMaster
                                    .TransactionMasterToCustomerHareket();
                                // With no customer, or with zero Bakiye after conversion, the
                                // movement is left alone.
                                if (cari.CariId > 0 && cari.Bakiye != 0)
                                {
                                    cari.SetTokenForInsert(tokenInfo);
                                    // A delete is queued for each movement, followed by that
                                    // movement's own balance upserts.
                                    commands.Add(new TSqlExec
                                    {
                                        Command = cari.TakeDeleteCommand(),
                                        Item = cari
                                    });

                                    // The deltas are computed from the rebuilt movement with its
                                    // negated amount, using true as every reversal does.
                                    var customerBakiyes = await cari.CustomerHareketToBakiye(true);
                                    foreach (var item in customerBakiyes)
                                    {
                                        item.SetTokenForInsert(tokenInfo);
                                        // This is the same customer balance upsert, keyed on
                                        // CariId, IsletmeId, FirmaId, SubeId and RiskId.
                                        commands.Add(new TSqlExec()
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
                                            Item = item

                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // For a sales invoice outside the delivery-note types, only
                        // KapaliFaturalarCariHareketeIslenmesin gates the reversal.
                        if (options.KapaliFaturalarCariHareketeIslenmesin == false)
                        {
                            // This reads every customer movement of the sales note. None skips
                            // the reversal.
                            foreach (var irshr in await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 4 }, tokenInfo))
                            {
                                // The stored Bakiye is negated again, so this path and the one
                                // above hand the conversion the same value for a given movement.
                                var irsaliyeMaster = new TransactionMasterBase
                                {
                                    Id = tentity.IrsaliyeId.Value,
                                    IslemTipId = 4,
                                    CariId = irshr.CariId,
                                    Tarih = irshr.Tarih,
                                    VadeTarih = irshr.VadeTarih,
                                    KisiId = irshr.KisiId,
                                    ProjeId = irshr.ProjeId,
                                    Onaylandi = irshr.Onaylandi,
                                    GenelToplam = -irshr.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = irshr.RiskId
                                };
                                ModelToCustomerHareket cari = await irsaliyeMaster
                                    .TransactionMasterToCustomerHareket();
                                if (cari.CariId > 0 && cari.Bakiye != 0)
                                {
                                    cari.SetTokenForInsert(tokenInfo);
                                    commands.Add(new TSqlExec
                                    {
                                        Command = cari.TakeDeleteCommand(),
                                        Item = cari
                                    });

                                    // These are the reversal deltas, converted with true as above.
                                    var customerBakiyes = await cari.CustomerHareketToBakiye(true);
                                    foreach (var item in customerBakiyes)
                                    {
                                        item.SetTokenForInsert(tokenInfo);
                                        commands.Add(new TSqlExec()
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
                                            Item = item

                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // This handles a sales document with a TipId other than 1. Delivery-note types
                    // check IrsaliyelerCariHareketeIslenmesin, and any other type is reversed
                    // without an option check.
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        if (options.IrsaliyelerCariHareketeIslenmesin == false)
                        {
                            // Sales note, IslemTipiId 4. No movement skips the reversal.
                            foreach (var irshr in await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 4 }, tokenInfo))
                            {
                                // The header is rebuilt from the stored movement with its Bakiye
                                // negated and IslemTipId 4.
                                var irsaliyeMaster = new TransactionMasterBase
                                {
                                    Id = tentity.IrsaliyeId.Value,
                                    IslemTipId = 4,
                                    CariId = irshr.CariId,
                                    Tarih = irshr.Tarih,
                                    VadeTarih = irshr.VadeTarih,
                                    KisiId = irshr.KisiId,
                                    ProjeId = irshr.ProjeId,
                                    Onaylandi = irshr.Onaylandi,
                                    GenelToplam = -irshr.Bakiye,
                                    TipId = tentity.TipId,
                                    RiskId = irshr.RiskId
                                };
                                ModelToCustomerHareket cari = await irsaliyeMaster
                                    .TransactionMasterToCustomerHareket();
                                // This uses the same customer and nonzero-amount guard as every
                                // other reversal.
                                if (cari.CariId > 0 && cari.Bakiye != 0)
                                {
                                    cari.SetTokenForInsert(tokenInfo);
                                    commands.Add(new TSqlExec
                                    {
                                        Command = cari.TakeDeleteCommand(),
                                        Item = cari
                                    });

                                    var customerBakiyes = await cari.CustomerHareketToBakiye(true);
                                    foreach (var item in customerBakiyes)
                                    {
                                        item.SetTokenForInsert(tokenInfo);
                                        commands.Add(new TSqlExec()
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
                                            Item = item

                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // This path reverses without checking any option. No movement skips the
                        // reversal.
                        foreach (var irshr in await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.IrsaliyeId, IslemTipiId = 4 }, tokenInfo))
                        {
                            // This is the same negated rebuild, and no option is consulted before
                            // it.
                            var irsaliyeMaster = new TransactionMasterBase
                            {
                                Id = tentity.IrsaliyeId.Value,
                                IslemTipId = 4,
                                CariId = irshr.CariId,
                                Tarih = irshr.Tarih,
                                VadeTarih = irshr.VadeTarih,
                                KisiId = irshr.KisiId,
                                ProjeId = irshr.ProjeId,
                                Onaylandi = irshr.Onaylandi,
                                GenelToplam = -irshr.Bakiye,
                                TipId = tentity.TipId,
                                RiskId = irshr.RiskId
                            };
                            ModelToCustomerHareket cari = await irsaliyeMaster
                                .TransactionMasterToCustomerHareket();
                            // This guard is the only filter on this path.
                            if (cari.CariId > 0 && cari.Bakiye != 0)
                            {
                                cari.SetTokenForInsert(tokenInfo);
                                commands.Add(new TSqlExec
                                {
                                    Command = cari.TakeDeleteCommand(),
                                    Item = cari
                                });

                                // The deltas are converted with true, and each gets its own upsert
                                // command.
                                var customerBakiyes = await cari.CustomerHareketToBakiye(true);
                                foreach (var item in customerBakiyes)
                                {
                                    item.SetTokenForInsert(tokenInfo);
                                    commands.Add(new TSqlExec()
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
                                        Item = item

                                    });
                                }
                            }
                        }
                    }
                }
            }

            // This collects the movements built for the new lines, so stock balances, expiry
            // balances and brand totals below all come from exactly the rows this call inserts.
            List<StockHareket> harekets = new List<StockHareket>();
            // Null details skip the loop. harekets then stays empty, and no stock or expiry
            // balance is written for this document.
            if (details != null)
            {
                // This is the detail's position within this call, and it names each detail's out
                // parameter. The first detail publishes RDetayId0, the second RDetayId1, and so
                // on.
                int detayindex = 0;
                foreach (Tentity2 item in details)
                {
                    item.SetTokenForInsert(tokenInfo);
                    // The detail insert is bound to the header through @RMasterId. SqlOut
                    // publishes the detail's own new key under the name for this index.
                    commands.Add(new TSqlExec()
                    {
                        Command = item.TakeInsertCommand().Replace("@MasterId", "@RMasterId"),
                        Item = item,
                        SqlOut = new TSqlOutParams()
                        {
                            OutParamName = $"RDetayId{detayindex}"
                        }
                    });


                    //stok hareketleri için başlık
                    StockHareket stockHareket = await item.TransactionMasterDetayToStockHareket(tentity);
                    // The movement's IslemTipiId is overwritten with the header's IslemTipId after
                    // conversion, whatever the converter put there.
                    stockHareket.IslemTipiId = tentity.IslemTipId;
                    stockHareket.SetTokenForInsert(tokenInfo);
                    // The movement is linked to keys made earlier in the batch. For the third
                    // detail (index 2), @IslemDetayId becomes @RDetayId2 and @IslemId becomes
                    // @RMasterId. It must stay after its own detail insert, which declares
                    // RDetayId2. @IslemId is not part of @IslemDetayId, so the two replacements
                    // never overlap.
                    commands.Add(new TSqlExec()
                    {
                        Command = stockHareket.TakeInsertCommand().Replace("@IslemDetayId", $"@RDetayId{detayindex}").Replace("@IslemId", "@RMasterId"),
                        Item = stockHareket
                    });

                    // Movements are kept in insertion order, one per detail, and the expiry and
                    // brand loops below walk this list.
                    harekets.Add(stockHareket);

                    // The index is advanced only after both commands have used it, so a detail and
                    // its movement always share one name.
                    detayindex += 1;
                }

            }

            // Stock and expiry balances for the new lines are queued only when at least one
            // movement was built. The customer part below runs either way.
            if (harekets.Count>0)
            {
                // ToList copies the list before conversion. false is the flag for the document's
                // own movements, against true for the reversals above.
                List<ModelToStockBakiye> bakiyes = await harekets.ToList()
                    .StockHareketToBakiye(false);
                foreach (var bakiye in bakiyes)
                {
                    bakiye.SetTokenForInsert(tokenInfo);
                    // This is the same stock balance upsert as in the reversal. If a reversal
                    // above touched the same key, both commands add to one row in turn, so the row
                    // ends at its old value plus both deltas.
                    commands.Add(new TSqlExec()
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
                        Item = bakiye
                    });
                }

                // Expiry balances for the new lines fall under the same SktKullanilsin switch as
                // the reversals.
                if (options.SktKullanilsin)
                {
                    foreach (var item in harekets)
                    {
                        // Each movement costs two awaited lookups, one after the other, and lines
                        // of the same stock repeat the card lookup.
                        var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = item.StockId });
                        var birimDonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = item.StockId, BirimId = item.BirimId, ToBirimId = stock.VarsayilanBirimId });
                        // The flag is false, matching the plain balance conversion of these
                        // movements. VarsayilanBirimId.Value throws when the card has no default
                        // unit.
                        List<ModelToStockBakiyeSkt> sktBakiyes = await StockHareketExtentions.StockHareketToBakiyeSktDonusum(item, stock.VarsayilanBirimId.Value, birimDonusum, false);
                        foreach (var bakiye in sktBakiyes)
                        {
                            bakiye.SetTokenForInsert(tokenInfo);
                            // Dated and undated expiry rows get different command texts through
                            // the Skt clause, and the delta is rounded to 4 places in both the
                            // update and the insert.
                            commands.Add(new TSqlExec()
                            {
                                Command = @$"if exists (select Id from TblStockBakiyeSkt 
			where 
				StockId = @StockId AND
				BirimId = @BirimId AND
				DepoId = @DepoId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
                Skt {(bakiye.Skt.HasValue ? "= @Skt" : "is null")})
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
        Skt {(bakiye.Skt.HasValue ? "= @Skt" : "is null")}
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

            }
            //OnayBakimi geldi ise satış tarafı cari bakiye beklemede kalsın diye cari bakiyeye yazılmıyor
            if (tentity.Onaylandi)
            {
                // This runs only for an approved header (Onaylandi true); otherwise the document
                // gets no customer movement or balance, though its stock side and any reversal are
                // still queued. Types 3 and 4 need IrsaliyelerCariHareketeIslenmesin false, and an
                // invoice among them also needs KapaliFaturalarCariHareketeIslenmesin false. Other
                // types check only the latter, and only for an invoice. Every allowed path then
                // posts either per brand or as one movement.
                if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)//IsTipi 3 satıcı/ 4 alıcı
                {
                    if (options.IrsaliyelerCariHareketeIslenmesin == false)
                    {
                        if (tentity.TipId == 1)// fatura ise
                        {
                            if (options.KapaliFaturalarCariHareketeIslenmesin == false)
                            {

                                // In brand mode, one customer movement is written per brand found
                                // on the new lines, instead of one for the whole document.
                                if (options.MarkaRiskeGoreCariHareketKaydedilsin)
                                {
                                    //envanter hareketlerini grupla
                                    List<VwStockHareketInfo> brandLines = new List<VwStockHareketInfo>();
                                    // With no movements this list stays empty, no group forms and
                                    // nothing reaches the customer, whereas the single-movement
                                    // branch could still post the header.
                                    foreach (var item in harekets)
                                    {
                                        VwStockHareketInfo brandLine = new VwStockHareketInfo();
                                        // This is one stock card lookup per movement, repeated for
                                        // lines of the same stock. A missing card throws when
                                        // MarkaId is read.
                                        var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = item.StockId });
                                        brandLine.MarkaId = stockMaster.MarkaId;
                                        brandLine.Tutar = item.Tutar;
                                        brandLines.Add(brandLine);
                                    }

                                    // This sums Tutar per MarkaId. Lines of brand 7 for 100 and 50
                                    // and of brand 9 for 30 give two groups: 7 with 150 and 9 with
                                    // 30. The totals come from line amounts only and are never
                                    // compared with the header's GenelToplam.
                                    var gruplar =
                                    brandLines.GroupBy(x => new { x.MarkaId }, (key, group) => new { key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) })
                                   .ToList();

                                    //bu bilgiyi cari hareketleri oluşturmak icin kullan
                                    List<TransactionMasterBase> brandMasters = new List<TransactionMasterBase>();
                                    foreach (var item in gruplar)
                                    {
                                        // This carries only the brand's RiskId. It goes into a
                                        // one-item transactionDetailBases list so the loop below
                                        // can read it back with First().
                                        TransactionDetailBase det = new TransactionDetailBase();

                                        // This is a copy of the header with GenelToplam replaced
                                        // by the brand total. Id stays the header's, so all brand
                                        // movements refer to the same document, and RiskId also
                                        // stays the header's.
                                        TransactionMasterBase brandMaster = new TransactionMasterBase
                                        {
                                            IslemTipId = tentity.IslemTipId,
                                            TipId = tentity.TipId,
                                            Id = tentity.Id,
                                            CariId = tentity.CariId,
                                            Tarih = tentity.Tarih,
                                            VadeTarih = tentity.VadeTarih,
                                            KisiId = tentity.KisiId,
                                            ProjeId = tentity.ProjeId,
                                            Onaylandi = tentity.Onaylandi,
                                            EntegreSeri = tentity.EntegreSeri,
                                            EntegreNo = tentity.EntegreNo,
                                            GenelToplam = item.GenelToplam,
                                            RiskId = tentity.RiskId,
                                            transactionDetailBases = new List<TransactionDetailBase>()
                                        };

                                        // The first StockRiskMarka row for the brand supplies the
                                        // risk. A brand without one falls back to RiskId 0, so two
                                        // unmapped brands give two movements that both add to the
                                        // risk 0 balance.
                                        var riskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = item.MarkaId });
                                        if (riskMarka != null)
                                            det.RiskId = riskMarka.RiskId;
                                        else
                                            det.RiskId = 0;

                                        brandMaster.transactionDetailBases.Add(det);
                                        brandMasters.Add(brandMaster);
                                    }

                                    foreach (var item in brandMasters)
                                    {
                                        // The detail's brand RiskId is passed as the argument,
                                        // while brandMaster.RiskId still holds the header's value.
                                        // transactionDetailBases holds exactly one item here, so
                                        // First() cannot fail.
                                        var customerHareket = await item
                                        .TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                                        //Stok kart miktardan dolayi ayrıca irsaliye gerekmeyeceğinden buraya eklendi
                                        //cari hareketlerin olusması 
                                        if (customerHareket.CariId > 0 && customerHareket.Bakiye != 0)
                                        {
                                            // A brand movement without a customer or with zero
                                            // Bakiye is dropped without any command.
                                            customerHareket.SetTokenForInsert(tokenInfo);
                                            // @IslemId is renamed to @RMasterId so each brand
                                            // movement is tied to the header inserted first in
                                            // this batch.
                                            commands.Add(new TSqlExec
                                            {
                                                Command = customerHareket.TakeInsertCommand().Replace("@IslemId", "@RMasterId"),
                                                Item = customerHareket
                                            });
                                            // false is used for new postings, against true in the
                                            // reversals.
                                            var customerBakiyes = await customerHareket.CustomerHareketToBakiye(false);
                                            foreach (var itm in customerBakiyes)
                                            {
                                                itm.SetTokenForInsert(tokenInfo);
                                                // This is the customer balance upsert on CariId,
                                                // IsletmeId, FirmaId, SubeId and RiskId. In brand
                                                // mode each brand's delta lands in its own RiskId
                                                // row.
                                                commands.Add(new TSqlExec()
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
                                                    Item = itm

                                                });
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    // This is the single posting: the header itself is converted,
                                    // with no grouping and no extra lookups.
                                    var customerHareket = await tentity
                                        .TransactionMasterToCustomerHareket();
                                    //Stok kart miktardan dolayi ayrıca irsaliye gerekmeyeceğinden buraya eklendi
                                    //cari hareketlerin olusması 
                                    if (customerHareket.CariId > 0 && customerHareket.Bakiye != 0)
                                    {
                                        customerHareket.SetTokenForInsert(tokenInfo);
                                        // The movement is bound to the header's new key via
                                        // @RMasterId, like the brand movements.
                                        commands.Add(new TSqlExec
                                        {
                                            Command = customerHareket.TakeInsertCommand().Replace("@IslemId", "@RMasterId"),
                                            Item = customerHareket
                                        });
                                        // These are the deltas for a new posting, converted with
                                        // false.
                                        var customerBakiyes = await customerHareket.CustomerHareketToBakiye(false);
                                        foreach (var item in customerBakiyes)
                                        {
                                            item.SetTokenForInsert(tokenInfo);
                                            // This is the same customer balance upsert, and each
                                            // row the conversion returns is applied separately.
                                            commands.Add(new TSqlExec()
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
                                                Item = item

                                            });
                                        }
                                    }

                                }


                            }
                        }
                        else
                        {
                            // A delivery-note type that is not an invoice posts without the
                            // closed-invoice check, in brand or single mode.
                            if (options.MarkaRiskeGoreCariHareketKaydedilsin)
                            {
                                //envanter hareketlerini grupla
                                List<VwStockHareketInfo> brandLines = new List<VwStockHareketInfo>();
                                // The lookups per movement work as in the invoice branch, and an
                                // empty harekets means no brand movement at all.
                                foreach (var item in harekets)
                                {
                                    VwStockHareketInfo brandLine = new VwStockHareketInfo();
                                    var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = item.StockId });
                                    brandLine.MarkaId = stockMaster.MarkaId;
                                    brandLine.Tutar = item.Tutar;
                                    brandLines.Add(brandLine);
                                }

                                // Tutar is summed per MarkaId, and each group becomes one customer
                                // movement.
                                var gruplar =
                                brandLines.GroupBy(x => new { x.MarkaId }, (key, group) => new { key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) })
                               .ToList();

                                //bu bilgiyi cari hareketleri oluşturmak icin kullan
                                List<TransactionMasterBase> brandMasters = new List<TransactionMasterBase>();
                                foreach (var item in gruplar)
                                {
                                    TransactionDetailBase det = new TransactionDetailBase();

                                    // This header copy carries the brand total in GenelToplam, and
                                    // all other copied fields come from the document.
                                    TransactionMasterBase brandMaster = new TransactionMasterBase
                                    {
                                        IslemTipId = tentity.IslemTipId,
                                        TipId = tentity.TipId,
                                        Id = tentity.Id,
                                        CariId = tentity.CariId,
                                        Tarih = tentity.Tarih,
                                        VadeTarih = tentity.VadeTarih,
                                        KisiId = tentity.KisiId,
                                        ProjeId = tentity.ProjeId,
                                        Onaylandi = tentity.Onaylandi,
                                        EntegreSeri = tentity.EntegreSeri,
                                        EntegreNo = tentity.EntegreNo,
                                        GenelToplam = item.GenelToplam,
                                        RiskId = tentity.RiskId,
                                        transactionDetailBases = new List<TransactionDetailBase>()
                                    };

                                    // The risk is looked up per brand, with a fallback to RiskId
                                    // 0.
                                    var riskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = item.MarkaId });
                                    if (riskMarka != null)
                                        det.RiskId = riskMarka.RiskId;
                                    else
                                        det.RiskId = 0;

                                    brandMaster.transactionDetailBases.Add(det);
                                    brandMasters.Add(brandMaster);
                                }

                                foreach (var item in brandMasters)
                                {
                                    // The conversion receives the brand's RiskId explicitly.
                                    var customerHareket = await item
                                    .TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                                    //Stok kart miktardan dolayi ayrıca irsaliye gerekmeyeceğinden buraya eklendi
                                    //cari hareketlerin olusması 
                                    if (customerHareket.CariId > 0 && customerHareket.Bakiye != 0)
                                    {
                                        customerHareket.SetTokenForInsert(tokenInfo);
                                        // The movement is linked to the new header through
                                        // @RMasterId.
                                        commands.Add(new TSqlExec
                                        {
                                            Command = customerHareket.TakeInsertCommand().Replace("@IslemId", "@RMasterId"),
                                            Item = customerHareket
                                        });
                                        var customerBakiyes = await customerHareket.CustomerHareketToBakiye(false);
                                        foreach (var itm in customerBakiyes)
                                        {
                                            itm.SetTokenForInsert(tokenInfo);
                                            // Each brand's delta is added to its own customer
                                            // balance row.
                                            commands.Add(new TSqlExec()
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
                                                Item = itm

                                            });
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // This is the whole-document posting for a delivery-note type that
                                // is not an invoice.
                                var customerHareket = await tentity
                                    .TransactionMasterToCustomerHareket();
                                //Stok kart miktardan dolayi ayrıca irsaliye gerekmeyeceğinden buraya eklendi
                                //cari hareketlerin olusması 
                                if (customerHareket.CariId > 0 && customerHareket.Bakiye != 0)
                                {
                                    customerHareket.SetTokenForInsert(tokenInfo);
                                    // The movement is linked to the header via @RMasterId.
                                    commands.Add(new TSqlExec
                                    {
                                        Command = customerHareket.TakeInsertCommand().Replace("@IslemId", "@RMasterId"),
                                        Item = customerHareket
                                    });
                                    // These are the new-posting deltas, converted with false.
                                    var customerBakiyes = await customerHareket.CustomerHareketToBakiye(false);
                                    foreach (var item in customerBakiyes)
                                    {
                                        item.SetTokenForInsert(tokenInfo);
                                        commands.Add(new TSqlExec()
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
                                            Item = item

                                        });
                                    }
                                }

                            }

                        }

                    }

                }
                else
                {
                    // Types other than 3 and 4 arrive here. An invoice still needs
                    // KapaliFaturalarCariHareketeIslenmesin false, and
                    // IrsaliyelerCariHareketeIslenmesin is not read.
                    if (tentity.TipId == 1)// fatura ise
                    {
                        if (options.KapaliFaturalarCariHareketeIslenmesin == false)
                        {
                            // This is brand mode for invoices of these types.
                            if (options.MarkaRiskeGoreCariHareketKaydedilsin)
                            {
                                //envanter hareketlerini grupla
                                List<VwStockHareketInfo> brandLines = new List<VwStockHareketInfo>();
                                // Each line's stock card gives its brand, and a card that is not
                                // found throws when MarkaId is read.
                                foreach (var item in harekets)
                                {
                                    VwStockHareketInfo brandLine = new VwStockHareketInfo();
                                    var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = item.StockId });
                                    brandLine.MarkaId = stockMaster.MarkaId;
                                    brandLine.Tutar = item.Tutar;
                                    brandLines.Add(brandLine);
                                }

                                // These are the per-brand totals of line Tutar. A document whose
                                // lines all share one brand yields a single group.
                                var gruplar =
                                brandLines.GroupBy(x => new { x.MarkaId }, (key, group) => new { key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) })
                               .ToList();

                                //bu bilgiyi cari hareketleri oluşturmak icin kullan
                                List<TransactionMasterBase> brandMasters = new List<TransactionMasterBase>();
                                foreach (var item in gruplar)
                                {
                                    TransactionDetailBase det = new TransactionDetailBase();

                                    // This brand header copy holds the document's fields, with
                                    // GenelToplam set to the brand total.
                                    TransactionMasterBase brandMaster = new TransactionMasterBase
                                    {
                                        IslemTipId = tentity.IslemTipId,
                                        TipId = tentity.TipId,
                                        Id = tentity.Id,
                                        CariId = tentity.CariId,
                                        Tarih = tentity.Tarih,
                                        VadeTarih = tentity.VadeTarih,
                                        KisiId = tentity.KisiId,
                                        ProjeId = tentity.ProjeId,
                                        Onaylandi = tentity.Onaylandi,
                                        EntegreSeri = tentity.EntegreSeri,
                                        EntegreNo = tentity.EntegreNo,
                                        GenelToplam = item.GenelToplam,
                                        RiskId = tentity.RiskId,
                                        transactionDetailBases = new List<TransactionDetailBase>()
                                    };

                                    // The brand's risk comes from its first StockRiskMarka row, or
                                    // 0 if there is none.
                                    var riskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = item.MarkaId });
                                    if (riskMarka != null)
                                        det.RiskId = riskMarka.RiskId;
                                    else
                                        det.RiskId = 0;

                                    brandMaster.transactionDetailBases.Add(det);
                                    brandMasters.Add(brandMaster);
                                }

                                foreach (var item in brandMasters)
                                {
                                    //Stok kart miktardan dolayi ayrıca irsaliye gerekmeyeceğinden buraya eklendi
                                    //cari hareketlerin olusması 
                                    var customerHareket = await item
                                    .TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);


                                    // The movement is posted only with a customer and a nonzero
                                    // amount.
                                    if (customerHareket.CariId > 0 && customerHareket.Bakiye != 0)
                                    {
                                        customerHareket.SetTokenForInsert(tokenInfo);
                                        // The customer movement is bound to @RMasterId.
                                        commands.Add(new TSqlExec
                                        {
                                            Command = customerHareket.TakeInsertCommand().Replace("@IslemId", "@RMasterId"),
                                            Item = customerHareket
                                        });
                                        // The flag is false, as for all new postings.
                                        var customerBakiyes = await customerHareket.CustomerHareketToBakiye(false);
                                        foreach (var itm in customerBakiyes)
                                        {
                                            itm.SetTokenForInsert(tokenInfo);
                                            commands.Add(new TSqlExec()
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
                                                Item = itm

                                            });
                                        }
                                    }

                                }
                            }
                            else
                            {
                                //Stok kart miktardan dolayi ayrıca irsaliye gerekmeyeceğinden buraya eklendi
                                //cari hareketlerin olusması 
                                var customerHareket = await tentity
                                    .TransactionMasterToCustomerHareket();
                                // This is the whole-document invoice posting, skipped when there
                                // is no customer or the amount is zero.
                                if (customerHareket.CariId > 0 && customerHareket.Bakiye != 0)
                                {
                                    customerHareket.SetTokenForInsert(tokenInfo);
                                    commands.Add(new TSqlExec
                                    {
                                        Command = customerHareket.TakeInsertCommand().Replace("@IslemId", "@RMasterId"),
                                        Item = customerHareket
                                    });
                                    // These are the deltas of the new movement, converted with
                                    // false.
                                    var customerBakiyes = await customerHareket.CustomerHareketToBakiye(false);
                                    foreach (var item in customerBakiyes)
                                    {
                                        item.SetTokenForInsert(tokenInfo);
                                        commands.Add(new TSqlExec()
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
                                            Item = item

                                        });
                                    }
                                }

                            }
                        }

                    }
                    else
                    {
                        // Non-invoice documents of other types post without any gating option, and
                        // only the brand setting decides the shape.
                        if (options.MarkaRiskeGoreCariHareketKaydedilsin)
                        {
                            //envanter hareketlerini grupla
                            List<VwStockHareketInfo> brandLines = new List<VwStockHareketInfo>();
                            // The brand lookups work as in the other brand paths.
                            foreach (var item in harekets)
                            {
                                VwStockHareketInfo brandLine = new VwStockHareketInfo();
                                var stockMaster = await dbcontext.FirstAsync<StockMaster>(new { Id = item.StockId });
                                brandLine.MarkaId = stockMaster.MarkaId;
                                brandLine.Tutar = item.Tutar;
                                brandLines.Add(brandLine);
                            }

                            // The group totals by MarkaId feed one customer movement each.
                            var gruplar =
                            brandLines.GroupBy(x => new { x.MarkaId }, (key, group) => new { key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) })
                           .ToList();

                            //bu bilgiyi cari hareketleri oluşturmak icin kullan
                            List<TransactionMasterBase> brandMasters = new List<TransactionMasterBase>();
                            foreach (var item in gruplar)
                            {
                                TransactionDetailBase det = new TransactionDetailBase();

                                TransactionMasterBase brandMaster = new TransactionMasterBase
                                {
                                    IslemTipId = tentity.IslemTipId,
                                    TipId = tentity.TipId,
                                    Id = tentity.Id,
                                    CariId = tentity.CariId,
                                    Tarih = tentity.Tarih,
                                    VadeTarih = tentity.VadeTarih,
                                    KisiId = tentity.KisiId,
                                    ProjeId = tentity.ProjeId,
                                    Onaylandi = tentity.Onaylandi,
                                    EntegreSeri = tentity.EntegreSeri,
                                    EntegreNo = tentity.EntegreNo,
                                    GenelToplam = item.GenelToplam,
                                    RiskId = tentity.RiskId,
                                    transactionDetailBases = new List<TransactionDetailBase>()
                                };

                                // The risk is found per brand, falling back to 0.
                                var riskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = item.MarkaId });
                                if (riskMarka != null)
                                    det.RiskId = riskMarka.RiskId;
                                else
                                    det.RiskId = 0;

                                brandMaster.transactionDetailBases.Add(det);
                                brandMasters.Add(brandMaster);
                            }

                            foreach (var item in brandMasters)
                            {
                                //Stok kart miktardan dolayi ayrıca irsaliye gerekmeyeceğinden buraya eklendi
                                //cari hareketlerin olusması 
                                var customerHareket = await item
                                .TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                                // A customer and a nonzero amount are required.
                                if (customerHareket.CariId > 0 && customerHareket.Bakiye != 0)
                                {
                                    customerHareket.SetTokenForInsert(tokenInfo);
                                    // The movement is linked to the header's new key.
                                    commands.Add(new TSqlExec
                                    {
                                        Command = customerHareket.TakeInsertCommand().Replace("@IslemId", "@RMasterId"),
                                        Item = customerHareket
                                    });
                                    var customerBakiyes = await customerHareket.CustomerHareketToBakiye(false);
                                    foreach (var itm in customerBakiyes)
                                    {
                                        itm.SetTokenForInsert(tokenInfo);
                                        // The brand delta is added to its RiskId balance row.
                                        commands.Add(new TSqlExec()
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
                                            Item = itm

                                        });
                                    }
                                }

                            }

                        }
                        else
                        {
                            //Stok kart miktardan dolayi ayrıca irsaliye gerekmeyeceğinden buraya eklendi
                            //cari hareketlerin olusması 
                            var customerHareket = await tentity
                                .TransactionMasterToCustomerHareket();
                            // This writes a single movement for the whole document, and nothing is
                            // queued without a customer or with a zero amount.
                            if (customerHareket.CariId > 0 && customerHareket.Bakiye != 0)
                            {
                                customerHareket.SetTokenForInsert(tokenInfo);
                                // @IslemId is renamed to @RMasterId, as in every posting.
                                commands.Add(new TSqlExec
                                {
                                    Command = customerHareket.TakeInsertCommand().Replace("@IslemId", "@RMasterId"),
                                    Item = customerHareket
                                });
                                // These are the new-posting deltas, converted with false.
                                var customerBakiyes = await customerHareket.CustomerHareketToBakiye(false);
                                foreach (var item in customerBakiyes)
                                {
                                    item.SetTokenForInsert(tokenInfo);
                                    // This upsert adds the document's customer delta, and its
                                    // commands are the last ones appended on this path.
                                    commands.Add(new TSqlExec()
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
                                        Item = item

                                    });
                                }
                            }

                        }

                    }
                }
            }

            // The queued commands go to ExecuteAsync in the order they were appended, so every out
            // parameter is declared before it is used. A throw while building, for instance from
            // .Value on a null IrsaliyeId or a missing default unit, means ExecuteAsync is never
            // called with this list.
            return await dbcontext.ExecuteAsync(commands, true);
        }
    }
}
