/*
 * Works out a unit price and six discount rates for one stock item, unit, customer and transaction
 * type on one day. A single SQL statement reads four price sources and picks each output column
 * from them by a fixed precedence. Before the statement runs, its text is edited: a company-wide
 * option decides whether default campaign prices are limited to the caller's branch, and a missing
 * date becomes the server's current date. An empty result turns into an all-zero model, and one
 * fixed combination of stock, type, unit and branch gets a set price.
 */
using System;
using System.Threading.Tasks;
using Telvenor.Data;
using Telvenor.Model.General;
using GalbeLor.Stock.Api.ViewModels;
using GalbeLor.Stock.Context.Helpers;
using System.Linq;
using System.Collections.Generic;

namespace GalbeLor.Stock.Context
{
    /// <summary>
    /// The price query builds four sources of at most one row each. A4 is the stock card, with
    /// priority 4, all discounts 0 and a price chosen by Tip. A1 is the customer's own price from a
    /// non-default campaign valid on the date, with priority 1. A2 is the price set for the stock's
    /// brand for that unit and customer, with priority 2, no date check and per-column _Genel
    /// flags. A3 is the price from a default campaign valid on the date for any customer, with
    /// priority 3. A discount that falls through to the stock card is therefore always 0.
    /// </summary>
    public static class PriceExtention
    {
        /// <summary>
        /// Tip picks the stock card's retail price when it is 1 and its purchase price otherwise,
        /// and A1, A2 and A3 rows must carry the same Tip; the branch is always tokenInfo.SubeKodu.
        /// A stored 0 counts as unset only on some paths: an A1 value of 0 passes the choice on, an
        /// A2 row with flag 0 returns its value even when it is 0, and when a zero A1 price falls
        /// through to A3, A3's price is used even if it is 0, with the stock card price used only
        /// when A3 has no row.
        /// </summary>
        public static async Task<GetPriceModel> GetPriceHelper(TSqlContext dbcontext, TokenInfo tokenInfo, long StockId = 0, long BirimId = 0, long CariId = 0, int Tip = 0, DateTime? date = null)
        {
            // A4 drives the statement and the others are left-joined on StockId, so a stock Id
            // with no stock card gives no row at all. A1 and A3 keep the row with the latest end
            // date, then start date, then creation time; A2's TOP 1 has no ORDER BY, so with
            // several brand rows the one the server returns first is used. Every column follows
            // one CASE pattern: a non-zero A1 value; else an A2 row's own value when its _Genel
            // flag is 0, or A3's when the flag is 1; else a positive A3 value; else the stock
            // card's.
            var sql = @"
                            Select
                            --Öncelik 1 ise özel fiyattan alacak.
                            CASE WHEN ISNULL(A1.Oncelik,0) = 1 
	                             THEN 
	                             (
		                            CASE WHEN ISNULL(A1.BrFiyat,0) = 0 THEN 
		                            (
			                            CASE WHEN ISNULL(A2.Oncelik,0) = 2 and A2.BrFiyat_Genel = 0 THEN ISNULL(A2.BrFiyat,0)
				                             WHEN (ISNULL(A2.Oncelik,0) = 2 and A2.BrFiyat_Genel = 1) or (ISNULL(A3.Oncelik,0) = 3) THEN ISNULL(A3.BrFiyat,ISNULL(A4.BrFiyat,0))
				                             ELSE ISNULL(A4.BrFiyat,0) 
			                            END
		                            )
		                            ELSE A1.BrFiyat END
	                             ) 
	                             WHEN ISNULL(A2.Oncelik,0) = 2
	                             THEN
	                             (
		                            CASE WHEN A2.BrFiyat_Genel = 0 THEN ISNULL(A2.BrFiyat,0)
			                             WHEN A2.BrFiyat_Genel = 1 THEN ISNULL(A3.BrFiyat,ISNULL(A4.BrFiyat,0))
			                             ELSE ISNULL(A4.BrFiyat,0)
		                            END
	                             )
	                             WHEN ISNULL(A3.Oncelik,0) = 3
	                             THEN
	                             (
		                            CASE WHEN ISNULL(A3.BrFiyat,0) > 0 THEN ISNULL(A3.BrFiyat,0)
			                             ELSE ISNULL(A4.BrFiyat,0)
		                            END
	                             )
	                             ELSE ISNULL(A4.BrFiyat,0)
                            END AS BrFiyat,
                            CASE WHEN ISNULL(A1.Oncelik,0) = 1 
	                             THEN 
	                             (
		                            CASE WHEN ISNULL(A1.Isk1,0) = 0 THEN 
		                            (
			                            CASE WHEN ISNULL(A2.Oncelik,0) = 2 and A2.Isk1_Genel = 0 THEN ISNULL(A2.Isk1,0)
				                             WHEN (ISNULL(A2.Oncelik,0) = 2 and A2.Isk1_Genel = 1) or (ISNULL(A3.Oncelik,0) = 3) THEN ISNULL(A3.Isk1,0)
				                             ELSE ISNULL(A4.Isk1,0) 
			                            END
		                            )
		                            ELSE A1.Isk1 END
	                             ) 
	                             WHEN ISNULL(A2.Oncelik,0) = 2
	                             THEN
	                             (
		                            CASE WHEN A2.Isk1_Genel = 0 THEN ISNULL(A2.Isk1,0)
			                             WHEN A2.Isk1_Genel = 1 THEN ISNULL(A3.Isk1,0)
			                             ELSE ISNULL(A4.Isk1,0)
		                            END
	                             )
	                             WHEN ISNULL(A3.Oncelik,0) = 3
	                             THEN
	                             (
		                            CASE WHEN ISNULL(A3.Isk1,0) > 0 THEN ISNULL(A3.Isk1,0)
			                             ELSE ISNULL(A4.Isk1,0)
		                            END
	                             )
	                             ELSE ISNULL(A4.Isk1,0)
                            END AS Isk1,
                            CASE WHEN ISNULL(A1.Oncelik,0) = 1 
	                             THEN 
	                             (
		                            CASE WHEN ISNULL(A1.Isk2,0) = 0 THEN 
		                            (
			                            CASE WHEN ISNULL(A2.Oncelik,0) = 2 and A2.Isk2_Genel = 0 THEN ISNULL(A2.Isk2,0)
				                             WHEN (ISNULL(A2.Oncelik,0) = 2 and A2.Isk2_Genel = 1) or (ISNULL(A3.Oncelik,0) = 3) THEN ISNULL(A3.Isk2,0)
				                             ELSE ISNULL(A4.Isk2,0) 
			                            END
		                            )
		                            ELSE A1.Isk2 END
	                             ) 
	                             WHEN ISNULL(A2.Oncelik,0) = 2
	                             THEN
	                             (
		                            CASE WHEN A2.Isk2_Genel = 0 THEN ISNULL(A2.Isk2,0)
			                             WHEN A2.Isk2_Genel = 1 THEN ISNULL(A3.Isk2,0)
			                             ELSE ISNULL(A4.Isk2,0)
		                            END
	                             )
	                             WHEN ISNULL(A3.Oncelik,0) = 3
	                             THEN
	                             (
		                            CASE WHEN ISNULL(A3.Isk2,0) > 0 THEN ISNULL(A3.Isk2,0)
			                             ELSE ISNULL(A4.Isk2,0)
		                            END
	                             )
	                             ELSE ISNULL(A4.Isk2,0)
                            END AS Isk2,
                            CASE WHEN ISNULL(A1.Oncelik,0) = 1 
	                             THEN 
	                             (
		                            CASE WHEN ISNULL(A1.Isk3,0) = 0 THEN 
		                            (
			                            CASE WHEN ISNULL(A2.Oncelik,0) = 2 and A2.Isk3_Genel = 0 THEN ISNULL(A2.Isk3,0)
				                             WHEN (ISNULL(A2.Oncelik,0) = 2 and A2.Isk3_Genel = 1) or (ISNULL(A3.Oncelik,0) = 3) THEN ISNULL(A3.Isk3,0)
				                             ELSE ISNULL(A4.Isk3,0) 
			                            END
		                            )
		                            ELSE A1.Isk3 END
	                             ) 
	                             WHEN ISNULL(A2.Oncelik,0) = 2
	                             THEN
	                             (
		                            CASE WHEN A2.Isk3_Genel = 0 THEN ISNULL(A2.Isk3,0)
			                             WHEN A2.Isk3_Genel = 1 THEN ISNULL(A3.Isk3,0)
			                             ELSE ISNULL(A4.Isk3,0)
		                            END
	                             )
	                             WHEN ISNULL(A3.Oncelik,0) = 3
	                             THEN
	                             (
		                            CASE WHEN ISNULL(A3.Isk3,0) > 0 THEN ISNULL(A3.Isk3,0)
			                             ELSE ISNULL(A4.Isk3,0)
		                            END
	                             )
	                             ELSE ISNULL(A4.Isk3,0)
                            END AS Isk3,
                            CASE WHEN ISNULL(A1.Oncelik,0) = 1 
	                             THEN 
	                             (
		                            CASE WHEN ISNULL(A1.Isk4,0) = 0 THEN 
		                            (
			                            CASE WHEN ISNULL(A2.Oncelik,0) = 2 and A2.Isk4_Genel = 0 THEN ISNULL(A2.Isk4,0)
				                             WHEN (ISNULL(A2.Oncelik,0) = 2 and A2.Isk4_Genel = 1) or (ISNULL(A3.Oncelik,0) = 3) THEN ISNULL(A3.Isk4,0)
				                             ELSE ISNULL(A4.Isk4,0) 
			                            END
		                            )
		                            ELSE A1.Isk4 END
	                             ) 
	                             WHEN ISNULL(A2.Oncelik,0) = 2
	                             THEN
	                             (
		                            CASE WHEN A2.Isk4_Genel = 0 THEN ISNULL(A2.Isk4,0)
			                             WHEN A2.Isk4_Genel = 1 THEN ISNULL(A3.Isk4,0)
			                             ELSE ISNULL(A4.Isk4,0)
		                            END
	                             )
	                             WHEN ISNULL(A3.Oncelik,0) = 3
	                             THEN
	                             (
		                            CASE WHEN ISNULL(A3.Isk4,0) > 0 THEN ISNULL(A3.Isk4,0)
			                             ELSE ISNULL(A4.Isk4,0)
		                            END
	                             )
	                             ELSE ISNULL(A4.Isk4,0)
                            END AS Isk4,
                            CASE WHEN ISNULL(A1.Oncelik,0) = 1 
	                             THEN 
	                             (
		                            CASE WHEN ISNULL(A1.Isk5,0) = 0 THEN 
		                            (
			                            CASE WHEN ISNULL(A2.Oncelik,0) = 2 and A2.Isk5_Genel = 0 THEN ISNULL(A2.Isk5,0)
				                             WHEN (ISNULL(A2.Oncelik,0) = 2 and A2.Isk5_Genel = 1) or (ISNULL(A3.Oncelik,0) = 3) THEN ISNULL(A3.Isk5,0)
				                             ELSE ISNULL(A4.Isk5,0) 
			                            END
		                            )
		                            ELSE A1.Isk5 END
	                             ) 
	                             WHEN ISNULL(A2.Oncelik,0) = 2
	                             THEN
	                             (
		                            CASE WHEN A2.Isk5_Genel = 0 THEN ISNULL(A2.Isk5,0)
			                             WHEN A2.Isk5_Genel = 1 THEN ISNULL(A3.Isk5,0)
			                             ELSE ISNULL(A4.Isk5,0)
		                            END
	                             )
	                             WHEN ISNULL(A3.Oncelik,0) = 3
	                             THEN
	                             (
		                            CASE WHEN ISNULL(A3.Isk5,0) > 0 THEN ISNULL(A3.Isk5,0)
			                             ELSE ISNULL(A4.Isk5,0)
		                            END
	                             )
	                             ELSE ISNULL(A4.Isk5,0)
                            END AS Isk5,
                            CASE WHEN ISNULL(A1.Oncelik,0) = 1 
	                             THEN 
	                             (
		                            CASE WHEN ISNULL(A1.Isk6,0) = 0 THEN 
		                            (
			                            CASE WHEN ISNULL(A2.Oncelik,0) = 2 and A2.Isk6_Genel = 0 THEN ISNULL(A2.Isk6,0)
				                             WHEN (ISNULL(A2.Oncelik,0) = 2 and A2.Isk6_Genel = 1) or (ISNULL(A3.Oncelik,0) = 3) THEN ISNULL(A3.Isk6,0)
				                             ELSE ISNULL(A4.Isk6,0) 
			                            END
		                            )
		                            ELSE A1.Isk6 END
	                             ) 
	                             WHEN ISNULL(A2.Oncelik,0) = 2
	                             THEN
	                             (
		                            CASE WHEN A2.Isk6_Genel = 0 THEN ISNULL(A2.Isk6,0)
			                             WHEN A2.Isk6_Genel = 1 THEN ISNULL(A3.Isk6,0)
			                             ELSE ISNULL(A4.Isk6,0)
		                            END
	                             )
	                             WHEN ISNULL(A3.Oncelik,0) = 3
	                             THEN
	                             (
		                            CASE WHEN ISNULL(A3.Isk6,0) > 0 THEN ISNULL(A3.Isk6,0)
			                             ELSE ISNULL(A4.Isk6,0)
		                            END
	                             )
	                             ELSE ISNULL(A4.Isk6,0)
                            END AS Isk6
                            From
                            (
                            select TOP 1 4 AS Oncelik, 'StokKarti' AS OncelikAciklama, 0 AS FiyatId, MarkaId, A.Id AS StockId, VarsayilanBirimId AS BirimId, CASE WHEN @Tip = 1 THEN PerakendeFiyat ELSE AlisFiyat END AS BrFiyat, 0 AS Isk1, 0 AS Isk2, 0 AS Isk3, 0 AS Isk4, 0 AS Isk5, 0 AS Isk6, 0 AS CariId, A.SubeId, Convert(bit,0) AS BrFiyat_Genel, Convert(bit,0) AS Isk1_Genel, Convert(bit,0) AS Isk2_Genel, Convert(bit,0) AS Isk3_Genel, Convert(bit,0) AS Isk4_Genel, Convert(bit,0) AS Isk5_Genel, Convert(bit,0) AS Isk6_Genel  from TblStockMaster AS A WITH(NOLOCK)
                            where Id = @StockId
                            ) AS A4 LEFT OUTER JOIN
                            (
                            select TOP 1 1 AS Oncelik, 'Ozel' AS OncelikAciklama, A.FiyatId, 0 AS MarkaId, StockId, BirimId, BrFiyat, Isk1, Isk2, Isk3, Isk4, Isk5, Isk6, CariId, C.SubeId, Convert(bit,0) AS BrFiyat_Genel, Convert(bit,0) AS Isk1_Genel, Convert(bit,0) AS Isk2_Genel, Convert(bit,0) AS Isk3_Genel, Convert(bit,0) AS Isk4_Genel, Convert(bit,0) AS Isk5_Genel, Convert(bit,0) AS Isk6_Genel from TblKampanyaOzelFiyat AS A WITH(NOLOCK)
                            LEFT OUTER JOIN TblKampanyaCariFiyat AS B WITH(NOLOCK) ON A.FiyatId = B.FiyatId
                            LEFT OUTER JOIN TblKampanyaFiyatTanim AS C WITH(NOLOCK) ON A.FiyatId = C.Id
                            Where C.Varsayilan = 0 and Bastar <= @date and @date <= BitTar and StockId = @StockId and BirimId = @BirimId and CariId = @CariId and Tip = @Tip and C.SubeId = @SubeId
							Order By A.BitTar DESC, A.Bastar DESC, A.OlusturmaTarih DESC
                            ) AS A1 ON A4.StockId = A1.StockId LEFT OUTER JOIN
                            (
                            select TOP 1 2 AS Oncelik, 'MarkaOzel' AS OncelikAciklama, B.FiyatId, B.MarkaId, A.Id AS StockId, BirimId, BrFiyat, Isk1, Isk2, Isk3, Isk4, Isk5, Isk6, CariId, B.SubeId, BrFiyat_Genel, Isk1_Genel, Isk2_Genel, Isk3_Genel, Isk4_Genel, Isk5_Genel, Isk6_Genel from TblStockMaster AS A WITH(NOLOCK)
                            LEFT OUTER JOIN TblKampanyaMarkaFiyat AS B WITH(NOLOCK) ON A.MarkaId = B.MarkaId
                            LEFT OUTER JOIN TblKampanyaCariFiyat AS C WITH(NOLOCK) ON B.FiyatId = C.FiyatId
                            Where A.Id = @StockId and B.BirimId = @BirimId and CariId = @CariId and Tip = @Tip and B.SubeId = @SubeId
                            ) AS A2 ON A4.StockId = A2.StockId LEFT OUTER JOIN
                            (
                            select TOP 1 3 AS Oncelik, 'Genel' AS OncelikAciklama, A.FiyatId, 0 AS MarkaId, StockId, BirimId, BrFiyat, Isk1, Isk2, Isk3, Isk4, Isk5, Isk6, 0 AS CariId, C.SubeId, Convert(bit,0) AS BrFiyat_Genel, Convert(bit,0) AS Isk1_Genel, Convert(bit,0) AS Isk2_Genel, Convert(bit,0) AS Isk3_Genel, Convert(bit,0) AS Isk4_Genel, Convert(bit,0) AS Isk5_Genel, Convert(bit,0) AS Isk6_Genel from TblKampanyaOzelFiyat AS A WITH(NOLOCK)
                            LEFT OUTER JOIN TblKampanyaCariFiyat AS B WITH(NOLOCK) ON A.FiyatId = B.FiyatId
                            LEFT OUTER JOIN TblKampanyaFiyatTanim AS C WITH(NOLOCK) ON A.FiyatId = C.Id
                            Where C.Varsayilan = 1 and Bastar <= @date and @date <= BitTar and StockId = @StockId and BirimId = @BirimId and Tip = @Tip @FilterSube
							Order By A.BitTar DESC, A.Bastar DESC, A.OlusturmaTarih DESC
                            ) AS A3 ON A4.StockId = A3.StockId
                            ";
            // The option is read with its own query on every call. @FilterSube is a text
            // placeholder inside A3's WHERE clause, not a query parameter, so it has to be
            // replaced in both branches before the statement is sent.
            var generalOpt = await GeneralOptionContextHelper.GetAnaFirmaCalismaModeliOption(tokenInfo, dbcontext);
            if (generalOpt)
            {
                // With the option on, A3 takes default campaign prices from every branch;
                // otherwise A3 is held to the caller's branch, as A1 and A2 always are.
                sql = sql.Replace("@FilterSube", "");
            }
            else
                sql = sql.Replace("@FilterSube", "and C.SubeId = @SubeId");

            // Without a date, today's date from GETDATE() is used, cut to midnight as a given date
            // is, so a campaign ending today matches either way.
            if (!date.HasValue)
                sql = sql.Replace("@date", "CONVERT(date, GETDATE())");

            // The date is passed with its time dropped, so a time of day in the argument never
            // affects the Bastar and BitTar checks; only BrFiyat and Isk1–Isk6 are selected.
            // Example with Tip 1 and a retail price of 100 on the card: an A1 row with BrFiyat 0
            // and Isk1 10, plus an A2 row with BrFiyat 90 and BrFiyat_Genel 0, gives BrFiyat 90
            // and Isk1 10; with no A1 row, an A2 row flagged 1 and no A3 row, BrFiyat is the
            // card's 100.
            var priceModel = await dbcontext.QueryFirstOrDefaultAsync<GetPriceModel>(sql, new { StockId, BirimId, CariId, SubeId = tokenInfo.SubeKodu, Tip, date = date?.Date });

            // No row comes back exactly when the stock has no card row, since the outer query has
            // no filter of its own and A4 drives it. A known stock always yields a row, with the
            // card's values when every campaign source is empty. Here the caller gets zero price
            // and discounts instead of null.
            if (priceModel == null)
            {
                priceModel = new GetPriceModel();
                priceModel.BrFiyat = 0;
                priceModel.Isk1 = 0;
                priceModel.Isk2 = 0;
                priceModel.Isk3 = 0;
                priceModel.Isk4 = 0;
                priceModel.Isk5 = 0;
                priceModel.Isk6 = 0;
                // Tip is copied from the argument so the fallback still reports the requested
                // type.
                priceModel.Tip = Tip;
            }

            // Overrides the price for one fixed case: the model's StockId is 307, its Tip is 1,
            // its BirimId is 2 and the token's branch is one of the five listed codes. Every other
            // result passes through unchanged.
            if (priceModel?.StockId == 307 && priceModel.Tip == 1 && priceModel.BirimId == 2 && new HashSet<long> { 20299, 20300, 20301, 20350, 20308 }.Contains(tokenInfo.SubeKodu))
            {
                // Only BrFiyat is replaced; the discounts chosen by the query stay as they are.
                priceModel.BrFiyat = 653.47;
            }

            // The result is either the query row or the zero fallback, never null.
            return priceModel;
        }
    }
}
