/*
 * Runs a stored procedure that creates or updates a stock transaction header and returns its key.
 * Each method asks a master-type entity for the procedure name and skips the call when that name
 * is empty. Otherwise it sends the header fields through Dapper on the EF Core context's
 * connection, and returns the STRID of the returned row. When the call is skipped or returns no
 * row, it returns the STRID of a freshly constructed STP_STOCKTRANSACTION_PK instead. The
 * overloads differ only in how TOBRANCHID, the reference and STRID are filled. No state is shared
 * between calls.
 */
using Telvenor.Data;
using Telvenor.Model.General;
using Dapper;
using Microsoft.EntityFrameworkCore;
using GalbeLor.Customer.Model.Non_DB;
using GalbeLor.Finance.Model.Non_DB;
using GalbeLor.General.Model.Non_DB;
using GalbeLor.Stock.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace GalbeLor.Stock.Context
{

    public static partial class TransactionTSqlExecExtention
    {
        /// <summary>
        /// Header insert driven by a detail row. The detail supplies all header fields, TOBRANCHID
        /// is fixed at 0, and Tentity2 is used only to look up the procedure name.
        /// </summary>
        public static async Task<long> InsertTSqlExec<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext)
            where Tentity : TransactionDetailBase
            where Tentity2 : TransactionMasterBase
        {
            // Starts as a new instance rather than null, so an empty procedure name still gives an
            // object whose STRID can be returned.
            STP_STOCKTRANSACTION_PK? spSTOCKTRANSACTIONINSERT = new();
            // Tentity2 needs a public parameterless constructor, otherwise
            // Activator.CreateInstance throws. The throwaway instance exists only to ask for the
            // procedure name.
            var spName = Activator.CreateInstance<Tentity2>().GetPKInsertSPName();
            // An empty name means this master type has no key procedure, so nothing is sent to the
            // database.
            if (spName != "")
                spSTOCKTRANSACTIONINSERT = await dbcontext.Database.GetDbConnection().QuerySingleOrDefaultAsync<STP_STOCKTRANSACTION_PK?>($"{spName}", new
                {
                    tentity.OPERATIONUSERID,
                    tentity.OPERATIONUSERCODE,
                    tentity.OPERATIONUSERNAME,
                    tentity.COMPANYID,
                    tentity.FIRMNR,
                    tentity.SORFIRMID,
                    tentity.ACTIVEYEAR,
                    tentity.BRANCHID,
                    tentity.OPERATIONDATE,
                    TOBRANCHID = 0,
                    tentity.INTERNALREFERENCE,
                    USEMIRROR = 0,
                }, commandType: CommandType.StoredProcedure);
            // QuerySingleOrDefaultAsync gives null when the procedure returns no rows and throws
            // when it returns more than one. The null case falls back to a new instance's STRID,
            // which is then cast to long.
            return (long)(spSTOCKTRANSACTIONINSERT ?? new STP_STOCKTRANSACTION_PK()).STRID;
        }

        /// <summary>
        /// Builds the header from the master entity. TOBRANCHID is taken from the first detail
        /// whose KITID is 202, or 0 when no detail is a transfer.
        /// </summary>
        public static async Task<long> InsertMasterTSqlExec<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, List<Tentity2> details)
            where Tentity : TransactionMasterBase
            where Tentity2 : TransactionDetailBase
        {
            STP_STOCKTRANSACTION_PK? spSTOCKTRANSACTIONINSERT = new();
            // The anonymous object's property names become the procedure's parameter names, so
            // renaming one changes which parameter receives the value.
            var spName = tentity.GetPKInsertSPName();
            // An empty details list yields TOBRANCHID 0. So does a list with no KITID 202 row or a
            // matching row whose TOBRANCHID is null. A null list makes FirstOrDefault throw.
            if (spName != "")
                spSTOCKTRANSACTIONINSERT = await dbcontext.Database.GetDbConnection().QuerySingleOrDefaultAsync<STP_STOCKTRANSACTION_PK?>($"{spName}", new
                {
                    tentity.OPERATIONUSERID,
                    tentity.OPERATIONUSERCODE,
                    tentity.OPERATIONUSERNAME,
                    tentity.COMPANYID,
                    tentity.FIRMNR,
                    tentity.SORFIRMID,
                    tentity.ACTIVEYEAR,
                    tentity.BRANCHID,
                    tentity.OPERATIONDATE,
                    TOBRANCHID = details.FirstOrDefault(r => r.KITID == 202)?.TOBRANCHID ?? 0,
                    tentity.INTERNALREFERENCE,
                    USEMIRROR = 0,
                }, commandType: CommandType.StoredProcedure);

            return (long)(spSTOCKTRANSACTIONINSERT ?? new STP_STOCKTRANSACTION_PK()).STRID;
        }

        /// <summary>
        /// Identical to the two-type master overload, except that irsid is sent in place of
        /// INTERNALREFERENCE. The procedure therefore receives a parameter named irsid.
        /// </summary>
        public static async Task<long> InsertMasterTSqlExec<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, List<Tentity2> details, long irsid)
            where Tentity : TransactionMasterBase
            where Tentity2 : TransactionDetailBase
        {
            STP_STOCKTRANSACTION_PK? spSTOCKTRANSACTIONINSERT = new();
            var spName = tentity.GetPKInsertSPName();
            if (spName != "")
                spSTOCKTRANSACTIONINSERT = await dbcontext.Database.GetDbConnection().QuerySingleOrDefaultAsync<STP_STOCKTRANSACTION_PK?>($"{spName}", new
                {
                    tentity.OPERATIONUSERID,
                    tentity.OPERATIONUSERCODE,
                    tentity.OPERATIONUSERNAME,
                    tentity.COMPANYID,
                    tentity.FIRMNR,
                    tentity.SORFIRMID,
                    tentity.ACTIVEYEAR,
                    tentity.BRANCHID,
                    tentity.OPERATIONDATE,
                    TOBRANCHID = details.FirstOrDefault(r => r.KITID == 202)?.TOBRANCHID ?? 0,
                    irsid,
                    USEMIRROR = 0,
                }, commandType: CommandType.StoredProcedure);

            return (long)(spSTOCKTRANSACTIONINSERT ?? new STP_STOCKTRANSACTION_PK()).STRID;
        }

        /// <summary>
        /// Same parameters as the two-type master overload, with TOBRANCHID taken from the first
        /// detail whose KITID is 202, or 0 when none is.
        /// </summary>
        public static async Task<long> InsertMasterTSqlExec<Tentity, Tentity2, Tentity3>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, List<Tentity2> details, List<Tentity3> detailssofor)
            where Tentity : TransactionMasterBase
            where Tentity2 : TransactionDetailBase
            where Tentity3 : TransactionMasterSoforBase
        {
            STP_STOCKTRANSACTION_PK? spSTOCKTRANSACTIONINSERT = new();
            var spName = tentity.GetPKInsertSPName();
            if (spName != "")
                spSTOCKTRANSACTIONINSERT = await dbcontext.Database.GetDbConnection().QuerySingleOrDefaultAsync<STP_STOCKTRANSACTION_PK?>($"{spName}", new
                {
                    tentity.OPERATIONUSERID,
                    tentity.OPERATIONUSERCODE,
                    tentity.OPERATIONUSERNAME,
                    tentity.COMPANYID,
                    tentity.FIRMNR,
                    tentity.SORFIRMID,
                    tentity.ACTIVEYEAR,
                    tentity.BRANCHID,
                    tentity.OPERATIONDATE,
                    TOBRANCHID = details.FirstOrDefault(r => r.KITID == 202)?.TOBRANCHID ?? 0,
                    tentity.INTERNALREFERENCE,
                    USEMIRROR = 0,
                }, commandType: CommandType.StoredProcedure);
            // Same fallback as the other overloads: with no procedure or no row, the caller gets a
            // default instance's STRID, not a database-generated key.
            return (long)(spSTOCKTRANSACTIONINSERT ?? new STP_STOCKTRANSACTION_PK()).STRID;
        }

        /// <summary>
        /// Combines the three-type signature with the irsid variant, sending irsid in place of
        /// INTERNALREFERENCE, with TOBRANCHID chosen from details as in the other master overloads.
        /// </summary>
        public static async Task<long> InsertMasterTSqlExec<Tentity, Tentity2, Tentity3>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, List<Tentity2> details, List<Tentity3> detailssofor, long irsid)
            where Tentity : TransactionMasterBase
            where Tentity2 : TransactionDetailBase
            where Tentity3 : TransactionMasterSoforBase
        {
            STP_STOCKTRANSACTION_PK? spSTOCKTRANSACTIONINSERT = new();
            var spName = tentity.GetPKInsertSPName();
            if (spName != "")
                spSTOCKTRANSACTIONINSERT = await dbcontext.Database.GetDbConnection().QuerySingleOrDefaultAsync<STP_STOCKTRANSACTION_PK?>($"{spName}", new
                {
                    tentity.OPERATIONUSERID,
                    tentity.OPERATIONUSERCODE,
                    tentity.OPERATIONUSERNAME,
                    tentity.COMPANYID,
                    tentity.FIRMNR,
                    tentity.SORFIRMID,
                    tentity.ACTIVEYEAR,
                    tentity.BRANCHID,
                    tentity.OPERATIONDATE,
                    TOBRANCHID = details.FirstOrDefault(r => r.KITID == 202)?.TOBRANCHID ?? 0,
                    irsid,
                    USEMIRROR = 0,
                }, commandType: CommandType.StoredProcedure);
            return (long)(spSTOCKTRANSACTIONINSERT ?? new STP_STOCKTRANSACTION_PK()).STRID;
        }

        /// <summary>
        /// Update path for a detail row. It calls the same key procedure as the inserts but also
        /// sends the row's STRID. TOBRANCHID comes from befvaldetay when given, otherwise from a
        /// fresh Tentity.
        /// </summary>
        public static async Task<long> UpdateTSqlExec<Tentity, Tentity2>(this Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, Tentity befvaldetay = null)
            where Tentity : TransactionDetailBase
            where Tentity2 : TransactionMasterBase
        {
            STP_STOCKTRANSACTION_PK? spSTOCKTRANSACTIONINSERT = new();
            // As in the detail insert, Tentity2 must be constructible without arguments. Tentity
            // must be as well whenever befvaldetay is null.
            var spName = Activator.CreateInstance<Tentity2>().GetPKInsertSPName();
            if (spName != "")
                spSTOCKTRANSACTIONINSERT = await dbcontext.Database.GetDbConnection().QuerySingleOrDefaultAsync<STP_STOCKTRANSACTION_PK?>($"{spName}", new
                {
                    tentity.OPERATIONUSERID,
                    tentity.OPERATIONUSERCODE,
                    tentity.OPERATIONUSERNAME,
                    tentity.COMPANYID,
                    tentity.FIRMNR,
                    tentity.SORFIRMID,
                    tentity.ACTIVEYEAR,
                    tentity.BRANCHID,
                    OPERATIONDATE = new DateTime(tentity.OPERATIONDATE.Year, tentity.OPERATIONDATE.Month, tentity.OPERATIONDATE.Day),
                    TOBRANCHID = (befvaldetay ?? Activator.CreateInstance<Tentity>()).TOBRANCHID,
                    tentity.INTERNALREFERENCE,
                    tentity.STRID,
                    USEMIRROR = 0,
                }, commandType: CommandType.StoredProcedure);
            // The returned STRID comes from the procedure's result row, so it may differ from the
            // STRID sent in.
            return (long)(spSTOCKTRANSACTIONINSERT ?? new STP_STOCKTRANSACTION_PK()).STRID;
        }
    }
}
