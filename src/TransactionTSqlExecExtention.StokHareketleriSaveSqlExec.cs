/*
 * Saves an edit to one line of a stock document by queuing SQL commands in one list that
 * ExecuteAsync runs in order at the end, so no write happens until every command has been built.
 * The stored header and stored line are read first. The edited line is then updated, and the
 * stored line's stock balance effect and the edited line's are posted with opposite flags to
 * TblStockBakiye and, with expiry tracking on, to TblStockBakiyeSkt. The customer part, chosen by
 * IslemTipId, TipId and option flags, rebuilds customer movements and TblCustomerBakiye in one of
 * two ways: from per-brand totals mapped to risk groups, or by recalculating the header from the
 * stored entry's risk group.
 */
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model;
using GalbeLor.Stock.Model.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace GalbeLor.Stock.Context;

public static partial class TransactionTSqlExecExtention
{
    /// <summary>
    /// Generic over the line type Tentity and the header type Tentity2, which must belong to the
    /// document being edited, since the header is read as Tentity2 by tentity.MasterId. A caller
    /// that already holds the stored line can pass it as befvaldetay and save one read; otherwise
    /// it is read by tentity.Id. The returned long is whatever ExecuteAsync yields for the whole
    /// batch.
    /// </summary>
    public static async Task<long> StokHareketleriSaveSqlExec<Tentity, Tentity2>(this GalbeLorStockDatabaseContext dbcontext, Tentity tentity, TokenInfo tokenInfo, Tentity befvaldetay = null)
    where Tentity : TransactionDetailBase
    where Tentity2 : TransactionMasterBase
    {


        // The header as stored drives every branch below through TipId, IslemTipId and Onaylandi,
        // and it supplies dates, document numbers and descriptions. It must exist, because its
        // members are read directly.
        var oldmaster = await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });

        // This read sees the line as it was before the edit, because the update queued just below
        // only runs inside ExecuteAsync at the end. tentity already carries the new values.
        if (befvaldetay == null)
            befvaldetay = await dbcontext.FirstAsync<Tentity>(new { tentity.Id });


        // Each write of the method is appended here in the order it will run. Reversal rows go in
        // before the matching new postings, and deletes of customer movements before their
        // replacements.
        List<TSqlExec> list = new List<TSqlExec>();

        //insert edilecek olanın token bilgisi setleniyor
        tentity.SetTokenForInsert(tokenInfo);
        // The edited line is the first command, and its item supplies the values for the generated
        // update.
        list.Add(new TSqlExec
        {
            Command = DatabaseCommandHelper.TakeUpdateCommand(tentity),
            Item = tentity
        });


        //silinmeli bakiye detayını oluşturuyor
        #region silinmeli bakiye detayını oluşturuyor

        FenbenixStockOptions opt = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

        // The stored line is turned into a stock movement against the stored header, so its stock,
        // unit, depots and quantity are those from before the edit. Its balance rows are posted
        // below with the opposite flag to the edited line's.
        var stockhareket = await befvaldetay.TransactionMasterDetayToStockHareketForDelete(oldmaster);

        // TipId 5 swaps the flags: for it the stored line's movement goes through
        // StockHareketToBakiye(false) and the edited line's through true, while every other TipId
        // uses true for the stored line and false for the edited one. A change to one side must be
        // matched in the edited-line block further down.
        if (oldmaster.TipId == 5)
        {
            // Each balance row returned for the stored movement is queued as its own upsert, in
            // the order the helper returns them.
            foreach (var item in await stockhareket.StockHareketToBakiye(false))
            {
                // Each row is stamped with the caller's token before it is queued, as every queued
                // item in this method is.
                item.SetTokenForInsert(tokenInfo);
                // This is an upsert keyed by StockId, BirimId, DepoId, IsletmeId, FirmaId and
                // SubeId. An existing row gets @Bakiye added to its Bakiye; otherwise a row is
                // inserted with @Bakiye as its balance. For example, a row at 40 with @Bakiye -5
                // becomes 35, and with no row one is inserted at -5.
                list.Add(new TSqlExec
                {
                    Command = "if exists (select Id from TblStockBakiye \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId)\nbegin\n\tupdate \n\t\tTblStockBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId\nend\nelse\nbegin\n   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)\n   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)\nend",
                    Item = item
                });
            }

            // With SktKullanilsin on, the stored movement is also posted to TblStockBakiyeSkt.
            // With it off, this method does not touch that table at all.
            if (opt.SktKullanilsin)
            {
                // The stock card is read for its default unit. It must exist and VarsayilanBirimId
                // must have a value, because .Value is read on it below.
                var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = stockhareket.StockId });
                // This looks up the conversion row from the line's unit to the stock's default
                // unit, keyed by StockId, BirimId and ToBirimId. Whatever the lookup returns is
                // passed unchanged to the conversion helper.
                var birimdonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = stockhareket.StockId, BirimId = stockhareket.BirimId, ToBirimId = stock.VarsayilanBirimId });

                // The expiry-date balance rows use the default unit and the same false flag as the
                // TblStockBakiye rows of this TipId 5 branch, so both tables are posted in the
                // same direction for the stored line.
                foreach (var item in await stockhareket.StockHareketToBakiyeSktDonusum(stock.VarsayilanBirimId.Value, birimdonusum, false))
                {

                    // The expiry rows are stamped like the plain balance rows before they are
                    // queued.
                    item.SetTokenForInsert(tokenInfo);
                    // Two texts are needed because SQL's Skt = @Skt is not true when both sides
                    // are NULL, so undated rows are matched with Skt is null instead. Both texts
                    // round @Bakiye to 4 places, so 1.23456 is added as 1.2346. The insert passes
                    // @Skt, which stores NULL for the undated case.
                    list.Add(new TSqlExec
                    {
                        Command = item.Skt.HasValue
                            ? "if exists (select Id from TblStockBakiyeSkt \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n                Skt = @Skt)\nbegin\n\tupdate \n\t\tTblStockBakiyeSkt \n\tset \n\t\tBakiye = Bakiye + ROUND(@Bakiye,4)  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId AND\n        Skt = @Skt\nend\nelse\nbegin\n   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)\n   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)\nend"
                            : "if exists (select Id from TblStockBakiyeSkt \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n                Skt is null)\nbegin\n\tupdate \n\t\tTblStockBakiyeSkt \n\tset \n\t\tBakiye = Bakiye + ROUND(@Bakiye,4)  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId AND\n        Skt is null\nend\nelse\nbegin\n   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)\n   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)\nend",
                        Item = item
                    });
                };

            }

        }
        else
        {
            // For every TipId other than 5, the stored movement is posted with flag true, the
            // opposite of the false used for the edited line below.
            foreach (var item in await stockhareket.StockHareketToBakiye(true))
            {
                // Each row is stamped with the token before it is queued.
                item.SetTokenForInsert(tokenInfo);
                // This is the same TblStockBakiye upsert as in the TipId 5 branch. Only the flag
                // used to build the rows differs, not the SQL.
                list.Add(new TSqlExec
                {
                    Command = "if exists (select Id from TblStockBakiye \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId)\nbegin\n\tupdate \n\t\tTblStockBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId\nend\nelse\nbegin\n   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)\n   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)\nend",
                    Item = item
                });
            }

            // Expiry balances for the stored movement are kept only when the option is on. The
            // option comes from the same options read used by the TipId 5 branch.
            if (opt.SktKullanilsin)
            {
                // This is the same stock-card read by the stored movement's StockId. A missing
                // card or an empty default unit throws before ExecuteAsync runs, so none of the
                // queued commands is written.
                var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = stockhareket.StockId });
                // This is the conversion row from the stored movement's unit to the stock's
                // default unit.
                var birimdonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = stockhareket.StockId, BirimId = stockhareket.BirimId, ToBirimId = stock.VarsayilanBirimId });

                // Flag true here matches the TblStockBakiye rows just queued for this non-5 TipId.
                foreach (var item in await stockhareket.StockHareketToBakiyeSktDonusum(stock.VarsayilanBirimId.Value, birimdonusum, true))
                {

                    // The expiry rows are stamped with the token like every other queued item.
                    item.SetTokenForInsert(tokenInfo);
                    // Dated and undated expiry rows use the two texts described for TipId 5, with
                    // ROUND(@Bakiye,4) in both the update and the insert.
                    list.Add(new TSqlExec
                    {
                        Command = item.Skt.HasValue
                            ? "if exists (select Id from TblStockBakiyeSkt \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n                Skt = @Skt)\nbegin\n\tupdate \n\t\tTblStockBakiyeSkt \n\tset \n\t\tBakiye = Bakiye + ROUND(@Bakiye,4)  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId AND\n        Skt = @Skt\nend\nelse\nbegin\n   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)\n   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)\nend"
                            : "if exists (select Id from TblStockBakiyeSkt \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n                Skt is null)\nbegin\n\tupdate \n\t\tTblStockBakiyeSkt \n\tset \n\t\tBakiye = Bakiye + ROUND(@Bakiye,4)  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId AND\n        Skt is null\nend\nelse\nbegin\n   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)\n   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)\nend",
                        Item = item
                    });
                };

            }


        }

        #endregion


        //////yeni hareket detayını oluşturuyor
        #region yeni hareket detayını oluşturuyor

        var newStockHareket = await tentity.TransactionMasterDetayToStockHareketForDelete(oldmaster);

        // The new movement is built from tentity by the same converter used for the stored line
        // and against the same stored header. It is stamped and written back as an update rather
        // than inserted as a new row.
        newStockHareket.SetTokenForInsert(tokenInfo);
        // This is queued after every balance row of the stored movement. UpdateSource.DetailOnly
        // is handed to the command generator as given.
        list.Add(new TSqlExec
        {
            Command = DatabaseCommandHelper.TakeUpdateCommand(newStockHareket, UpdateSource.DetailOnly),
            Item = newStockHareket
        });

        // This mirrors the stored-line block with the flags swapped: TipId 5 now uses true for the
        // edited line, and every other TipId uses false.
        if (oldmaster.TipId == 5)
        {
            // The edited line's balance rows are queued after the stored line's. When the stock,
            // unit and depot are unchanged, the same balance key receives two postings with
            // opposite flags.
            foreach (var item in await newStockHareket.StockHareketToBakiye(true))
            {
                // Each row is stamped before it is queued.
                item.SetTokenForInsert(tokenInfo);
                // If the edit moves the line to another stock, unit or depot, the stored and the
                // new postings land on different keys. A key seen for the first time is inserted
                // by the else part of the upsert.
                list.Add(new TSqlExec
                {
                    Command = "if exists (select Id from TblStockBakiye \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId)\nbegin\n\tupdate \n\t\tTblStockBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId\nend\nelse\nbegin\n   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)\n   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)\nend",
                    Item = item
                });
            }

            // Expiry balances of the edited line are posted only with SktKullanilsin on.
            if (opt.SktKullanilsin)
            {
                // The stock card is read again, now by the edited line's StockId, which can differ
                // from the stored line's.
                var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = newStockHareket.StockId });
                // The conversion row is found for the edited line's unit, so a unit change in the
                // edit picks a different row than the stored line used.
                var birimdonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = newStockHareket.StockId, BirimId = newStockHareket.BirimId, ToBirimId = stock.VarsayilanBirimId });

                // Flag true here matches the TblStockBakiye rows of the edited line for TipId 5.
                foreach (var item in await newStockHareket.StockHareketToBakiyeSktDonusum(stock.VarsayilanBirimId.Value, birimdonusum, true))
                {

                    // Each expiry row is stamped with the token.
                    item.SetTokenForInsert(tokenInfo);
                    // Item.Skt picks the Skt = @Skt text or the Skt is null text, the same rule as
                    // for the stored line.
                    list.Add(new TSqlExec
                    {
                        Command = item.Skt.HasValue
                            ? "if exists (select Id from TblStockBakiyeSkt \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n                Skt = @Skt)\nbegin\n\tupdate \n\t\tTblStockBakiyeSkt \n\tset \n\t\tBakiye = Bakiye + ROUND(@Bakiye,4)  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId AND\n        Skt = @Skt\nend\nelse\nbegin\n   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)\n   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)\nend"
                            : "if exists (select Id from TblStockBakiyeSkt \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n                Skt is null)\nbegin\n\tupdate \n\t\tTblStockBakiyeSkt \n\tset \n\t\tBakiye = Bakiye + ROUND(@Bakiye,4)  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId AND\n        Skt is null\nend\nelse\nbegin\n   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)\n   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)\nend",
                        Item = item
                    });
                };

            }
        }
        else
        {
            // For any TipId other than 5, the edited line is posted with false, opposite to the
            // true used for its stored version above.
            foreach (var item in await newStockHareket.StockHareketToBakiye(false))
            {
                // Each row is stamped before it is queued.
                item.SetTokenForInsert(tokenInfo);
                // This is the same TblStockBakiye upsert. Adding @Bakiye to an existing row keeps
                // balances from other documents on the same key.
                list.Add(new TSqlExec
                {
                    Command = "if exists (select Id from TblStockBakiye \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId)\nbegin\n\tupdate \n\t\tTblStockBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId\nend\nelse\nbegin\n   insert into TblStockBakiye (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId)\n   values (@StockId,@BirimId,@DepoId,@Bakiye,@IsletmeId,@FirmaId,@SubeId)\nend",
                    Item = item
                });
            }

            // The edited line's expiry balances for non-5 types are again tied to SktKullanilsin.
            if (opt.SktKullanilsin)
            {
                // The stock card of the edited line supplies the default unit, which must have a
                // value.
                var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = newStockHareket.StockId });
                // The conversion row runs from the edited line's unit to that default unit.
                var birimdonusum = await dbcontext.FirstAsync<StockBirimDonusum>(new { StockId = newStockHareket.StockId, BirimId = newStockHareket.BirimId, ToBirimId = stock.VarsayilanBirimId });

                // Flag false matches the edited line's TblStockBakiye rows in this branch.
                foreach (var item in await newStockHareket.StockHareketToBakiyeSktDonusum(stock.VarsayilanBirimId.Value, birimdonusum, false))
                {

                    // Each expiry row is stamped with the token.
                    item.SetTokenForInsert(tokenInfo);
                    // Dated rows match on Skt = @Skt and undated rows on Skt is null, and the
                    // amount is rounded to four decimal places.
                    list.Add(new TSqlExec
                    {
                        Command = item.Skt.HasValue
                            ? "if exists (select Id from TblStockBakiyeSkt \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n                Skt = @Skt)\nbegin\n\tupdate \n\t\tTblStockBakiyeSkt \n\tset \n\t\tBakiye = Bakiye + ROUND(@Bakiye,4)  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId AND\n        Skt = @Skt\nend\nelse\nbegin\n   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)\n   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)\nend"
                            : "if exists (select Id from TblStockBakiyeSkt \n\t\t\twhere \n\t\t\t\tStockId = @StockId AND\n\t\t\t\tBirimId = @BirimId AND\n\t\t\t\tDepoId = @DepoId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n                Skt is null)\nbegin\n\tupdate \n\t\tTblStockBakiyeSkt \n\tset \n\t\tBakiye = Bakiye + ROUND(@Bakiye,4)  \n\twhere \n\t\tStockId = @StockId AND\n\t\tBirimId = @BirimId AND\n\t\tDepoId = @DepoId AND\n\t\tIsletmeId = @IsletmeId AND \n\t\tFirmaId = @FirmaId AND \n\t\tSubeId = @SubeId AND\n        Skt is null\nend\nelse\nbegin\n   insert into TblStockBakiyeSkt (StockId,BirimId,DepoId,Bakiye,IsletmeId,FirmaId,SubeId,Skt)\n   values (@StockId,@BirimId,@DepoId,ROUND(@Bakiye,4),@IsletmeId,@FirmaId,@SubeId,@Skt)\nend",
                        Item = item
                    });
                };

            }

        }

        #endregion

        //Cari hareket deletedilerini getiriyor
        #region Cari hareket deletedilerini getiriyor



        List<ModelToCustomerBakiye> customerhareketbakiye = new List<ModelToCustomerBakiye>();

        // The customer side starts here. IslemTipId 3 and 4 are gated by
        // IrsaliyelerCariHareketeIslenmesin: with that option on, no customer movement or customer
        // balance command is queued for them, and only the line and stock commands above run. Any
        // other IslemTipId goes to the else branch, which never reads that option.
        if (oldmaster.IslemTipId == 3 || oldmaster.IslemTipId == 4)
        {
            // With the option off, IslemTipId 3 and 4 split on TipId in the same way as the other
            // types.
            if (!opt.IrsaliyelerCariHareketeIslenmesin)
            {

                // TipId 1 is further gated by KapaliFaturalarCariHareketeIslenmesin. Other TipIds
                // go straight to the choice between brand entries and recalculation.
                if (oldmaster.TipId == 1)
                {
                    // In this IslemTipId 3/4 branch, a set KapaliFaturalarCariHareketeIslenmesin
                    // leaves the customer side untouched. In the other IslemTipId branch, the same
                    // setting instead removes the stored entry of an approved document.
                    if (!opt.KapaliFaturalarCariHareketeIslenmesin)
                    {
                        // MarkaRiskeGoreCariHareketKaydedilsin selects per-brand customer entries,
                        // which are deleted and reinserted. Without it, the header is recalculated
                        // and one entry is updated in place.
                        if (opt.MarkaRiskeGoreCariHareketKaydedilsin)
                        {
                            // The list is filtered again in memory by IslemId and IslemTipiId
                            // so only movements of this document are grouped, whatever the query
                            // itself returns; the edited line's stored movement is left out.
                            var oldhareket = (await dbcontext.Listele<StockHareket>(new { IslemId = tentity.MasterId, IslemTipiId = oldmaster.IslemTipId }, tokenInfo)).Where(x => x.IslemId == tentity.MasterId && x.IslemTipiId == oldmaster.IslemTipId && x.IslemDetayId != tentity.Id).ToList();
                            // The edited line's new values stand in for its stored movement, which
                            // the filter above left out. NetFiyat is Fiyat × Miktar −
                            // IskontoToplam, and Tutar adds KdvTutar: Fiyat 10, Miktar 3,
                            // IskontoToplam 5 and KdvTutar 5 give NetFiyat 25 and Tutar 30. Both
                            // depot ids must have values because .Value is read on each, and the
                            // line's stock card must exist for MarkaId.
                            StockHareket shmodelold = new StockHareket()
                            {
                                StockId = tentity.StockId,
                                IslemId = tentity.MasterId,
                                IslemTipiId = oldmaster.IslemTipId,
                                IslemDetayId = tentity.Id,
                                BirimId = tentity.BirimId,
                                CikisDepoId = tentity.CikisDepoId.Value,
                                GirisDepoId = tentity.GirisDepoId.Value,
                                Miktar = tentity.Miktar,
                                Tarih = oldmaster.Tarih,
                                BirimFiyat = tentity.Fiyat,
                                NetFiyat = (tentity.Fiyat * tentity.Miktar) - tentity.IskontoToplam,
                                Kdv = tentity.KdvTutar,
                                Tutar = (tentity.Fiyat * tentity.Miktar) - tentity.IskontoToplam + tentity.KdvTutar,
                                FisNo = oldmaster.EntegreSeri + oldmaster.EntegreNo,
                                Aciklama = oldmaster.Aciklama,
                                Aciklama2 = oldmaster.Aciklama2,
                                Aciklama3 = oldmaster.Aciklama3,
                                MarkaId = (await dbcontext.FirstAsync<StockMaster>(new { Id = tentity.StockId })).MarkaId
                            };
                            // The brand of each movement comes from its stock card, as the save does.
                            foreach (var x in oldhareket) x.MarkaId = (await dbcontext.FirstAsync<StockMaster>(new { Id = x.StockId })).MarkaId;
                            // With the edited line appended, the list holds the document's other
                            // stored movements plus this line as edited.
                            oldhareket.Add(shmodelold);
                            // Tutar is summed per MarkaId. For example, brand A lines of 30 and 20
                            // and a brand B line of 50 give two groups, A 50 and B 50, and a
                            // document total of 100.
                            var oldBrandTotals = oldhareket.GroupBy(x => new { x.MarkaId }, (key, group) => new { MarkaId = key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) }).ToList();

                            // One header is built per brand group. Each carries the group total in
                            // GenelToplam and a single detail holding the brand's risk group, and
                            // these become the new customer entries further down.
                            List<TransactionMasterBase> oldHareketListesi = new List<TransactionMasterBase>();
                            // Each group is handled alone, so the number of entries equals the
                            // number of distinct brands among the movements.
                            foreach (var item in oldBrandTotals)
                            {
                                // The detail created here only carries the risk group of the brand
                                // for the group's customer entry.
                                var td = new TransactionDetailBase();
                                // For each group, a header is read by the document id and its
                                // GenelToplam is overwritten with the group total. Each entry
                                // therefore takes the document's customer, dates and other header
                                // fields, with only the amount and risk group differing.
                                TransactionMasterBase m = await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });
                                // The group total from the grouping becomes the amount of that
                                // group's customer entry.
                                m.GenelToplam = item.GenelToplam;
                                // A fresh detail list means the header carries only the
                                // risk-holder detail added next, not the document's own lines.
                                m.transactionDetailBases = new List<TransactionDetailBase>();
                                // This is the brand's risk mapping, read by MarkaId.
                                var stockRiskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = item.MarkaId });

                                // When StockRiskMarka has no row for the brand, the entry falls
                                // into RiskId 0.
                                if (stockRiskMarka != null)
                                    td.RiskId = stockRiskMarka.RiskId;
                                else
                                    td.RiskId = 0;

                                // Each header gets exactly one detail, so the First() call when
                                // the entries are built always finds an element.
                                m.transactionDetailBases.Add(td);
                                // The headers are kept in group order and turned into customer
                                // entries after the stored ones are removed.
                                oldHareketListesi.Add(m);
                            }



                            // This reads every customer movement already stored for this document
                            // and IslemTipiId, whatever its brand or risk group. Each qualifying
                            // one is deleted below and replaced by the per-brand entries.
                            var oldCariHarekets = await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.MasterId, IslemTipiId = oldmaster.IslemTipId }, tokenInfo);

                            // With no stored entries, the loop is skipped, and only the header
                            // update and the new entries are queued.
                            if (oldCariHarekets.Any())
                            {
                                // The stored entries are processed one at a time, each with its
                                // own delete and reversal.
                                foreach (var item in oldCariHarekets)
                                {
                                    // Each stored entry is rebuilt through a header so that the
                                    // same converter produces the object to delete. GenelToplam
                                    // takes the entry's Bakiye and RiskId its risk group.
                                    // IslemTipId 3 is set for the conversion, and the stored
                                    // IslemTipiId is put back on the result right after.
                                    TransactionMasterBase m = new TransactionMasterBase
                                    {
                                        IslemTipId = 3,
                                        Id = tentity.MasterId,
                                        CariId = item.CariId,
                                        Tarih = item.Tarih,
                                        VadeTarih = item.VadeTarih,
                                        KisiId = item.KisiId,
                                        ProjeId = item.ProjeId,
                                        Onaylandi = item.Onaylandi,
                                        GenelToplam = item.Bakiye,
                                        RiskId = item.RiskId
                                    };
                                    // The converter turns the rebuilt header into a customer
                                    // movement shaped like the stored one.
                                    var oldcarihareket = await m.TransactionMasterToCustomerHareket();
                                    // Restoring the stored IslemTipiId makes the delete and its
                                    // balance rows carry the document's own type rather than the 3
                                    // used to build the header.
                                    oldcarihareket.IslemTipiId = item.IslemTipiId;

                                    // Entries with no customer or a zero amount get no delete and
                                    // no balance reversal here.
                                    if (oldcarihareket.CariId > 0 && oldcarihareket.Bakiye != 0)
                                    {
                                        // The entry to remove is stamped like every queued item.
                                        oldcarihareket.SetTokenForInsert(tokenInfo);
                                        // The delete of the stored entry is queued before the new
                                        // entries are inserted.
                                        list.Add(new TSqlExec
                                        {
                                            Command = DatabaseCommandHelper.TakeDeleteCommand(oldcarihareket),
                                            Item = oldcarihareket
                                        });

                                        // The balance rows for the removed entry are built with
                                        // flag true, while the per-brand entries below use false.
                                        // Each risk group's TblCustomerBakiye therefore receives
                                        // the removed entry's posting first and the new one's
                                        // after.
                                        foreach (var item2 in await oldcarihareket.CustomerHareketToBakiye(true))
                                        {
                                            // Each balance row is stamped before it is queued.
                                            item2.SetTokenForInsert(tokenInfo);
                                            // This customer balance upsert is keyed by CariId,
                                            // IsletmeId, FirmaId, SubeId and RiskId. For example,
                                            // Bakiye 500 with @Bakiye -120 becomes 380, and a key
                                            // without a row is inserted with @Bakiye.
                                            list.Add(new TSqlExec
                                            {
                                                Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                                Item = item2
                                            });

                                        }
                                    }
                                }
                            }

                            // The header takes the document's total, the sum of the brand totals; each
                            // risk group gets an entry of its own total.
                            oldmaster.GenelToplam = oldBrandTotals.Sum(x => x.GenelToplam);
                            // The header now holds the brand-total sum and is stamped before its
                            // update.
                            oldmaster.SetTokenForInsert(tokenInfo);
                            // The header update is queued after the removals and before the
                            // inserts.
                            list.Add(new TSqlExec { Command = DatabaseCommandHelper.TakeUpdateCommand(oldmaster), Item = oldmaster });

                            // One new entry is made per brand group. Two brands mapped to the same
                            // risk group give two entries with the same RiskId, each with its own
                            // group total.
                            foreach (var item in oldHareketListesi)
                            {
                                // The risk group is taken from the header's single detail and
                                // passed to the converter, so each entry is booked to its brand's
                                // risk group.
                                var newcarihareket = await item.TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                                // A group with a zero total, or a document without a customer,
                                // gets no entry and no balance change.
                                if (newcarihareket.CariId > 0 && newcarihareket.Bakiye != 0)
                                {
                                    // The new entry is stamped before its insert.
                                    newcarihareket.SetTokenForInsert(tokenInfo);
                                    // The generated insert text has its @IslemId token replaced by
                                    // the document id written as a number; for example, MasterId
                                    // 42 turns @IslemId into 42, which ties the entry to this
                                    // document.
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeInsertCommand(newcarihareket).Replace("@IslemId", tentity.MasterId.ToString()),
                                        Item = newcarihareket
                                    });

                                    // Flag false posts the new entry's amount to the customer
                                    // balance of its risk group.
                                    foreach (var item2 in await newcarihareket.CustomerHareketToBakiye(false))
                                    {
                                        // Each row is stamped before it is queued.
                                        item2.SetTokenForInsert(tokenInfo);
                                        // This is the same customer balance upsert as for the
                                        // removed entries.
                                        list.Add(new TSqlExec
                                        {
                                            Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                            Item = item2
                                        });

                                    }

                                }
                            }
                        }
                        else
                        {
                            // Without brand grouping, the entry is first derived from the header
                            // as stored, before any recalculation, so it describes the customer
                            // movement currently recorded for the document.
                            var newcarihareket = await oldmaster.TransactionMasterToCustomerHareket();

                            // Only an entry with a customer and a non-zero amount has anything to
                            // take back.
                            if (newcarihareket.CariId > 0 && newcarihareket.Bakiye != 0)
                            {
                                // Its balance rows are collected with flag true but not queued
                                // yet. They go through the summing helper together with the
                                // recalculated entry's rows.
                                customerhareketbakiye.AddRange(await newcarihareket.CustomerHareketToBakiye(true));
                            }

                            // This reads the document's other stored lines whose RiskId equals the
                            // stored entry's. The edited line is excluded by Id so that its stored
                            // version is not counted next to its edited one.
                            var sameRiskDetails = dbcontext.Listele<Tentity>(new { tentity.MasterId }).Result.Where(x => x.Id != tentity.Id && x.RiskId == newcarihareket.RiskId).ToList();
                            // Replacing the header's detail list means recalculation sees only the
                            // lines added here.
                            oldmaster.transactionDetailBases = new List<TransactionDetailBase>();
                            // Each same-risk line joins the header's detail list as stored.
                            foreach (var item in sameRiskDetails)
                                oldmaster.transactionDetailBases.Add(item);

                            // The edited line is added whatever its RiskId, so it counts toward
                            // this risk group's total even if the edit moved it to another group.
                            oldmaster.transactionDetailBases.Add(tentity);

                            // The header's amounts are recomputed from the detail list just
                            // assembled, before the header update is generated from it.
                            await oldmaster.Hsp_BelgeTumHesaplamalariYapAsync(null);

                            // The header now carries the recalculated amounts and is stamped.
                            oldmaster.SetTokenForInsert(tokenInfo);
                            // The header update is queued ahead of the entry update that is
                            // derived from it.
                            list.Add(new TSqlExec
                            {
                                Command = DatabaseCommandHelper.TakeUpdateCommand(oldmaster),
                                Item = oldmaster
                            });


                            // The same converter, run on the recalculated header, gives the
                            // entry's new state.
                            var recalculatedCariHareket = await oldmaster.TransactionMasterToCustomerHareket();
                            // When the recalculated amount is zero, the stored entry's rows
                            // collected above are still applied, but no update of the entry itself
                            // is queued.
                            if (recalculatedCariHareket.CariId > 0 && recalculatedCariHareket.Bakiye != 0)
                            {
                                // The updated entry is stamped before it is queued.
                                recalculatedCariHareket.SetTokenForInsert(tokenInfo);
                                // The entry is updated in place, not deleted and reinserted as in
                                // the brand branch.
                                list.Add(new TSqlExec
                                {
                                    Command = DatabaseCommandHelper.TakeUpdateCommand(recalculatedCariHareket, UpdateSource.DetailOnly),
                                    Item = recalculatedCariHareket
                                });

                                // The flag-false rows for the new amount join the flag-true rows
                                // of the stored entry in one list.
                                customerhareketbakiye.AddRange(await recalculatedCariHareket.CustomerHareketToBakiye(false));
                            }

                            // Both sets go through CustomerBakiyeToSumBakiye, and each row it
                            // returns is queued as an upsert. If neither entry qualified, the list
                            // passed in is empty.
                            foreach (var item2 in await customerhareketbakiye.CustomerBakiyeToSumBakiye())
                            {
                                // Each summed row is stamped before it is queued.
                                item2.SetTokenForInsert(tokenInfo);
                                // This is the same customer balance upsert keyed by customer,
                                // company scope and RiskId.
                                list.Add(new TSqlExec
                                {
                                    Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                    Item = item2
                                });
                            }

                        }
                    }
                }
                else
                {
                    // This is the same choice between brand entries and recalculation for
                    // IslemTipId 3 and 4 when TipId is not 1. No
                    // KapaliFaturalarCariHareketeIslenmesin check applies here.
                    if (opt.MarkaRiskeGoreCariHareketKaydedilsin)
                    {
                        // These are the movements of the document's other lines. The edited line's
                        // stored movement is dropped because its new values are added as a
                        // separate movement next.
                        var oldhareket = dbcontext.Listele<StockHareket>(new { IslemId = tentity.MasterId, IslemTipiId = oldmaster.IslemTipId }, tokenInfo).Result.Where(x => x.IslemId == tentity.MasterId && x.IslemTipiId == oldmaster.IslemTipId && x.IslemDetayId != tentity.Id).ToList();

                        // The edited line's values become a movement. Tutar is (Fiyat × Miktar) −
                        // IskontoToplam + KdvTutar; for example, 12.5 × 4 − 0 + 10 = 60.
                        StockHareket shmodelold = new StockHareket()
                        {
                            StockId = tentity.StockId,
                            IslemId = tentity.MasterId,
                            IslemTipiId = oldmaster.IslemTipId,
                            IslemDetayId = tentity.Id,
                            BirimId = tentity.BirimId,
                            CikisDepoId = tentity.CikisDepoId.Value,
                            GirisDepoId = tentity.GirisDepoId.Value,
                            Miktar = tentity.Miktar,
                            Tarih = oldmaster.Tarih,
                            BirimFiyat = tentity.Fiyat,
                            NetFiyat = (tentity.Fiyat * tentity.Miktar) - tentity.IskontoToplam,
                            Kdv = tentity.KdvTutar,
                            Tutar = (tentity.Fiyat * tentity.Miktar) - tentity.IskontoToplam + tentity.KdvTutar,
                            FisNo = oldmaster.EntegreSeri + oldmaster.EntegreNo,
                            Aciklama = oldmaster.Aciklama,
                            Aciklama2 = oldmaster.Aciklama2,
                            Aciklama3 = oldmaster.Aciklama3,
                            MarkaId = (await dbcontext.FirstAsync<StockMaster>(new { Id = tentity.StockId })).MarkaId
                        };
                        // The brand of each movement comes from its stock card, as the save does.
                        foreach (var x in oldhareket) x.MarkaId = (await dbcontext.FirstAsync<StockMaster>(new { Id = x.StockId })).MarkaId;
                        // After this, each line of the document is represented once, this one with
                        // its edited amount.
                        oldhareket.Add(shmodelold);
                        // Groups by brand and sums Tutar. Two lines of one brand at 60 and 40 give
                        // a single group of 100.
                        var oldBrandTotals = oldhareket.GroupBy(x => new { x.MarkaId }, (key, group) => new { MarkaId = key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) }).ToList();

                        // This holds the per-brand headers that become new customer entries.
                        List<TransactionMasterBase> oldHareketListesi = new List<TransactionMasterBase>();
                        // One header is built per brand group.
                        foreach (var item in oldBrandTotals)
                        {
                            // The detail only carries the brand's risk group.
                            var td = new TransactionDetailBase();
                            // The header is read again by the document id so that each entry gets
                            // the document's customer and dates.
                            TransactionMasterBase m = await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });
                            // The group total becomes the entry amount.
                            m.GenelToplam = item.GenelToplam;
                            // Only the risk-holder detail is kept on this header.
                            m.transactionDetailBases = new List<TransactionDetailBase>();
                            // A brand without a StockRiskMarka row ends up in RiskId 0.
                            var stockRiskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = item.MarkaId });

                            // The mapped risk group is used when a row exists.
                            if (stockRiskMarka != null)
                                td.RiskId = stockRiskMarka.RiskId;
                            else
                                td.RiskId = 0;

                            // The single detail makes the later First() call always find an
                            // element.
                            m.transactionDetailBases.Add(td);
                            // The header is kept for the insert step below.
                            oldHareketListesi.Add(m);
                        }



                        // These are all stored customer entries of this document and type; each
                        // qualifying one is removed before the new entries go in.
                        var oldCariHarekets = await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.MasterId, IslemTipiId = oldmaster.IslemTipId }, tokenInfo);

                        // When no entry is stored yet, only the header update and inserts follow.
                        if (oldCariHarekets.Any())
                        {
                            // Each stored entry gets its own delete and reversal.
                            foreach (var item in oldCariHarekets)
                            {
                                // The stored entry is rebuilt as a header carrying its customer,
                                // dates, approval flag, amount as GenelToplam and risk group, so
                                // the converter reproduces it.
                                TransactionMasterBase m = new TransactionMasterBase
                                {
                                    IslemTipId = 3,
                                    Id = tentity.MasterId,
                                    CariId = item.CariId,
                                    Tarih = item.Tarih,
                                    VadeTarih = item.VadeTarih,
                                    KisiId = item.KisiId,
                                    ProjeId = item.ProjeId,
                                    Onaylandi = item.Onaylandi,
                                    GenelToplam = item.Bakiye,
                                    RiskId = item.RiskId
                                };
                                // The converter yields the movement to delete.
                                var oldcarihareket = await m.TransactionMasterToCustomerHareket();
                                // The stored IslemTipiId replaces the one the conversion produced
                                // from IslemTipId 3.
                                oldcarihareket.IslemTipiId = item.IslemTipiId;

                                // A zero amount or missing customer skips both the delete and the
                                // reversal.
                                if (oldcarihareket.CariId > 0 && oldcarihareket.Bakiye != 0)
                                {
                                    // The entry to remove is stamped with the token.
                                    oldcarihareket.SetTokenForInsert(tokenInfo);
                                    // The delete is queued ahead of the header update and the new
                                    // inserts.
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeDeleteCommand(oldcarihareket),
                                        Item = oldcarihareket
                                    });

                                    // Flag true is used for the removed entry's balance rows, the
                                    // opposite of the false used for the new entries.
                                    foreach (var item2 in await oldcarihareket.CustomerHareketToBakiye(true))
                                    {
                                        // Each reversal row is stamped.
                                        item2.SetTokenForInsert(tokenInfo);
                                        // The customer balance upsert adds @Bakiye to the row of
                                        // the same customer, scope and RiskId, or inserts one.
                                        list.Add(new TSqlExec
                                        {
                                            Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                            Item = item2
                                        });

                                    }
                                }
                            }
                        }

                        // The header takes the document's total, the sum of the brand totals; each
                        // risk group gets an entry of its own total.
                        oldmaster.GenelToplam = oldBrandTotals.Sum(x => x.GenelToplam);
                        // The header is stamped with the brand-total sum in GenelToplam.
                        oldmaster.SetTokenForInsert(tokenInfo);
                        // The header update is queued between the removals and the new entries.
                        list.Add(new TSqlExec { Command = DatabaseCommandHelper.TakeUpdateCommand(oldmaster), Item = oldmaster });

                        // Each brand header becomes one customer entry.
                        foreach (var item in oldHareketListesi)
                        {
                            // The brand's risk group from the single detail is passed to the
                            // converter.
                            var brandCariHareket = await item.TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                            // Zero-total groups and customerless documents create nothing.
                            if (brandCariHareket.CariId > 0 && brandCariHareket.Bakiye != 0)
                            {
                                // The new entry is stamped before its insert.
                                brandCariHareket.SetTokenForInsert(tokenInfo);
                                // The inserted text carries the document id as a literal in place
                                // of the @IslemId token.
                                list.Add(new TSqlExec
                                {
                                    Command = DatabaseCommandHelper.TakeInsertCommand(brandCariHareket).Replace("@IslemId", tentity.MasterId.ToString()),
                                    Item = brandCariHareket
                                });

                                // Flag false posts the new entry's amount to its risk group
                                // balance.
                                foreach (var item2 in await brandCariHareket.CustomerHareketToBakiye(false))
                                {
                                    // Each row is stamped.
                                    item2.SetTokenForInsert(tokenInfo);
                                    // The same upsert adds to or creates the customer balance row.
                                    list.Add(new TSqlExec
                                    {
                                        Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                        Item = item2
                                    });

                                }

                            }
                        }
                    }
                    else
                    {
                        // The entry is derived from the header as stored, before recalculation, so
                        // it stands for the customer movement recorded now.
                        var newcarihareket = await oldmaster.TransactionMasterToCustomerHareket();

                        // Only a qualifying stored entry contributes rows to take back.
                        if (newcarihareket.CariId > 0 && newcarihareket.Bakiye != 0)
                        {
                            // The flag-true rows are held in customerhareketbakiye until they are
                            // summed with the new ones.
                            customerhareketbakiye.AddRange(await newcarihareket.CustomerHareketToBakiye(true));
                        }

                        //Tutarlar belge deatylardan hsp ediliyor

                        var sameRiskDetails = dbcontext.Listele<Tentity>(new { tentity.MasterId }).Result.Where(x => x.Id != tentity.Id && x.RiskId == newcarihareket.RiskId).ToList();
                        // The header's detail list is reset so that recalculation uses only the
                        // lines gathered here.
                        oldmaster.transactionDetailBases = new List<TransactionDetailBase>();
                        // The other stored lines that share the entry's risk group are added.
                        foreach (var item in sameRiskDetails)
                            oldmaster.transactionDetailBases.Add(item);

                        // The edited line is included with its new values regardless of its
                        // RiskId.
                        oldmaster.transactionDetailBases.Add(tentity);

                        // The header's amounts are recomputed from this detail list.
                        await oldmaster.Hsp_BelgeTumHesaplamalariYapAsync(null);


                        // The recalculated header is stamped.
                        oldmaster.SetTokenForInsert(tokenInfo);
                        // The header update goes in before the entry update derived from it.
                        list.Add(new TSqlExec
                        {
                            Command = DatabaseCommandHelper.TakeUpdateCommand(oldmaster),
                            Item = oldmaster
                        });


                        // This is the entry's new state from the recalculated header.
                        var recalculatedCariHareket = await oldmaster.TransactionMasterToCustomerHareket();

                        // A zero recalculated amount queues no entry update, though the stored
                        // entry's rows still go into the sum.
                        if (recalculatedCariHareket.CariId > 0 && recalculatedCariHareket.Bakiye != 0)
                        {
                            // The entry is stamped before its update.
                            recalculatedCariHareket.SetTokenForInsert(tokenInfo);
                            // The entry is updated in place with UpdateSource.DetailOnly.
                            list.Add(new TSqlExec
                            {
                                Command = DatabaseCommandHelper.TakeUpdateCommand(recalculatedCariHareket, UpdateSource.DetailOnly),
                                Item = recalculatedCariHareket
                            });

                            // The new amount's rows, with flag false, join the stored entry's
                            // rows.
                            customerhareketbakiye.AddRange(await recalculatedCariHareket.CustomerHareketToBakiye(false));
                        }

                        // The rows are summed by CustomerBakiyeToSumBakiye and each result is
                        // upserted.
                        foreach (var item2 in await customerhareketbakiye.CustomerBakiyeToSumBakiye())
                        {
                            // Each summed row is stamped.
                            item2.SetTokenForInsert(tokenInfo);
                            // This is the customer balance upsert by customer, scope and RiskId.
                            list.Add(new TSqlExec
                            {
                                Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                Item = item2
                            });
                        }
                    }
                }
            }
        }
        else
        {

            // IslemTipId other than 3 and 4 is never gated by IrsaliyelerCariHareketeIslenmesin.
            // TipId 1 still checks KapaliFaturalarCariHareketeIslenmesin, which here has its own
            // else branch.
            if (oldmaster.TipId == 1)
            {
                // With the option off, TipId 1 goes through brand entries or recalculation.
                if (!opt.KapaliFaturalarCariHareketeIslenmesin)
                {
                    // Brand entries are used when MarkaRiskeGoreCariHareketKaydedilsin is on.
                    if (opt.MarkaRiskeGoreCariHareketKaydedilsin)
                    {
                        // These are the document's other stored movements, without the edited
                        // line's.
                        var oldhareket = dbcontext.Listele<StockHareket>(new { IslemId = tentity.MasterId, IslemTipiId = oldmaster.IslemTipId }, tokenInfo).Result.Where(x => x.IslemId == tentity.MasterId && x.IslemTipiId == oldmaster.IslemTipId && x.IslemDetayId != tentity.Id).ToList();
                        // The edited line's new values form a movement whose Tutar is (Fiyat ×
                        // Miktar) − IskontoToplam + KdvTutar, with both depot ids required.
                        StockHareket shmodelold = new StockHareket()
                        {
                            StockId = tentity.StockId,
                            IslemId = tentity.MasterId,
                            IslemTipiId = oldmaster.IslemTipId,
                            IslemDetayId = tentity.Id,
                            BirimId = tentity.BirimId,
                            CikisDepoId = tentity.CikisDepoId.Value,
                            GirisDepoId = tentity.GirisDepoId.Value,
                            Miktar = tentity.Miktar,
                            Tarih = oldmaster.Tarih,
                            BirimFiyat = tentity.Fiyat,
                            NetFiyat = (tentity.Fiyat * tentity.Miktar) - tentity.IskontoToplam,
                            Kdv = tentity.KdvTutar,
                            Tutar = (tentity.Fiyat * tentity.Miktar) - tentity.IskontoToplam + tentity.KdvTutar,
                            FisNo = oldmaster.EntegreSeri + oldmaster.EntegreNo,
                            Aciklama = oldmaster.Aciklama,
                            Aciklama2 = oldmaster.Aciklama2,
                            Aciklama3 = oldmaster.Aciklama3,
                            MarkaId = (await dbcontext.FirstAsync<StockMaster>(new { Id = tentity.StockId })).MarkaId
                        };
                        // The brand of each movement comes from its stock card, as the save does.
                        foreach (var x in oldhareket) x.MarkaId = (await dbcontext.FirstAsync<StockMaster>(new { Id = x.StockId })).MarkaId;
                        // The document's movement set is complete with the edited line's values.
                        oldhareket.Add(shmodelold);
                        // Tutar is summed per brand; a single-brand document gives one group
                        // holding the whole total.
                        var oldBrandTotals = oldhareket.GroupBy(x => new { x.MarkaId }, (key, group) => new { MarkaId = key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) }).ToList();

                        // This holds the headers of the new per-brand entries.
                        List<TransactionMasterBase> oldHareketListesi = new List<TransactionMasterBase>();
                        // Each group is turned into a header with one risk-holder detail.
                        foreach (var item in oldBrandTotals)
                        {
                            // The detail carries only the risk group.
                            var td = new TransactionDetailBase();
                            // The header is read by the document id for its customer and dates.
                            TransactionMasterBase m = await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });
                            // The brand total replaces GenelToplam.
                            m.GenelToplam = item.GenelToplam;
                            // Only the risk-holder detail stays on the header.
                            m.transactionDetailBases = new List<TransactionDetailBase>();
                            // A brand with no mapping row ends up in RiskId 0.
                            var stockRiskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = item.MarkaId });

                            // The mapped RiskId is used when the row exists.
                            if (stockRiskMarka != null)
                                td.RiskId = stockRiskMarka.RiskId;
                            else
                                td.RiskId = 0;

                            // The one detail keeps the later First() call from meeting an empty
                            // list.
                            m.transactionDetailBases.Add(td);
                            // The header is kept for the inserts.
                            oldHareketListesi.Add(m);
                        }

                        // These are the stored customer entries of this document and type, to be
                        // removed.
                        var oldCariHarekets = await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.MasterId, IslemTipiId = oldmaster.IslemTipId }, tokenInfo);

                        // No stored entries means no deletes and no reversals.
                        if (oldCariHarekets.Any())
                        {
                            // Each stored entry is handled separately.
                            foreach (var item in oldCariHarekets)
                            {
                                // The header is rebuilt from the stored entry, with its Bakiye as
                                // GenelToplam and its RiskId.
                                TransactionMasterBase m = new TransactionMasterBase
                                {
                                    IslemTipId = 3,
                                    Id = tentity.MasterId,
                                    CariId = item.CariId,
                                    Tarih = item.Tarih,
                                    VadeTarih = item.VadeTarih,
                                    KisiId = item.KisiId,
                                    ProjeId = item.ProjeId,
                                    Onaylandi = item.Onaylandi,
                                    GenelToplam = item.Bakiye,
                                    RiskId = item.RiskId
                                };
                                // The converter reproduces the entry to delete.
                                var oldcarihareket = await m.TransactionMasterToCustomerHareket();
                                // The stored IslemTipiId is put back in place of the 3 used for
                                // conversion.
                                oldcarihareket.IslemTipiId = item.IslemTipiId;

                                // Entries without a customer or with a zero amount are left alone.
                                if (oldcarihareket.CariId > 0 && oldcarihareket.Bakiye != 0)
                                {
                                    // The removed entry is stamped.
                                    oldcarihareket.SetTokenForInsert(tokenInfo);
                                    // The delete is queued before the header update and inserts.
                                    list.Add(new TSqlExec
                                    {
                                        Command = DatabaseCommandHelper.TakeDeleteCommand(oldcarihareket),
                                        Item = oldcarihareket
                                    });

                                    // Flag true builds the removed entry's balance rows.
                                    foreach (var item2 in await oldcarihareket.CustomerHareketToBakiye(true))
                                    {
                                        // Each row is stamped.
                                        item2.SetTokenForInsert(tokenInfo);
                                        // The customer balance upsert is keyed by CariId,
                                        // IsletmeId, FirmaId, SubeId and RiskId.
                                        list.Add(new TSqlExec
                                        {
                                            Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                            Item = item2
                                        });

                                    }
                                }
                            }
                        }

                        // The header takes the document's total, the sum of the brand totals; each
                        // risk group gets an entry of its own total.
                        oldmaster.GenelToplam = oldBrandTotals.Sum(x => x.GenelToplam);
                        // The header with the brand-total sum is stamped.
                        oldmaster.SetTokenForInsert(tokenInfo);
                        // The header update is queued between deletes and inserts.
                        list.Add(new TSqlExec { Command = DatabaseCommandHelper.TakeUpdateCommand(oldmaster), Item = oldmaster });

                        // One customer entry is made per brand group.
                        foreach (var item in oldHareketListesi)
                        {
                            // Each entry is booked to the risk group carried by its header's
                            // single detail.
                            var newcarihareket = await item.TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                            // Zero totals and missing customers create no entry.
                            if (newcarihareket.CariId > 0 && newcarihareket.Bakiye != 0)
                            {
                                // The new entry is stamped.
                                newcarihareket.SetTokenForInsert(tokenInfo);
                                // The document id replaces the @IslemId token as a literal number
                                // in the insert text.
                                list.Add(new TSqlExec
                                {
                                    Command = DatabaseCommandHelper.TakeInsertCommand(newcarihareket).Replace("@IslemId", tentity.MasterId.ToString()),
                                    Item = newcarihareket
                                });

                                // Flag false posts the new amount.
                                foreach (var item2 in await newcarihareket.CustomerHareketToBakiye(false))
                                {
                                    // Each row is stamped.
                                    item2.SetTokenForInsert(tokenInfo);
                                    // The same customer balance upsert adds to or creates the row.
                                    list.Add(new TSqlExec
                                    {
                                        Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                        Item = item2
                                    });

                                }

                            }
                        }
                    }
                    else
                    {
                        // This branch covers TipId 1 without brand entries. The stored entry is
                        // taken from the header before recalculation.
                        var newcarihareket = await oldmaster.TransactionMasterToCustomerHareket();

                        // Only a qualifying stored entry yields rows to take back.
                        if (newcarihareket.CariId > 0 && newcarihareket.Bakiye != 0)
                        {
                            // The flag-true rows wait in customerhareketbakiye for summing.
                            customerhareketbakiye.AddRange(await newcarihareket.CustomerHareketToBakiye(true));
                        }

                        // These are the other stored lines in the stored entry's risk group,
                        // without the edited line.
                        var sameRiskDetails = dbcontext.Listele<Tentity>(new { tentity.MasterId }).Result.Where(x => x.Id != tentity.Id && x.RiskId == newcarihareket.RiskId).ToList();
                        // The detail list is reset so that recalculation sees only these lines.
                        oldmaster.transactionDetailBases = new List<TransactionDetailBase>();
                        // The same-risk lines are added as stored.
                        foreach (var item in sameRiskDetails)
                            oldmaster.transactionDetailBases.Add(item);

                        // The edited line joins with its new values, whatever its RiskId.
                        oldmaster.transactionDetailBases.Add(tentity);

                        //Tutarlar belge deatylardan hsp ediliyor
                        await oldmaster.Hsp_BelgeTumHesaplamalariYapAsync(null);

                        // The recalculated header is stamped.
                        oldmaster.SetTokenForInsert(tokenInfo);
                        // The header update precedes the entry update derived from it.
                        list.Add(new TSqlExec
                        {
                            Command = DatabaseCommandHelper.TakeUpdateCommand(oldmaster),
                            Item = oldmaster
                        });

                        // This is the entry's state after recalculation.
                        var recalculatedCariHareket = await oldmaster.TransactionMasterToCustomerHareket();
                        // A zero amount queues no entry update, while the stored entry's rows
                        // still go into the sum.
                        if (recalculatedCariHareket.CariId > 0 && recalculatedCariHareket.Bakiye != 0)
                        {
                            // The entry is stamped.
                            recalculatedCariHareket.SetTokenForInsert(tokenInfo);
                            // The entry is updated in place.
                            list.Add(new TSqlExec
                            {
                                Command = DatabaseCommandHelper.TakeUpdateCommand(recalculatedCariHareket, UpdateSource.DetailOnly),
                                Item = recalculatedCariHareket
                            });

                            // The new amount's flag-false rows join the collected ones.
                            customerhareketbakiye.AddRange(await recalculatedCariHareket.CustomerHareketToBakiye(false));
                        }

                        // The collected rows are summed and each result is upserted.
                        foreach (var item2 in await customerhareketbakiye.CustomerBakiyeToSumBakiye())
                        {
                            // Each summed row is stamped.
                            item2.SetTokenForInsert(tokenInfo);
                            // This is the customer balance upsert by customer, scope and RiskId.
                            list.Add(new TSqlExec
                            {
                                Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                Item = item2
                            });
                        }

                    }
                }
                else
                {
                    // With KapaliFaturalarCariHareketeIslenmesin on for TipId 1, the stored entry
                    // is only removed, not replaced. It is derived from the header as stored.
                    var newcarihareket = await oldmaster.TransactionMasterToCustomerHareket();
                    // This is a local list, so nothing from other branches mixes into this sum.
                    var ilkCariBakiye = new List<ModelToCustomerBakiye>();
                    // Removal happens only for an approved header with a customer and a non-zero
                    // amount. Otherwise the list stays empty and no customer command is queued.
                    if (oldmaster.Onaylandi && newcarihareket.CariId > 0 && newcarihareket.Bakiye != 0)
                    {
                        // The entry to remove is stamped.
                        newcarihareket.SetTokenForInsert(tokenInfo);
                        // The delete of the stored entry is queued; no new entry follows.
                        list.Add(new TSqlExec
                        {
                            Command = DatabaseCommandHelper.TakeDeleteCommand(newcarihareket),
                            Item = newcarihareket
                        });

                        // The flag-true rows take the removed entry's amount back from the
                        // customer balance.
                        ilkCariBakiye.AddRange(await newcarihareket.CustomerHareketToBakiye(true));

                    }

                    // The collected rows are summed, and each result is upserted.
                    foreach (var item2 in await ilkCariBakiye.CustomerBakiyeToSumBakiye())
                    {
                        // Each row is stamped.
                        item2.SetTokenForInsert(tokenInfo);
                        // This is the customer balance upsert keyed by customer, scope and RiskId.
                        list.Add(new TSqlExec
                        {
                            Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                            Item = item2
                        });
                    }
                }

            }
            else
            {
                // For other TipIds outside IslemTipId 3 and 4, no closed-invoice option is read,
                // and the only choice left is between brand entries and recalculation.
                if (opt.MarkaRiskeGoreCariHareketKaydedilsin)
                {
                    // These are the other stored movements of the document; the edited line's is
                    // dropped.
                    var oldhareket = dbcontext.Listele<StockHareket>(new { IslemId = tentity.MasterId, IslemTipiId = oldmaster.IslemTipId }, tokenInfo).Result.AsEnumerable().Where(x => x.IslemId == tentity.MasterId && x.IslemTipiId == oldmaster.IslemTipId && x.IslemDetayId != tentity.Id).ToList();

                    // The edited line's values form a movement. For example, Fiyat 8, Miktar 5,
                    // IskontoToplam 4 and KdvTutar 7.2 give NetFiyat 36 and Tutar 43.2.
                    StockHareket shmodelold = new StockHareket()
                    {
                        StockId = tentity.StockId,
                        IslemId = tentity.MasterId,
                        IslemTipiId = oldmaster.IslemTipId,
                        IslemDetayId = tentity.Id,
                        BirimId = tentity.BirimId,
                        CikisDepoId = tentity.CikisDepoId.Value,
                        GirisDepoId = tentity.GirisDepoId.Value,
                        Miktar = tentity.Miktar,
                        Tarih = oldmaster.Tarih,
                        BirimFiyat = tentity.Fiyat,
                        NetFiyat = (tentity.Fiyat * tentity.Miktar) - tentity.IskontoToplam,
                        Kdv = tentity.KdvTutar,
                        Tutar = (tentity.Fiyat * tentity.Miktar) - tentity.IskontoToplam + tentity.KdvTutar,
                        FisNo = oldmaster.EntegreSeri + oldmaster.EntegreNo,
                        Aciklama = oldmaster.Aciklama,
                        Aciklama2 = oldmaster.Aciklama2,
                        Aciklama3 = oldmaster.Aciklama3,
                        MarkaId = (await dbcontext.FirstAsync<StockMaster>(new { Id = tentity.StockId })).MarkaId
                    };
                    // The brand of each movement comes from its stock card, as the save does.
                    foreach (var x in oldhareket) x.MarkaId = (await dbcontext.FirstAsync<StockMaster>(new { Id = x.StockId })).MarkaId;
                    // The movement set now reflects the edit.
                    oldhareket.Add(shmodelold);
                    // Tutar is summed per MarkaId into the brand totals.
                    var oldBrandTotals = oldhareket.GroupBy(x => new { x.MarkaId }, (key, group) => new { MarkaId = key.MarkaId, GenelToplam = group.Sum(x => x.Tutar) }).ToList();

                    // This holds the headers for the new per-brand entries.
                    List<TransactionMasterBase> oldHareketListesi = new List<TransactionMasterBase>();
                    // Each brand group becomes one header.
                    foreach (var item in oldBrandTotals)
                    {
                        // The detail carries only the brand's risk group.
                        var td = new TransactionDetailBase();
                        // The header is read by the document id so that the entry inherits its
                        // customer and dates.
                        TransactionMasterBase m = await dbcontext.FirstAsync<Tentity2>(new { Id = tentity.MasterId });
                        // The group total is set as the amount.
                        m.GenelToplam = item.GenelToplam;
                        // Only the risk-holder detail is kept.
                        m.transactionDetailBases = new List<TransactionDetailBase>();
                        // A brand with no mapping row falls into RiskId 0.
                        var stockRiskMarka = await dbcontext.FirstAsync<StockRiskMarka>(new { MarkaId = item.MarkaId });

                        // The mapped risk group is used when found.
                        if (stockRiskMarka != null)
                            td.RiskId = stockRiskMarka.RiskId;
                        else
                            td.RiskId = 0;

                        // The single detail serves the later First() call.
                        m.transactionDetailBases.Add(td);
                        // The header is kept for the inserts.
                        oldHareketListesi.Add(m);
                    }

                    // These are the stored customer entries of the document and type, all
                    // candidates for removal.
                    var oldCariHarekets = await dbcontext.Listele<CustomerHareket>(new { IslemId = tentity.MasterId, IslemTipiId = oldmaster.IslemTipId }, tokenInfo);

                    // With no stored entries, only the header update and inserts are queued.
                    if (oldCariHarekets.Any())
                    {
                        // Each stored entry gets its own delete and reversal.
                        foreach (var item in oldCariHarekets)
                        {
                            // The header is rebuilt from the stored entry so that the converter
                            // reproduces it.
                            TransactionMasterBase m = new TransactionMasterBase
                            {
                                IslemTipId = 3,
                                Id = tentity.MasterId,
                                CariId = item.CariId,
                                Tarih = item.Tarih,
                                VadeTarih = item.VadeTarih,
                                KisiId = item.KisiId,
                                ProjeId = item.ProjeId,
                                Onaylandi = item.Onaylandi,
                                GenelToplam = item.Bakiye,
                                RiskId = item.RiskId
                            };
                            // The converter yields the movement to delete.
                            var oldcarihareket = await m.TransactionMasterToCustomerHareket();
                            // The stored IslemTipiId is restored in place of the conversion's 3.
                            oldcarihareket.IslemTipiId = item.IslemTipiId;

                            // Zero-amount or customerless entries are skipped.
                            if (oldcarihareket.CariId > 0 && oldcarihareket.Bakiye != 0)
                            {
                                // The entry to remove is stamped.
                                oldcarihareket.SetTokenForInsert(tokenInfo);
                                // The delete is queued before the header update and inserts.
                                list.Add(new TSqlExec
                                {
                                    Command = DatabaseCommandHelper.TakeDeleteCommand(oldcarihareket),
                                    Item = oldcarihareket
                                });

                                // Flag true builds the removed entry's balance rows.
                                foreach (var item2 in await oldcarihareket.CustomerHareketToBakiye(true))
                                {
                                    // Each row is stamped.
                                    item2.SetTokenForInsert(tokenInfo);
                                    // This is the customer balance upsert.
                                    list.Add(new TSqlExec
                                    {
                                        Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                        Item = item2
                                    });

                                }
                            }
                        }
                    }

                    // The header takes the document's total, the sum of the brand totals; each
                    // risk group gets an entry of its own total.
                    oldmaster.GenelToplam = oldBrandTotals.Sum(x => x.GenelToplam);
                    // The header with the summed brand totals is stamped.
                    oldmaster.SetTokenForInsert(tokenInfo);
                    // The header update sits between the removals and the inserts.
                    list.Add(new TSqlExec { Command = DatabaseCommandHelper.TakeUpdateCommand(oldmaster), Item = oldmaster });

                    // One entry is made per brand group.
                    foreach (var item in oldHareketListesi)
                    {
                        // The risk group comes from the header's single detail.
                        var newcarihareket = await item.TransactionMasterToCustomerHareket(item.transactionDetailBases.First().RiskId);

                        // Zero-total groups create nothing.
                        if (newcarihareket.CariId > 0 && newcarihareket.Bakiye != 0)
                        {
                            // The new entry is stamped.
                            newcarihareket.SetTokenForInsert(tokenInfo);
                            // The document id is written into the insert text in place of
                            // @IslemId.
                            list.Add(new TSqlExec
                            {
                                Command = DatabaseCommandHelper.TakeInsertCommand(newcarihareket).Replace("@IslemId", tentity.MasterId.ToString()),
                                Item = newcarihareket
                            });

                            // Flag false posts the new amount.
                            foreach (var item2 in await newcarihareket.CustomerHareketToBakiye(false))
                            {
                                // Each row is stamped.
                                item2.SetTokenForInsert(tokenInfo);
                                // The same upsert adds to or creates the balance row.
                                list.Add(new TSqlExec
                                {
                                    Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                                    Item = item2
                                });

                            }

                        }
                    }
                }
                else
                {
                    // Without brand entries, the stored entry is first derived from the header as
                    // recorded.
                    var newcarihareket = await oldmaster.TransactionMasterToCustomerHareket();

                    // Only a qualifying stored entry yields rows to take back.
                    if (newcarihareket.CariId > 0 && newcarihareket.Bakiye != 0)
                    {
                        // The flag-true rows are held for summing.
                        customerhareketbakiye.AddRange(await newcarihareket.CustomerHareketToBakiye(true));
                    }

                    // Only the other stored lines of the entry's risk group are used for
                    // recalculation here.
                    var sameRiskDetails = dbcontext.Listele<Tentity>(new { tentity.MasterId }).Result.Where(x => x.Id != tentity.Id && x.RiskId == newcarihareket.RiskId).ToList();
                    // The detail list is reset before the same-risk lines are added.
                    oldmaster.transactionDetailBases = new List<TransactionDetailBase>();
                    // The other lines of the risk group are added as stored.
                    foreach (var item in sameRiskDetails)
                        oldmaster.transactionDetailBases.Add(item);

                    // The edited line is added with its new values whatever its RiskId.
                    oldmaster.transactionDetailBases.Add(tentity);

                    //Tutarlar belge deatylardan hsp ediliyor
                    await oldmaster.Hsp_BelgeTumHesaplamalariYapAsync(null);

                    // The recalculated header is stamped.
                    oldmaster.SetTokenForInsert(tokenInfo);
                    // The header update precedes the entry update.
                    list.Add(new TSqlExec
                    {
                        Command = DatabaseCommandHelper.TakeUpdateCommand(oldmaster),
                        Item = oldmaster
                    });

                    // This is the entry rebuilt from the recalculated header.
                    var recalculatedCariHareket = await oldmaster.TransactionMasterToCustomerHareket();
                    // A zero result queues no entry update, but the stored entry's rows are still
                    // summed and applied.
                    if (recalculatedCariHareket.CariId > 0 && recalculatedCariHareket.Bakiye != 0)
                    {
                        // The entry is stamped.
                        recalculatedCariHareket.SetTokenForInsert(tokenInfo);
                        // The entry is updated in place.
                        list.Add(new TSqlExec
                        {
                            Command = DatabaseCommandHelper.TakeUpdateCommand(recalculatedCariHareket, UpdateSource.DetailOnly),
                            Item = recalculatedCariHareket
                        });

                        // The new amount's flag-false rows join the collected ones.
                        customerhareketbakiye.AddRange(await recalculatedCariHareket.CustomerHareketToBakiye(false));
                    }

                    // The rows are summed and each result is upserted.
                    foreach (var item2 in await customerhareketbakiye.CustomerBakiyeToSumBakiye())
                    {
                        // Each row is stamped.
                        item2.SetTokenForInsert(tokenInfo);
                        // This is the customer balance upsert by customer, scope and RiskId.
                        list.Add(new TSqlExec
                        {
                            Command = "if exists (select Id from TblCustomerBakiye \n\t\t\twhere \n\t\t\t\tCariId = @CariId AND\n\t\t\t\tIsletmeId = @IsletmeId AND\n\t\t\t\tFirmaId = @FirmaId AND\n\t\t\t\tSubeId = @SubeId AND\n\t\t        RiskId = @RiskId)\nbegin\n\tupdate \n\t\tTblCustomerBakiye \n\tset \n\t\tBakiye = Bakiye + @Bakiye  \n\twhere \n\t\tCariId = @CariId AND\n        IsletmeId = @IsletmeId AND\n\t\tFirmaId = @FirmaId AND\n\t\tSubeId = @SubeId AND\n\t\tRiskId = @RiskId\nend\nelse\nbegin\n   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\nend",
                            Item = item2
                        });
                    }
                }
            }
        }

        #endregion

        // Only here does anything reach the database: every queued command runs in list order. A
        // throw anywhere above leaves the list unexecuted, so no partial set is written by this
        // method.
        return await dbcontext.ExecuteAsync(list, true);
    }
}
