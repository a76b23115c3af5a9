/*
 * Sets a transaction's exception id from its customer and a detail line's stock when it has none
 * yet. It looks up an exception linked to both and stores it, or stores null when none exists.
 */
using GalbeLor.Stock.Model;
using System.Threading.Tasks;
using Telvenor.Data;
using Dapper;

namespace GalbeLor.Stock.Context
{
    public static class StockIstisnaExtentions
    {
        public async static Task IstisnaKontrolveAtama<TEntity, TEntity2>(this TEntity modulesEntities, TSqlContext dbcontext, TEntity2 item = null)
            where TEntity : TransactionMasterBase
            where TEntity2 : TransactionDetailBase
        {
            // Runs only with a detail item and when IstisnaId is null, zero or negative; a
            // positive id is never replaced.
            if (modulesEntities.IstisnaId is null or <= 0 && item != null)
            {
                var sql = @"SELECT TOP 1 ci.IstisnaId
                        FROM TblCustomerIstisna ci
                        LEFT JOIN TblStockIstisna si ON si.IstisnaId = ci.IstisnaId
                        WHERE ci.Id IS NOT NULL and si.Id IS NOT NULL and ci.CariId = @CariId and si.StockId = @StockId";
                var sonuc = await dbcontext.QueryFirstOrDefaultAsync<long>(sql, new { modulesEntities.CariId, item.StockId });
                if (sonuc > 0)
                    modulesEntities.IstisnaId = sonuc;
                else
                    modulesEntities.IstisnaId = null;
            }

        }
    }
}
