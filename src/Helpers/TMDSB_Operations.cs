/*
 * Turns a saved transaction master and its details into an ordered list of SQL commands, or, for a
 * single detail, inserts its stock movement at once. InsertQueryList first queues one stock
 * movement insert per detail. For types 3 and 4 it then either removes the stock and account
 * entries already stored for the referenced waybill, or posts new account entries, optionally
 * split by brand risk. Every account entry's balance changes go through the shared upsert text,
 * and the detailssofor rows are appended last. The list is only built here; the caller executes
 * it.
 */
using Telvenor.Data;
using Telvenor.EnumLibrary;
using Telvenor.Exceptions;
using Telvenor.Helper;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model;
using GalbeLor.Stock.Model.Entities;

namespace GalbeLor.Stock.Context.Helpers;

public static partial class TMDSB_Operations
{
    private const string CustomerBalanceUpsert =
        "if exists (select Id from TblCustomerBakiye \n" +
        "\t\t\twhere \n" +
        "\t\t\t\tCariId = @CariId AND\n" +
        "\t\t\t\tIsletmeId = @IsletmeId AND\n" +
        "\t\t\t\tFirmaId = @FirmaId AND\n" +
        "\t\t\t\tSubeId = @SubeId AND\n" +
        "\t\t        RiskId = @RiskId)\n" +
        "begin\n" +
        "\tupdate \n" +
        "\t\tTblCustomerBakiye \n" +
        "\tset \n" +
        "\t\tBakiye = Bakiye + @Bakiye  \n" +
        "\twhere \n" +
        "\t\tCariId = @CariId AND\n" +
        "        IsletmeId = @IsletmeId AND\n" +
        "\t\tFirmaId = @FirmaId AND\n" +
        "\t\tSubeId = @SubeId AND\n" +
        "\t\tRiskId = @RiskId\n" +
        "end\n" +
        "else\n" +
        "begin\n" +
        "   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)\n" +
        "   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)\n" +
        "end";

    /// <summary>
    /// Commands come out in a fixed order: stock movement inserts, then the waybill deletes or
    /// account inserts with their balance upserts, then detailssofor inserts. Only IslemTipId 3 and
    /// 4 touch customer accounts, and both require an IrsaliyeId before any account command is
    /// queued.
    /// </summary>
    public static async Task<List<TSqlExec>> InsertQueryList<Tentity, Tentity2, Tentity3>(
        this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, List<Tentity2> details, List<Tentity3> detailssofor
    )
        where Tentity : TransactionMasterBase
        where Tentity2 : TransactionDetailBase
        where Tentity3 : TransactionMasterSoforBase
    {
        var sqlExec = new List<TSqlExec>();
        // Kept beside the commands so the type 4 brand split can read each movement's StockId and
        // Tutar.
        var stockHarekets = new List<StockHareket>();

        #region Stock Operations

        for (var i = 0; i < details.Count; i++)
        {
            var det = details[i];
            // Amounts come from the detail, and dates, type and reference come from the master.
            // Tutar is set to ToplamTutar, and IslemId takes the master's Id as it stands at this
            // point.
            var stRecord = new StockHareket
            {
                StockId = det.StockId,
                DepoId = det.DepoId,
                BirimMiktar = det.StokBirimMiktar,
                Miktar = det.StokMiktar,
                BirimId = det.StokBirimId ?? 0,
                Normal = tentity.Normal,
                IskontoToplam = det.IskontoToplam,
                ToplamTutar = det.ToplamTutar,
                ToplamVergi = det.ToplamVergi,
                Tutar = det.ToplamTutar,
                ReferansId = tentity.ReferansId,
                Tarih = tentity.Tarih,
                Vade = tentity.VadeTarih,
                IslemTipiId = tentity.IslemTipId,
                IslemId = tentity.Id,
                IslemDetayId = det.Id,
                TeslimMiktar = det.TeslimMiktar,
                BakiyeMiktar = det.BakiyeMiktar,
                CariBakiye = det.CariBakiye,
                StockSeriId = det.StockSeriId,
                AgirlikToplam = det.AgirlikNet,
            };
            stRecord.SetTokenForInsert(tokenInfo);
            stockHarekets.Add(stRecord);
            // Only the command text is produced here; nothing runs until the caller executes the
            // list.
            sqlExec.Add(new TSqlExec { Command = DatabaseCommandHelper.TakeInsertCommand(stRecord), Item = stRecord });
        }

#endregion

        #region CARI HAREKET BLOCK

        if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
        {
            // Options are read only for these two types; their flags decide whether the customer
            // account is touched.
            var options = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);
            // This check also applies to type 4, although only the type 3 branch reads IrsaliyeId
            // below.
            if (!tentity.IrsaliyeId.HasIntValue()) throw new TelvenorException("Irsaliye Id Bos Olamaz,");
            switch (tentity.IslemTipId)
            {
                case 3:
                {
                    // Finds the stock movements stored for the referenced waybill under
                    // IslemTipiId 3. For each one it appends the commands StockTransactionsDelete
                    // returns, using a new empty detail as the receiver every time.
                    var stokHarl = await dbcontext.Listele<StockHareket>(new
                    {
                        IslemId = tentity.IrsaliyeId, IslemTipiId = 3
                    }, tokenInfo, false);
                    if (stokHarl.Any())
                    {
                        foreach (var har in stokHarl)
                        {
                            var tmpDet = new TransactionDetailBase();
                            sqlExec.AddRange(await tmpDet.StockTransactionsDelete<TransactionDetailBase, Tentity>(tokenInfo, dbcontext, tentity, har));
                        }
                    }

                    // With TipId 1 both flags must be off; otherwise only the waybill flag
                    // matters. Example: TipId 1, waybill flag off and closed-invoice flag on gives
                    // false, so the stored account entries are left as they are.
                    var shouldTouchCustomer = tentity.TipId == 1 ? (!options.IrsaliyelerCariHareketeIslenmesin && !options.KapaliFaturalarCariHareketeIslenmesin) : !options.IrsaliyelerCariHareketeIslenmesin;
                    if (shouldTouchCustomer)
                    {
                        foreach (var existing in await dbcontext.Listele<CustomerHareket>(new
                        {
                            IslemId = tentity.IrsaliyeId, IslemTipiId = 3
                        }, tokenInfo, false))
                        {
                            // Rebuilds a type 3 master from each stored account entry (one per brand
                            // risk when split) so the delete command and the reversing balances match
                            // what was recorded, with the stored Bakiye as GenelToplam and its RiskId.
                            var tempMaster = new TransactionMasterBase
                            {
                                IslemTipId = 3,
                                Id = tentity.IrsaliyeId.Value,
                                CariId = existing.CariId,
                                Tarih = existing.Tarih,
                                VadeTarih = existing.VadeTarih,
                                KisiId = existing.KisiId,
                                ProjeId = existing.ProjeId,
                                Onaylandi = existing.Onaylandi,
                                GenelToplam = existing.Bakiye,
                                TipId = tentity.TipId,
                                RiskId = existing.RiskId
                            };
                            var ch = await tempMaster.TransactionMasterToCustomerHareket();
                            // Entries with no customer or a zero amount are skipped, so no delete
                            // or balance change is queued for them.
                            if (ch.CariId > 0 && ch.Bakiye != 0)
                            {
                                ch.SetTokenForInsert(tokenInfo);
                                // Deletes the stored entry that matches the rebuilt one.
                                // CustomerHareketToBakiye(true) yields the balance changes
                                // upserted after it, whereas the insert paths below pass false.
                                sqlExec.Add(new TSqlExec { Command = DatabaseCommandHelper.TakeDeleteCommand(ch, DeleteSource.All), Item = ch });
                                var balances = await ch.CustomerHareketToBakiye(true);
                                foreach (var b in balances)
                                {
                                    b.SetTokenForInsert(tokenInfo);
                                    sqlExec.Add(new TSqlExec { Command = CustomerBalanceUpsert, Item = b });
                                }
                            }
                        }
                    }

                    break;
                }

#region islemtipi 4 irsaliye plasiyer

                case 4:
                {
                    bool shouldUpdateCari;
                    if (tentity.IslemTipId == 3 || tentity.IslemTipId == 4)
                    {
                        // Inside this case IslemTipId is 4, so this branch is taken. It gives the
                        // same result as the case 3 condition: waybill flag off and, for TipId 1,
                        // the closed-invoice flag off too.
                        shouldUpdateCari = !options.IrsaliyelerCariHareketeIslenmesin && (tentity.TipId != 1 || !options.KapaliFaturalarCariHareketeIslenmesin);
                    }
                    else
                    {
                        shouldUpdateCari = tentity.TipId != 1 || !options.KapaliFaturalarCariHareketeIslenmesin;
                    }

                    if (shouldUpdateCari)
                    {
                        // When this option is on, one account entry is written per brand found
                        // among the movements instead of one for the whole master.
                        if (options.MarkaRiskeGoreCariHareketKaydedilsin)
                        {
                            var brandRows = new List<(long markaId, double tutar)>();
                            foreach (var sh in stockHarekets)
                            {
                                // Looks up each movement's stock to get its brand; a stock without
                                // a brand is grouped under 0.
                                var stock = await dbcontext.FirstAsync<StockMaster>(new { Id = sh.StockId });
                                brandRows.Add((stock.MarkaId ?? 0, sh.Tutar));
                            }

                            // Sums Tutar per brand. Example: movements of 100 and 50 for brand 5
                            // and 30 for a stock without a brand give two groups, 5 with 150 and 0
                            // with 30.
                            var groups = brandRows
                                .GroupBy(x => x.markaId)
                                .Select(g => new { MarkaId = g.Key, GenelToplam = g.Sum(x => x.tutar) })
                                .ToList();

                            var mastersByBrand = new List<TransactionMasterBase>();
                            foreach (var g in groups)
                            {
                                var detailForRisk = new TransactionDetailBase();
                                // The brand's risk id is carried on a placeholder detail; when no
                                // StockRiskMarka row matches, the risk id is 0.
                                var risk = await dbcontext.FirstAsync<StockRiskMarka>(new
                                {
                                    MarkaId = g.MarkaId
                                });
                                detailForRisk.RiskId = risk?.RiskId ?? 0L;
                                // Copies the master's header fields but replaces GenelToplam with
                                // the brand sum. The copy keeps the master's own RiskId, while the
                                // brand risk is passed separately below.
                                var m = new TransactionMasterBase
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
                                    GenelToplam = g.GenelToplam,
                                    RiskId = tentity.RiskId,
                                    transactionDetailBases = new() { detailForRisk }
                                };
                                mastersByBrand.Add(m);
                            }

                            foreach (var m in mastersByBrand)
                            {
                                long? riskId = m.transactionDetailBases.First().RiskId;

                                // The brand risk is handed to the conversion explicitly, so
                                // entries and balances of brands with different risks use
                                // different risk keys.
                                var ch = await m.TransactionMasterToCustomerHareket(riskId);
                                if (ch.CariId > 0 && ch.Bakiye != 0)
                                {
                                    ch.SetTokenForInsert(tokenInfo);
                                    // The master's id is written into the insert text in place of
                                    // @IslemId, which ties every brand entry to this master.
                                    sqlExec.Add(new TSqlExec { Command = DatabaseCommandHelper.TakeInsertCommand(ch).Replace("@IslemId", tentity.Id.ToString()), Item = ch });
                                    // Each returned balance is upserted, so two brands with
                                    // different risks update two separate balance rows.
                                    var balances = await ch.CustomerHareketToBakiye(false);
                                    foreach (var b in balances)
                                    {
                                        b.SetTokenForInsert(tokenInfo);
                                        sqlExec.Add(new TSqlExec { Command = CustomerBalanceUpsert, Item = b });
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without the brand split, the master itself is converted into a
                            // single account entry.
                            var ch = await tentity.TransactionMasterToCustomerHareket();
                            if (ch.CariId > 0 && ch.Bakiye != 0)
                            {
                                ch.SetTokenForInsert(tokenInfo);
                                // IslemId is the saved master's id, as in the brand branch above.
                                sqlExec.Add(new TSqlExec { Command = DatabaseCommandHelper.TakeInsertCommand(ch), Item = ch });
                                var balances = await ch.CustomerHareketToBakiye(false);
                                foreach (var b in balances)
                                {
                                    b.SetTokenForInsert(tokenInfo);
                                    sqlExec.Add(new TSqlExec { Command = CustomerBalanceUpsert, Item = b });
                                }
                            }
                        }
                    }

                    break;
                }

#endregion
            }
        }

#endregion

        #region Stock Master Sofor

        for (var i = 0; i < detailssofor.Count; i++)
        {
            var det = detailssofor[i];
            // Each row is marked New and stamped so it is treated as an insert. The command is
            // tagged MasterSofor and keeps the row's current Id as TempId.
            det.ActionStatus = TokenActionStatus.New;
            det.SetTokenForInsert(tokenInfo);
            sqlExec.Add(new TSqlExec
            {
                Command = DatabaseCommandHelper.TakeInsertCommand(det),
                Item = det,
                Tip = TSqlExecType.MasterSofor,
                TempId = det.Id
            });
        }

#endregion

        
        // The list is empty only when there are no details, no account commands and no
        // detailssofor rows.
        return sqlExec;
    }

    #region insert tsqlexec

    /// <summary>
    /// Builds, stamps and inserts the stock movement of a single detail; returns the rows it
    /// changed.
    /// </summary>
    public static async Task<long> InsertTSqlExecEx<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo,
        TSqlContext dbcontext)
        where Tentity : TransactionDetailBase where Tentity2 : TransactionMasterBase
    {

        #region STOCK OPERATIONS

        // Unlike InsertQueryList, header values come from tentity.transactionMaster, which must be
        // set, and IslemId is the detail's MasterId.
        StockHareket stockHareket = new StockHareket()
        {
            StockId = tentity.StockId,
            DepoId = tentity.DepoId,
            BirimMiktar = tentity.StokBirimMiktar,
            Miktar = tentity.StokMiktar,
            BirimId = tentity.StokBirimId ?? 0,
            Normal = tentity.transactionMaster.Normal,
            IskontoToplam = tentity.IskontoToplam,
            ToplamTutar = tentity.ToplamTutar,
            ToplamVergi = tentity.ToplamVergi,
            Tutar = tentity.ToplamTutar,
            ReferansId = tentity.transactionMaster.ReferansId,
            Tarih = tentity.transactionMaster.Tarih,
            Vade = tentity.transactionMaster.VadeTarih,
            IslemTipiId = tentity.transactionMaster.IslemTipId,
            IslemId = tentity.MasterId,
            IslemDetayId = tentity.Id,
            TeslimMiktar = tentity.TeslimMiktar,
            BakiyeMiktar = tentity.BakiyeMiktar,
            CariBakiye = tentity.CariBakiye,
            StockSeriId = tentity.StockSeriId,
            AgirlikToplam = tentity.AgirlikNet,
        };
        stockHareket.SetTokenForInsert(tokenInfo);

        #endregion

        // Runs a one-command list immediately instead of returning it to the caller, and passes
        // back the count ExecuteAsync reports.
        return await dbcontext.ExecuteAsync(new List<TSqlExec> { new() { Command = DatabaseCommandHelper.TakeInsertCommand(stockHareket), Item = stockHareket } }, true);
    }

    #endregion
}
