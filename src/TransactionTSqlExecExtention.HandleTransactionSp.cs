using System.Data;
using Dapper;
using GalbeLor.Stock.Model;

namespace GalbeLor.Stock.Context;

/// <summary>
///     Dapper Extention custome IDbConnection for quick SP for transaction scripts
///     SP Naming Convention
///     [spo_TransactionType_Verb]
/// </summary>
public static partial class TransactionTSqlExecExtention
{
    /// <summary>
    ///     In case of master only expect Order Number, leave Order Item as null.
    ///     In Sp remember to set Name of parameter to "TransactionMasterID"
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="transactionMaster"></param>
    /// <param name="isNew"></param>
    /// <param name="param"></param>
    /// <param name="spName"></param>
    /// <param name="transaction"></param>
    /// <param name="commandTimeout"></param>
    /// <param name="commandType"></param>
    /// <returns></returns>
    public static async Task HandleTransactionSp<Tentity>(
        this IDbConnection connection,
        Tentity transactionMaster,
        bool isNew,
        object param,
        string spName,
        IDbTransaction transaction,
        int? commandTimeout = null,
        CommandType? commandType = null
    ) where Tentity : TransactionMasterBase
    {
        // The record's identifier is passed under the same name as its property, so the stored
        // procedure must declare a parameter with that exact name.
        var parameters = new DynamicParameters();
        parameters.Add(nameof(TransactionMasterBase.TransactionMasterID), transactionMaster.TransactionMasterID);
        // Extra parameters are merged between the fixed ones, so the order of the fixed parameters
        // against the caller's values matters wherever a name repeats.
        parameters.AddDynamicParams(param);
        parameters.Add("IsNew",  isNew);
        parameters.Add("TempID", transactionMaster.TempID);
        // Runs inside the caller's transaction, so committing or rolling back stays with the
        // caller; without a command type the name is run as a stored procedure.
        await connection.ExecuteAsync(spName, parameters, transaction,
            commandTimeout, commandType ?? CommandType.StoredProcedure);
    }
}
