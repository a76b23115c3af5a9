/*
 * Decides whether a transaction writes incoming and outgoing stock movements by setting the
 * GirisStockHareketeYaz and CikisStockHareketeYaz flags on the transaction header and on its first
 * detail row. The decision comes from cached stock options. When neither option is on, all four
 * flags become true. Document-based management maps IslemTipId to a short code and checks it
 * against the configured list. Warehouse-based management then checks each positive warehouse id
 * against StockDepoHareketEvrakTip records.
 */
using Telvenor.Data;

using Telvenor.Helper;

using Telvenor.Helper.Services.Options;

using Telvenor.Model.General;


using GalbeLor.Stock.Model;

using GalbeLor.Stock.Model.ViewModel;

using System;




using System.Linq;




using System.Threading.Tasks;



namespace GalbeLor.Stock.Context

{
    /// <summary>

    /// Transactionların Sql üzerinde yapılan işlemleri burada tutulmaktadır.

    /// <para>Stok ilişkilerin Sql kısımlarının yapıldığı bölümdür.</para>

    /// </summary>

    public static partial class TransactionTSqlExecExtention

    {

        /// <summary>

        /// Stok hareketini Evrak bazında alınmasını ayarlıyor.

        /// </summary>

        /// <param name="modulesEntities"></param>

        /// <param name="tokenInfo"></param>

        /// <returns></returns>

        public static async Task StokHareketYazAtama<Tentity>(this Tentity modulesEntities, TokenInfo tokenInfo, TSqlContext dbcontext) where Tentity : TransactionMasterBase

        {



            // Options are read through OptionsOperationCache for this token and database context
            // before any flag is changed.
            FenbenixStockOptions option = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

            if (option.EvrakBazindaStokHareketYonetilsin || option.StokHareketeYazDepoBazindaYapilsin)

            {

                if (option.EvrakBazindaStokHareketYonetilsin)

                {

                    // Each type check is a separate if with no else. An IslemTipId outside the
                    // nine listed types leaves the code empty, and that empty code is still passed
                    // to Contains below.
                    string islem = "";

                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.SatisFaturasi)

                        islem = "SF";

                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.SatisIrsaliyesi)

                        islem = "SI";

                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.AlisFaturasi)

                        islem = "AF";

                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.AlisIrsaliyesi)

                        islem = "AI";

                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.VardiyaKapanisi)

                        islem = "DAT";

                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.GirisSevkiyati)

                        islem = "AG";

                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.CikisSevkiyati)

                        islem = "AC";

                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.GiderTipGirisSevkiyati)

                        islem = "DG";

                    if (modulesEntities.IslemTipId == (long)IslemTipEnum.GiderTipCikisSevkiyati)

                        islem = "DC";



                    // For example, a SatisFaturasi transaction yields "SF". If the configured list
                    // holds "SF", all four flags become true; otherwise all four become false.
                    if (option.StokHareketYonetilenEvrakTipleri.Contains(islem))

                    {

                        // Only the detail at index 0 is changed, so at least one detail row is
                        // expected, and any other rows keep their current flags.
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

                // This step runs after the document-type step, so when both options are on it
                // overrides the earlier result for each side whose warehouse id is positive. A
                // side whose id is zero or negative keeps the value from the document-type step.
                if (option.StokHareketeYazDepoBazindaYapilsin)

                {

                    if (modulesEntities.transactionDetailBases[0].GirisDepoId > 0)

                    {

                        // A record is looked up by the transaction's IslemTipId and the incoming
                        // warehouse id. Any match enables incoming movement writing, and no match
                        // disables it.
                        StockDepoHareketEvrakTip sdp = await dbcontext.FirstAsync<StockDepoHareketEvrakTip>(new

                        {

                            IslemTipId = modulesEntities.IslemTipId,

                            DepoId = modulesEntities.transactionDetailBases[0].GirisDepoId

                        });



                        if (sdp != null)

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



                    // The outgoing side is decided independently with the outgoing warehouse id.
                    // One transaction can therefore end up writing only its incoming or only its
                    // outgoing movement.
                    if (modulesEntities.transactionDetailBases[0].CikisDepoId > 0)

                    {

                        StockDepoHareketEvrakTip sdp = await dbcontext.FirstAsync<StockDepoHareketEvrakTip>(

                             new

                             {

                                 IslemTipId = modulesEntities.IslemTipId,

                                 DepoId = modulesEntities.transactionDetailBases[0].CikisDepoId

                             });



                        if (sdp != null)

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

            }

            else

            {

                // With both options off, movement writing is not restricted, so both directions
                // are enabled on the header and on the first detail row.
                modulesEntities.transactionDetailBases[0].GirisStockHareketeYaz = true;

                modulesEntities.transactionDetailBases[0].CikisStockHareketeYaz = true;

                modulesEntities.GirisStockHareketeYaz = true;

                modulesEntities.CikisStockHareketeYaz = true;

            }

        }

    }

}
