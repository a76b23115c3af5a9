/*
 * Builds every SQL statement needed to post an outgoing delivery note, then runs them all in one
 * batch. For each detail line it generates a stock movement, the stock balance rows derived from
 * that movement and, for items flagged for expiry tracking, expiry-balance rows. A footer movement
 * built from the master and its balances follow. Each detailssofor entry then adds a customer risk
 * statement, and customer movements and balances built from those entries are appended. Nothing
 * reaches the database until the final ExecuteAsync.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.Extentions;
using Dapper;
using GalbeLor.Context;
using GalbeLor.Customer.Model;
using GalbeLor.General.Model.Entities;
using GalbeLor.Model;
using GalbeLor.Model.Entities;
using GalbeLor.Stock.Model;
using GalbeLor.Stock.Model.Entities;

namespace GalbeLor.Stock.Context;

public static partial class TransactionTSqlExecExtention
{
    /// <summary>
    /// Statements are queued in this order: per-line stock rows, footer rows, risk rows, customer
    /// movements, customer balances.
    /// </summary>
    public static async Task<long> ExecInsert_Stok_CariHareket_CikisIrsaliye<
        Tentity,
        Tentity2,
        Tentity3
    >(
        this Tentity tentity,
        Telvenor.Model.General.TokenInfo tokenInfo,
        Telvenor.Data.TSqlContext dbcontext,
        List<Tentity2> detailssofor,
        List<Tentity3> details,
        long irsid,
        double geneltoplamirs
    )
        where Tentity : TransactionMasterBase
        where Tentity2 : TransactionMasterSoforBase
        where Tentity3 : TransactionDetailBase
    {
        // Every section appends to this shared list, and only the last step executes it.
        List<TSqlExec> tSqlExecs = new List<TSqlExec>();

        // Fetched once, before the loop, and passed to both the per-line and the footer movement
        // builders.
        var odts = await tokenInfo.galbeLorStockSys.TS_ben_bilgi();

        #region master hareket

        foreach (var item in details)
        {
            //  Stok_Hareket

            var tbs_hareket_dlly_1 = tentity.tbs_hareket_dlly_modelToStockHareket(
                tokenInfo,
                dbcontext,
                detailssofor,
                tentity,
                item,
                odts,
                ""
            );

            // Movement rows are generated first because the balance builders below take this list
            // as their input.
            var tbs_hareket_dlly_list_1 = await tbs_hareket_dlly_1.skh_tbsHareketTanimlari();

            tSqlExecs.AddRange(GalbeLor.Context.DbContextBase.TSqlGenerator(tbs_hareket_dlly_list_1));

            // Stok_Bakiye

            var Stok_Bakiye = tentity.tbs_bakiye_dlly_modelToStockBakiye(
                tokenInfo,
                dbcontext,
                tbs_hareket_dlly_list_1
            );

            var Stok_Bakiye_list = await Stok_Bakiye.skb_tbsBakiyeTanimlariLocal();

            // Each balance row takes its unit from the line's stock master SME_OlcuBirim1,
            // replacing whatever the builder set.
            Stok_Bakiye_list.ForEach(x =>
                x.Stok_mertbiri = item.TS_StokMasterBilgi.SME_OlcuBirim1
            );

            tSqlExecs.AddRange(
                GalbeLor.Context.DbContextBase.TSqlGenerator(Stok_Bakiye_list.ToList())
            );

            //  Stok_BakiyeSkt

            if (item.TS_StokMasterBilgi.Stk_SktHareketi)
            {
                // Only lines whose stock master has Stk_SktHareketi set add expiry-balance
                // statements. Other lines add only movement and balance rows.
                var Stok_BakiyeSkt = tentity.modelToStockBakiyeSkt(
                    tokenInfo,
                    dbcontext,
                    tbs_hareket_dlly_list_1
                );

                var Stok_BakiyeSkt_list = await Stok_BakiyeSkt.tbs_tbsBakiyeSktTanimlari();

                // Expiry rows get the same unit override as the plain balance rows.
                Stok_BakiyeSkt_list.ForEach(x =>
                    x.Stk_mertbiri = item.TS_StokMasterBilgi.SME_OlcuBirim1
                );

                tSqlExecs.AddRange(
                    GalbeLor.Context.DbContextBase.TSqlGenerator(Stok_BakiyeSkt_list.ToList())
                );
            }
        }
        #region dip hareket

        // The footer movement reuses the per-line builder, with the detail argument replaced by
        // the awaited result of global_tbsHareketKdvDlly_mdlTsa_1.
        var tbs_hareket_dlly_2 = tentity.tbs_hareket_dlly_modelToStockHareket(
            tokenInfo,
            dbcontext,
            detailssofor,
            tentity,
            await tentity.global_tbsHareketKdvDlly_mdlTsa_1(tokenInfo, dbcontext),
            odts,
            ""
        );

        var tbs_hareket_dlly_list_2 = await tbs_hareket_dlly_2.skh_dipTbsHareketTanimlari();

        tSqlExecs.AddRange(GalbeLor.Context.DbContextBase.TSqlGenerator(tbs_hareket_dlly_list_2));

        // Stok_Bakiye

        var Stok_Bakiye_2 = tentity.tbs_bakiye_dlly_modelToStockBakiye(
            tokenInfo,
            dbcontext,
            tbs_hareket_dlly_list_2
        );

        var Stok_Bakiye_list_2 = await Stok_Bakiye_2.skh_dipTbsBakiyeTanimlari();

        // First() throws InvalidOperationException if the footer movement list is empty, so at
        // least one footer row must come back. Every footer balance row takes that row's unit.
        Stok_Bakiye_list_2.ForEach(x =>
            x.Stok_mertbiri = tbs_hareket_dlly_list_2.First().StokMaster.SME_OlcuBirim1
        );

        tSqlExecs.AddRange(
            GalbeLor.Context.DbContextBase.TSqlGenerator(Stok_Bakiye_list_2.ToList())
        );

        #endregion
        #endregion

        #region transaction master

        foreach (var sfr in detailssofor)
        {
            var risk = await tentity.fksfr_modelToTSFirmaRiskMarka(tokenInfo, dbcontext, sfr);

            // A null cari_son_bakiye is sent as "0". Invariant culture keeps a dot as the decimal
            // separator, so 1234.5 becomes "1234.5" even under a culture such as tr-TR, which
            // would write "1234,5".
            tSqlExecs.AddRange(
                GalbeLor.Context.DbContextBase.TSqlGenerator_custumer_risk<StockRiskMarka>(
                    risk,
                    false,
                    new List<string> { (sfr.cari_son_bakiye ?? 0).ToString(CultureInfo.InvariantCulture) }
                )
            );
        }

        #endregion

        #region customer hareket

        // Customer movements are built from detailssofor alone, independent of the stock rows
        // generated above.
        var tbs_hareket_dlly =
            tentity.tcs_hareket_dlly_modelToTCHareket_stockToCustomerPreparation(
                tokenInfo,
                dbcontext,
                detailssofor
            );

        var tcs_hareket_dlly_list = await tbs_hareket_dlly.tcs_tcsHareketTanimlari();

        tSqlExecs.AddRange(
            GalbeLor.Context.DbContextBase.TSqlGenerator_custumer_hareket<
                Customer.Model.CustomerHareket
            >(tcs_hareket_dlly_list)
        );

        // cari Bakiye

        var tcs_bakiye_dlly = tentity.tcs_bakiye_dlly_modelToTCBakiye(
            tokenInfo,
            dbcontext,
            tcs_hareket_dlly_list
        );

        // Customer balances derive from the generated customer movement list, so they must be
        // built after it.
        var tcs_bakiye_list = await tcs_bakiye_dlly.tcs_tcsBakiyeTanimlariLocal();

        tSqlExecs.AddRange(
            GalbeLor.Context.DbContextBase.TSqlGenerator_custumer_bakiye<Customer.Model.CustomerBakiye>(
                tcs_bakiye_list
            )
        );

        #endregion


        // The collected statements run as one batch; the note id is passed through unchanged,
        // nothing in this method generates or reads it back.
        await dbcontext.ExecuteAsync(tSqlExecs, true);
        return irsid;
    }
}
