/*
 * Posts a stock transaction detail and the balances that follow from it. It builds one shared list
 * of TSqlExec commands and runs it once through dbcontext.Execute. Both methods first create the
 * header, which must come back as a StockHareket, and the detail. They then post stock, Maliyet,
 * ValMaliyet, BirimDonusum and Skt balances for the detail and its StockMaster, followed by
 * customer movements with their balances, master-movement Maliyet postings and Recete balances.
 * Create also collects signed customer risk amounts and posts risk balances from them, while
 * CreateWithOutCustomerMasterBakiye skips those and can append a raw TStockSevkiyatDus insert
 * instead.
 */
using System;
using System.Linq.Expressions;
using GalbeLor.Stock.Model;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Telvenor.Helper;
using Telvenor.Model.General;
using Microsoft.EntityFrameworkCore;
using Dapper;
using System.Transactions;
using Telvenor.Data;
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model.Entities;
using GalbeLor.General.Model;
using Telvenor.Exceptions;

namespace GalbeLor.Stock.Context
{
    public static partial class TransactionTSqlExecExtention
    {

        /// <summary>
        /// Tentity2 is used only to resolve the transaction movement type through
        /// GetTransactionHareketTipi&lt;Tentity2&gt;. The detail, its header and the active options
        /// drive the other steps. The returned long is the detail's TransactionMasterId, read after
        /// the batch has run.
        /// </summary>
        public static async Task<long> Create<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext)
            where Tentity : TransactionDetailBase where Tentity2 : TransactionMasterBase
        {

            // Every posting below receives this same list. This method does not run it until
            // dbcontext.Execute at the end, so an exception thrown while the postings are being
            // built stops the method before that call.
            List<TSqlExec> sqlCommandBase = new List<TSqlExec>();
            // The header must be a StockHareket. The as cast yields null for any other type, and
            // hareket is dereferenced throughout the method without a check.
            var hareket = (await tentity.TransactionMaster.Create(tokenInfo, sqlCommandBase)) as StockHareket;
            // The detail is created with the same list right after its header, and the balance
            // mappings below read fields of both.
            await tentity.Create(tokenInfo, dbcontext, sqlCommandBase);
            // Birim1_2_Donusum from the active stock options is read once and passed to the stock,
            // Maliyet, ValMaliyet, BirimDonusum, Skt and Recete mappings.
            var donusum = dbcontext.FenbenixStockOptions.GetAktif().Birim1_2_Donusum;
            // Detail-level stock balances are steered by PozitifFiiliStok, DovizNoStok and the
            // movement type's StockBakiyeCalismaTip. The result is enumerated directly, so the
            // mapping must return a list, possibly empty, rather than null.
            var bakiye = (await tentity.ModelToStockBakiye(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
            foreach (var item in bakiye)
            {
                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
            }
            // This is the same stock balance at the StockMaster level. A null result means nothing
            // is posted for the master.
            var masterBakiye = (await tentity.StockMaster.ToStockBakiye(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
            if (masterBakiye != null)
            {
                await masterBakiye.Create(tokenInfo, dbcontext, sqlCommandBase);
            }
            // Maliyet balances use the Maliyet-side settings instead: PozitifFiiliMaliyet,
            // DovizNoMaliyet and StockMaliyetCalismaTip.
            var bakiyeMaliyet = (await tentity.ModelToStockMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
            foreach (var item in bakiyeMaliyet)
            {
                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
            }
            var masterBakiyeMaliyet = (await tentity.StockMaster.ToStockMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
            if (masterBakiyeMaliyet != null)
                await masterBakiyeMaliyet.Create(tokenInfo, dbcontext, sqlCommandBase);

            // ValMaliyet balances are posted only when the movement type sets ValMaliyetCalisma.
            // They pass DovizNoVMaliyet rather than DovizNoMaliyet, and each result may be null
            // and is then skipped.
            if (hareket.StockHareketTipi.ValMaliyetCalisma)
            {
                var bakiyeValMaliyet = (await tentity.ModelToStockValMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoVMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                if (bakiyeValMaliyet != null)
                    await bakiyeValMaliyet.Create(tokenInfo, dbcontext, sqlCommandBase);

                var masterValBakiyeMaliyet = (await tentity.StockMaster.ToStockValMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoVMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                if (masterValBakiyeMaliyet != null)
                    await masterValBakiyeMaliyet.Create(tokenInfo, dbcontext, sqlCommandBase);
            }

            // BirimDonusum balances depend on the active stock option
            // StockOzelDurumSistemiKullanimi rather than on the movement type, and they reuse the
            // Maliyet-side arguments.
            if (dbcontext.FenbenixStockOptions.GetAktif().StockOzelDurumSistemiKullanimi)
            {
                var bakiyeBirimDonusum = (await tentity.ModelToStockBirimDonusum(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                if (bakiyeBirimDonusum != null)
                    await bakiyeBirimDonusum.Create(tokenInfo, dbcontext, sqlCommandBase);
            }

            // Skt balances take the same stock-side arguments as the plain stock balances, and
            // their list is also enumerated without a null check.
            var bakiyeSkt = (await tentity.ModelToStockBakiyeSkt(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
            foreach (var item in bakiyeSkt)
            {
                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
            }
            // masterBakiye is reused here. ToStockBakiyeSkt's result has to fit the type inferred
            // from ToStockBakiye, and the earlier master stock balance has already been created,
            // so overwriting the variable drops nothing.
            masterBakiye = (await tentity.StockMaster.ToStockBakiyeSkt(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
            if (masterBakiye != null)
            {
                await masterBakiye.Create(tokenInfo, dbcontext, sqlCommandBase);
            }

            // Risk entries are pairs of (customer id, signed DovizTutariLocal). A null id is kept
            // here and skipped when posting. Both blocks below can add entries, so one customer
            // may appear more than once.
            var risks = new List<Tuple<long?, double>>();

            // For CarikMi movement types, the master movement's customer gets +DovizTutariLocal.
            // On ACIKHESAP payment, the movement's own customer gets the negative. With 250 this
            // gives (master, 250) and (own, -250).
            if (hareket.StockHareketTipi.CarikMi)
            {
                if (hareket.MasterHareket != null && hareket.MasterHareket.CustomerMasterId != null)
                    risks.Add(new Tuple<long?, double>(hareket.MasterHareket.CustomerMasterId, hareket.DovizTutariLocal));
                if (hareket.OdemeSekli == OdemeSekliTip.ACIKHESAP)
                    risks.Add(new Tuple<long?, double>(hareket.CustomerMasterId, 0 - hareket.DovizTutariLocal));
            }

            // Resolves the movement type through Tentity2 and dbcontext. Its MasterHareket
            // settings decide whether the second block of risk entries runs and which signs it
            // uses.
            var tmHareketTipi = hareket.GetTransactionHareketTipi<Tentity2>(dbcontext);

            // MasterHareketCalismaTip picks the signs. A value of 0 gives the master's customer
            // +amount and the own customer -amount, and any other value reverses them. With 250
            // and a tip of 1 the entries are (master, -250) and (own, 250).
            if (tmHareketTipi.MasterHareket.MasterMusteriGetir)
            {
                if (hareket.MasterHareket != null && hareket.MasterHareket.CustomerMasterId != null)
                    risks.Add(new Tuple<long?, double>(hareket.MasterHareket.CustomerMasterId, tmHareketTipi.MasterHareket.MasterHareketCalismaTip == 0 ? hareket.DovizTutariLocal : (0 - hareket.DovizTutariLocal)));
                if (hareket.OdemeSekli == OdemeSekliTip.ACIKHESAP)
                    risks.Add(new Tuple<long?, double>(hareket.CustomerMasterId, tmHareketTipi.MasterHareket.MasterHareketCalismaTip == 0 ? 0 - hareket.DovizTutariLocal : hareket.DovizTutariLocal));
            }

            // Maps the header and its master movement into two customer movements. Both use the
            // customer-side PozitifFiiliStok but the stock-side DovizNoStok.
            var customerHareket = (await tentity.TransactionMaster.ModelToCustomerHareket(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok));
            var customerHareketMaster = (await tentity.TransactionMaster.MasterHareket.ModelToCustomerHareket(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok));

            // The customer id comes from StockRisk.Ref, overwriting whatever the mapping set. If
            // Ref is nullable, the cast throws when it is empty. The master-side movement prefers
            // the master movement's customer and falls back to the same Ref.
            customerHareket.CustomerMasterId = (long)hareket.StockRisk.Ref;
            customerHareketMaster.CustomerMasterId = hareket.MasterHareket?.CustomerMasterId != null ? (long)hareket.MasterHareket.CustomerMasterId : (long)hareket.StockRisk.Ref;

            // Customer balances are posted only when the mapped customer movement belongs to a
            // transaction header. The customer movement's own Create writes into the same batch.
            if (customerHareket.TransactionMasterId != null)
            {
                await customerHareket.Create(tokenInfo, dbcontext, sqlCommandBase);
                // DovizYapisiVarmi is read by reflection from the runtime type, so that type must
                // expose a public property of that name holding a bool. True routes to the Doviz
                // balances and false to the plain balances.
                if ((bool)customerHareket.GetType().GetProperty("DovizYapisiVarmi").GetValue(customerHareket, null))
                {
                    // Doviz balances come back as a list of lists, and every inner item is
                    // created. A null outer result posts nothing.
                    var bakiyelerDovizli = (await customerHareket.ModelToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (bakiyelerDovizli != null)
                        foreach (var bakiyeDovizli in bakiyelerDovizli)
                        {
                            foreach (var item in bakiyeDovizli)
                            {
                                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                            }
                        }
                    // Customer-master Doviz balances are posted after the movement-level ones and
                    // are skipped when null.
                    var masterBakiyeDovizli = (await customerHareket.CustomerMaster.ToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (masterBakiyeDovizli != null)
                        foreach (var item in masterBakiyeDovizli)
                        {
                            await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                        }
                }
                else
                {
                    // bakiyeDizi is enumerated directly, so ModelToCustomerBakiye must return a
                    // list. The CustomerMaster balance below may be null and is then skipped.
                    var bakiyeDizi = (await customerHareket.ModelToCustomerBakiye(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    foreach (var item in bakiyeDizi)
                    {
                        await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                    }
                    var masterBakiye1 = (await customerHareket.CustomerMaster.ToCustomerBakiye(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (masterBakiye1 != null)
                        await masterBakiye1.Create(tokenInfo, dbcontext, sqlCommandBase);
                }
            }

            // The master-side customer movement goes through the same steps as the one above,
            // posted only when it carries a TransactionMasterId, with one addition in its plain
            // branch.
            if (customerHareketMaster.TransactionMasterId != null)
            {
                await customerHareketMaster.Create(tokenInfo, dbcontext, sqlCommandBase);
                if ((bool)customerHareketMaster.GetType().GetProperty("DovizYapisiVarmi").GetValue(customerHareketMaster, null))
                {
                    var bakiyelerDovizli = (await customerHareketMaster.ModelToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (bakiyelerDovizli != null)
                        foreach (var bakiyeDovizli in bakiyelerDovizli)
                        {
                            foreach (var item in bakiyeDovizli)
                            {
                                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                            }
                        }
                    var masterBakiyeDovizli = (await customerHareketMaster.CustomerMaster.ToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (masterBakiyeDovizli != null)
                        foreach (var item in masterBakiyeDovizli)
                        {
                            await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                        }
                }
                else
                {
                    var bakiyeDizi = (await customerHareketMaster.ModelToCustomerBakiye(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    foreach (var item in bakiyeDizi)
                    {
                        await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                    }
                    var masterBakiye1 = (await customerHareketMaster.CustomerMaster.ToCustomerBakiye(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (masterBakiye1 != null)
                        await masterBakiye1.Create(tokenInfo, dbcontext, sqlCommandBase);

                    // Only in this plain branch of the master-side movement, StockDovizli adds
                    // Doviz balances as well. Both mappings get an extra argument of 1 that the
                    // earlier Doviz calls do not pass.
                    if (customerHareketMaster.StockDovizli)
                    {
                        var bakiyeDiziDoviz = (await customerHareketMaster.ModelToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok, 1));
                        if (bakiyeDiziDoviz != null)
                            foreach (var item in bakiyeDiziDoviz)
                            {
                                foreach (var bakiyeDoviz in item)
                                {
                                    await bakiyeDoviz.Create(tokenInfo, dbcontext, sqlCommandBase);
                                }
                            }

                        var masterBakiye1Doviz = (await customerHareketMaster.CustomerMaster.ToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok, 1));
                        if (masterBakiye1Doviz != null)
                            foreach (var item in masterBakiye1Doviz)
                            {
                                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                            }
                    }
                }
            }

            // Each risk entry with a customer id posts up to three records: a Mariya balance, a
            // list of Marka balances and one MarkaHesapla balance. The amount is Item2 times 0 for
            // CarikMi movement types and times 1 otherwise. With CarikMi every posted amount is 0
            // (250 * 0 = 0), while in any other case -250 stays -250.
            foreach (var tuple in risks)
            {
                if (tuple.Item1 != null)
                {
                    // RiskDovizNo and RiskIslemCalismaTip come from the customer options. The
                    // entry's customer id is passed explicitly as the last argument, cast to long
                    // after the null check above.
                    var riskBakiye = (await hareket.ModelToCustomerBakiyeMariya(tokenInfo, tuple.Item2 * (hareket.StockHareketTipi.CarikMi ? 0 : 1), dbcontext.FenbenixCustomerOptions.GetAktif().RiskDovizNo, hareket.DovizNoStok, tmHareketTipi, dbcontext.FenbenixCustomerOptions.GetAktif().RiskIslemCalismaTip, 1, (long)tuple.Item1));
                    if (riskBakiye != null)
                        await riskBakiye.Create(tokenInfo, dbcontext, sqlCommandBase);
                    var masterBakiyeMarka = (await hareket.ModelToCustomerBakiyeMarka(tokenInfo, tuple.Item2 * (hareket.StockHareketTipi.CarikMi ? 0 : 1), dbcontext.FenbenixCustomerOptions.GetAktif().RiskDovizNo, hareket.DovizNoStok, tmHareketTipi, dbcontext.FenbenixCustomerOptions.GetAktif().RiskIslemCalismaTip, 1, (long)tuple.Item1));
                    // The Marka result is enumerated without a null check, so the mapping must
                    // return a list.
                    foreach (var item in masterBakiyeMarka)
                        await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                    // Picks the StokRiskMarkaType from the StockMarka flags. MarkaYilAltiGoster
                    // with MarkaYilUstGoster gives AllYears, and MarkaYilAltiGoster alone gives
                    // Year. MarkaYilUstGoster alone gives NoYear, and neither flag, or no
                    // StockMarka, gives Brand.
                    var masterBakiyeMarkaHesap = (hareket.StockMarka != null && hareket.StockMarka.MarkaYilAltiGoster) ? (hareket.StockMarka.MarkaYilUstGoster ? StokRiskMarkaType.AllYears : StokRiskMarkaType.Year) : ((hareket.StockMarka != null && hareket.StockMarka.MarkaYilUstGoster) ? StokRiskMarkaType.NoYear : StokRiskMarkaType.Brand);
                    var masterStockRisk = (await hareket.ModelToCustomerBakiyeMarkaHesapla(tokenInfo, tuple.Item2 * (hareket.StockHareketTipi.CarikMi ? 0 : 1), dbcontext.FenbenixCustomerOptions.GetAktif().RiskDovizNo, hareket.DovizNoStok, tmHareketTipi, dbcontext.FenbenixCustomerOptions.GetAktif().RiskIslemCalismaTip, masterBakiyeMarkaHesap, 1, (long)tuple.Item1));
                    if (masterStockRisk != null)
                        await masterStockRisk.Create(tokenInfo, dbcontext, sqlCommandBase);
                }
            }

            // The movement type is resolved again with the same call and cast to
            // TransactionHareketTip for the master Maliyet movement.
            var hareketTipi = hareket.GetTransactionHareketTipi<Tentity2>(dbcontext);

            // Master-movement Maliyet postings apply only when the header has a MasterHareket. The
            // ValMaliyetCalisma check mirrors the detail-level one.
            if (hareket.MasterHareket != null)
            {
                // MasterHareketMaliyetCalisma from the stock options and the resolved movement
                // type are passed alongside PozitifFiiliMaliyet and DovizNoMaliyet. A null result
                // posts nothing.
                var masterHareket = (await tentity.TransactionMaster.MasterHareket.ModelToMasterMaliyetHareket(tokenInfo, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, dbcontext.FenbenixStockOptions.GetAktif().MasterHareketMaliyetCalisma, (TransactionHareketTip)hareketTipi, hareket.DovizNoMaliyet));
                if (masterHareket != null)
                    await masterHareket.Create(tokenInfo, dbcontext, sqlCommandBase);

                // The StockMaster-level master Maliyet balance takes the same Maliyet-side
                // arguments as the detail-level Maliyet balances.
                var masterBakiyeMaliyet1 = (await tentity.StockMaster.ModelToMasterMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                if (masterBakiyeMaliyet1 != null)
                    await masterBakiyeMaliyet1.Create(tokenInfo, dbcontext, sqlCommandBase);

                if (hareket.StockHareketTipi.ValMaliyetCalisma)
                {
                    var masterBakiyeMaliyet2 = (await tentity.StockMaster.ModelToMasterValMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                    if (masterBakiyeMaliyet2 != null)
                        await masterBakiyeMaliyet2.Create(tokenInfo, dbcontext, sqlCommandBase);
                }
            }

            // Recete balances run only for ReceteliMi headers. bakiye is reused because its
            // earlier items were already created, and both lists are enumerated without null
            // checks.
            if (hareket.ReceteliMi)
            {
                bakiye = (await tentity.ModelToReceteStockBakiye(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
                foreach (var item in bakiye)
                {
                    await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                }

                var bakiyeMaliyet4 = (await tentity.ModelToReceteStockMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                foreach (var item in bakiyeMaliyet4)
                {
                    await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                }
            }

            // Runs every collected command in one batch, the customer movements' own commands
            // included.
            await dbcontext.Execute(sqlCommandBase);
            // Read after the batch has run. This is the id returned to the caller.
            return tentity.TransactionMasterId;
        }

        /// <summary>
        /// Makes the same stock and customer-movement postings as Create but builds no risk entries
        /// and posts no risk balances. When SevkiyattaStokDus is enabled it can append a raw
        /// TStockSevkiyatDus insert. Tentity2 is used only for the movement type of the master
        /// Maliyet movement.
        /// </summary>
        public static async Task<long> CreateWithOutCustomerMasterBakiye<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext) where Tentity : TransactionDetailBase where Tentity2 : TransactionMasterBase
        {
            // Uses the same single batch as Create. Nothing is run by this method until
            // dbcontext.Execute near the end.
            List<TSqlExec> sqlCommandBase = new List<TSqlExec>();
            // The header must again be a StockHareket, since hareket is dereferenced below without
            // a check.
            var hareket = (await tentity.TransactionMaster.Create(tokenInfo, sqlCommandBase)) as StockHareket;
            await tentity.Create(tokenInfo, dbcontext, sqlCommandBase);
            var donusum = dbcontext.FenbenixStockOptions.GetAktif().Birim1_2_Donusum;
            // The stock, Maliyet, ValMaliyet, BirimDonusum and Skt steps up to the Skt master
            // balance match Create's, argument for argument.
            var bakiye = (await tentity.ModelToStockBakiye(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
            foreach (var item in bakiye)
            {
                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
            }
            var masterBakiye = (await tentity.StockMaster.ToStockBakiye(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
            if (masterBakiye != null)
            {
                await masterBakiye.Create(tokenInfo, dbcontext, sqlCommandBase);
            }
            var bakiyeMaliyet = (await tentity.ModelToStockMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
            foreach (var item in bakiyeMaliyet)
            {
                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
            }
            var masterBakiyeMaliyet = (await tentity.StockMaster.ToStockMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
            if (masterBakiyeMaliyet != null)
                await masterBakiyeMaliyet.Create(tokenInfo, dbcontext, sqlCommandBase);

            // ValMaliyet balances depend on the movement type's ValMaliyetCalisma and use
            // DovizNoVMaliyet.
            if (hareket.StockHareketTipi.ValMaliyetCalisma)
            {
                var bakiyeValMaliyet = (await tentity.ModelToStockValMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoVMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                if (bakiyeValMaliyet != null)
                    await bakiyeValMaliyet.Create(tokenInfo, dbcontext, sqlCommandBase);

                var masterValBakiyeMaliyet = (await tentity.StockMaster.ToStockValMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoVMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                if (masterValBakiyeMaliyet != null)
                    await masterValBakiyeMaliyet.Create(tokenInfo, dbcontext, sqlCommandBase);
            }

            // BirimDonusum balances are gated by the active stock option, not by the movement
            // type.
            if (dbcontext.FenbenixStockOptions.GetAktif().StockOzelDurumSistemiKullanimi)
            {
                var bakiyeBirimDonusum = (await tentity.ModelToStockBirimDonusum(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                if (bakiyeBirimDonusum != null)
                    await bakiyeBirimDonusum.Create(tokenInfo, dbcontext, sqlCommandBase);
            }

            var bakiyeSkt = (await tentity.ModelToStockBakiyeSkt(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
            foreach (var item in bakiyeSkt)
            {
                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
            }
            // Reuses masterBakiye after the earlier master balance was created, as in Create.
            masterBakiye = (await tentity.StockMaster.ToStockBakiyeSkt(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
            if (masterBakiye != null)
            {
                await masterBakiye.Create(tokenInfo, dbcontext, sqlCommandBase);
            }

            // The insert is added only when the active stock option SevkiyattaStokDus and the
            // StockMaster's SevkiyattaDusurulsunMu are both true.
            if (dbcontext.FenbenixStockOptions.GetAktif().SevkiyattaStokDus)
            {
                // list is the same single detail object, not a collection. The insert takes its
                // StockMasterId and its Miktar and TDeger values from it.
                var list = tentity;
                var stockMaster = list.StockMaster;
                if (stockMaster.SevkiyattaDusurulsunMu)
                {
                    // Values are formatted with FormattableString.Invariant so decimals keep a '.'
                    // separator. Under a culture using ',', a Miktar1Local of 12.5 would otherwise
                    // print as 12,5 and be read as two values, shifting every later column. The
                    // value list must stay in the same order as the column list. StockCalismaIndex
                    // receives PozitifFiiliStok, and LastOpDate takes the server's GetDate().
                    string tSql = FormattableString.Invariant($"Insert TStockSevkiyatDus (TStockHareketId,StockMasterId,StockCalismaIndex,Miktar1Local,Miktar2Local,TDegerLocal,Miktar1Doviz,Miktar2Doviz,TDegerDoviz,DovizNo,LastOpId,LastOpDate) values ({hareket.TransactionMasterId},{list.StockMasterId},{dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok},{list.Miktar1Local},{list.Miktar2Local},{list.TDegerLocal},{list.Miktar1Doviz},{list.Miktar2Doviz},{list.TDegerDoviz},{hareket.DovizNoStok},{tokenInfo.WorkingUserId},GetDate())");
                    // Appended after the stock and Skt balance postings and before the customer
                    // movements.
                    sqlCommandBase.Add(new TSqlExec { TSql = tSql, });
                }
            }

            // Customer movements are mapped, assigned customers and posted exactly as in Create,
            // including the StockRisk.Ref fallback.
            var customerHareket = (await tentity.TransactionMaster.ModelToCustomerHareket(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok));
            var customerHareketMaster = (await tentity.TransactionMaster.MasterHareket.ModelToCustomerHareket(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok));

            customerHareket.CustomerMasterId = (long)hareket.StockRisk.Ref;
            customerHareketMaster.CustomerMasterId = hareket.MasterHareket?.CustomerMasterId != null ? (long)hareket.MasterHareket.CustomerMasterId : (long)hareket.StockRisk.Ref;

            // Posted only when the mapped movement has a TransactionMasterId. The DovizYapisiVarmi
            // reflection check picks between Doviz and plain balances.
            if (customerHareket.TransactionMasterId != null)
            {
                await customerHareket.Create(tokenInfo, dbcontext, sqlCommandBase);
                if ((bool)customerHareket.GetType().GetProperty("DovizYapisiVarmi").GetValue(customerHareket, null))
                {
                    var bakiyelerDovizli = (await customerHareket.ModelToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (bakiyelerDovizli != null)
                        foreach (var bakiyeDovizli in bakiyelerDovizli)
                        {
                            foreach (var item in bakiyeDovizli)
                            {
                                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                            }
                        }
                    var masterBakiyeDovizli = (await customerHareket.CustomerMaster.ToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (masterBakiyeDovizli != null)
                        foreach (var item in masterBakiyeDovizli)
                        {
                            await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                        }
                }
                else
                {
                    var bakiyeDizi = (await customerHareket.ModelToCustomerBakiye(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    foreach (var item in bakiyeDizi)
                    {
                        await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                    }
                    var masterBakiye1 = (await customerHareket.CustomerMaster.ToCustomerBakiye(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (masterBakiye1 != null)
                        await masterBakiye1.Create(tokenInfo, dbcontext, sqlCommandBase);
                }
            }

            // The master-side movement repeats those steps, with StockDovizli adding Doviz
            // balances in the plain branch.
            if (customerHareketMaster.TransactionMasterId != null)
            {
                await customerHareketMaster.Create(tokenInfo, dbcontext, sqlCommandBase);
                if ((bool)customerHareketMaster.GetType().GetProperty("DovizYapisiVarmi").GetValue(customerHareketMaster, null))
                {
                    var bakiyelerDovizli = (await customerHareketMaster.ModelToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (bakiyelerDovizli != null)
                        foreach (var bakiyeDovizli in bakiyelerDovizli)
                        {
                            foreach (var item in bakiyeDovizli)
                            {
                                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                            }
                        }
                    var masterBakiyeDovizli = (await customerHareketMaster.CustomerMaster.ToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (masterBakiyeDovizli != null)
                        foreach (var item in masterBakiyeDovizli)
                        {
                            await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                        }
                }
                else
                {
                    var bakiyeDizi = (await customerHareketMaster.ModelToCustomerBakiye(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    foreach (var item in bakiyeDizi)
                    {
                        await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                    }
                    var masterBakiye1 = (await customerHareketMaster.CustomerMaster.ToCustomerBakiye(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok));
                    if (masterBakiye1 != null)
                        await masterBakiye1.Create(tokenInfo, dbcontext, sqlCommandBase);

                    if (customerHareketMaster.StockDovizli)
                    {
                        var bakiyeDiziDoviz = (await customerHareketMaster.ModelToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok, 1));
                        if (bakiyeDiziDoviz != null)
                            foreach (var bakiyeDovizListe in bakiyeDiziDoviz)
                            {
                                foreach (var bakiyeDoviz in bakiyeDovizListe)
                                {
                                    await bakiyeDoviz.Create(tokenInfo, dbcontext, sqlCommandBase);
                                }
                            }

                        var masterBakiye1Doviz = (await customerHareketMaster.CustomerMaster.ToCustomerBakiyeDoviz(tokenInfo, dbcontext.FenbenixCustomerOptions.GetAktif().PozitifFiiliStok, 1));
                        if (masterBakiye1Doviz != null)
                            foreach (var item in masterBakiye1Doviz)
                            {
                                await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                            }
                    }
                }
            }

            // This block runs only when the header has a MasterHareket, with ValMaliyetCalisma
            // adding the ValMaliyet master balance.
            if (hareket.MasterHareket != null)
            {
                // The movement type is resolved inline and cast to TransactionHareketTip, since
                // this method has no earlier risk block that needs it.
                var masterHareket = (await tentity.TransactionMaster.MasterHareket.ModelToMasterMaliyetHareket(tokenInfo, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, dbcontext.FenbenixStockOptions.GetAktif().MasterHareketMaliyetCalisma, (TransactionHareketTip)hareket.GetTransactionHareketTipi<Tentity2>(dbcontext), hareket.DovizNoMaliyet));
                if (masterHareket != null)
                    await masterHareket.Create(tokenInfo, dbcontext, sqlCommandBase);

                var masterBakiyeMaliyet1 = (await tentity.StockMaster.ModelToMasterMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                if (masterBakiyeMaliyet1 != null)
                    await masterBakiyeMaliyet1.Create(tokenInfo, dbcontext, sqlCommandBase);

                if (hareket.StockHareketTipi.ValMaliyetCalisma)
                {
                    var masterBakiyeMaliyet2 = (await tentity.StockMaster.ModelToMasterValMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                    if (masterBakiyeMaliyet2 != null)
                        await masterBakiyeMaliyet2.Create(tokenInfo, dbcontext, sqlCommandBase);
                }
            }

            // Recete stock and Maliyet balances post only for ReceteliMi headers, reusing bakiye
            // after its first items were already created.
            if (hareket.ReceteliMi)
            {
                bakiye = (await tentity.ModelToReceteStockBakiye(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliStok, hareket.DovizNoStok, hareket.StockHareketTipi.StockBakiyeCalismaTip, 1));
                foreach (var item in bakiye)
                {
                    await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                }

                var bakiyeMaliyet4 = (await tentity.ModelToReceteStockMaliyet(tokenInfo, donusum, dbcontext.FenbenixStockOptions.GetAktif().PozitifFiiliMaliyet, hareket.DovizNoMaliyet, hareket.StockHareketTipi.StockMaliyetCalismaTip, 1));
                foreach (var item in bakiyeMaliyet4)
                {
                    await item.Create(tokenInfo, dbcontext, sqlCommandBase);
                }
            }

            // Runs the whole collected batch, including the TStockSevkiyatDus insert when one was
            // added.
            await dbcontext.Execute(sqlCommandBase);
            // Read after Execute, this is the value the caller receives.
            return tentity.TransactionMasterId;
        }
    }
}
