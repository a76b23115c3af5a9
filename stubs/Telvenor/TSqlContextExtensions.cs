// Stand-in for the maker's framework (Telvenor.Data) and for SQL Server: the command paths of the
// context, run with Dapper on the context's SQLite connection, every text passed through TSqlMapper.
using System.Data;
using System.Data.Common;
using System.Reflection;
using Dapper;
using Microsoft.EntityFrameworkCore;

namespace Telvenor.Data;

public static class TSqlContextExtensions
{
    static async Task<DbConnection> OpenAsync(DbContext context)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync();
        return connection;
    }

    /// <summary>Runs the commands in list order (in one transaction when asked); returns the rows they changed.</summary>
    public static async Task<long> ExecuteAsync(this DbContext context, List<TSqlExec> commands, bool transaction)
    {
        var connection = await OpenAsync(context);
        using var tran = transaction ? await connection.BeginTransactionAsync() : null;
        var outputs = new Dictionary<string, object>();
        long changed = 0;
        foreach (var command in commands)
        {
            var parameters = new DynamicParameters();
            if (command.Item != null)
                foreach (var p in command.Item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                             .Where(p => p.GetIndexParameters().Length == 0 && DatabaseCommandHelper.IsScalar(p.PropertyType)))
                    parameters.Add(p.Name, p.GetValue(command.Item));
            foreach (var output in outputs) parameters.Add(output.Key, output.Value);
            changed += await RunAsync(connection, tran, command.Command, parameters);
            if (command.SqlOut != null)
                outputs[command.SqlOut.OutParamName] = await connection.ExecuteScalarAsync<long>("select last_insert_rowid()", transaction: tran);
        }
        if (tran != null) await tran.CommitAsync();
        return changed;
    }

    static async Task<int> RunAsync(DbConnection connection, DbTransaction tran, string sql, object parameters)
    {
        var branch = TSqlMapper.Split(sql);
        if (branch == null)
            return await connection.ExecuteAsync(TSqlMapper.Map(sql), parameters, tran);
        var found = await connection.QueryFirstOrDefaultAsync(TSqlMapper.Map(branch.Value.Query), parameters, tran) != null;
        var chosen = found ? branch.Value.Then : branch.Value.Else;
        return chosen == null ? 0 : await RunAsync(connection, tran, chosen, parameters);
    }

    public static async Task<T> QueryFirstOrDefaultAsync<T>(this DbContext context, string sql, object param = null) =>
        await (await OpenAsync(context)).QueryFirstOrDefaultAsync<T>(TSqlMapper.Map(sql), param);

    /// <summary>
    /// Rows of T's table where each filter property equals the column of that name. The token and
    /// the flag are taken as the callers pass them; the stand-in filters by the given columns alone.
    /// </summary>
    public static async Task<List<T>> Listele<T>(this DbContext context, object filter, Model.General.TokenInfo tokenInfo = null, bool flag = true) =>
        (await (await OpenAsync(context)).QueryAsync<T>(SelectText<T>(filter), filter)).ToList();

    /// <summary>Rows of the given select.</summary>
    public static async Task<List<T>> Listele<T>(this DbContext context, string sql, object param) =>
        (await (await OpenAsync(context)).QueryAsync<T>(TSqlMapper.Map(sql), param)).ToList();

    /// <summary>The first row of T's table that matches the filter, or null.</summary>
    public static async Task<T> FirstAsync<T>(this DbContext context, object filter, Model.General.TokenInfo tokenInfo = null, bool flag = true) =>
        await (await OpenAsync(context)).QueryFirstOrDefaultAsync<T>(SelectText<T>(filter) + " LIMIT 1", filter);

    static string SelectText<T>(object filter)
    {
        var names = filter.GetType().GetProperties().Select(p => $"{p.Name} = @{p.Name}").ToList();
        return $"select * from {DatabaseCommandHelper.TableName(typeof(T))}" + (names.Count > 0 ? " where " + string.Join(" AND ", names) : "");
    }
}
