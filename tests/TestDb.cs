/*
 * Gives each test a private in-memory SQLite database loaded from the schema script copied next to
 * the tests. It also offers short extensions to insert rows, set module options, post a document's
 * account entry and read one value. All writes go through the same ExecuteAsync command lists the
 * code under test returns, and every inserted row takes the token's company, firm and branch.
 */
using GalbeLor.Stock.Context;
using GalbeLor.Stock.Model;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Telvenor.Data;
using Telvenor.Model.General;

namespace GalbeLor.Stock.Context.Tests;

/// <summary>A fresh SQLite database made from the shipped schema, and short ways to fill and read it.</summary>
static class TestDb
{
    /// <summary>
    /// Branch 3 here is the SubeId that the balance queries in the tests filter on.
    /// </summary>
    public static readonly TokenInfo Token = new() { IsletmeKodu = 1, FirmaKodu = 2, SubeKodu = 3, UserId = 4 };

    public static GalbeLorStockDatabaseContext Create()
    {
        // An in-memory SQLite database lives only while its connection is open. The connection is
        // therefore opened here and handed to the context itself, not passed as a connection
        // string.
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            // The schema script has to be copied to the test output directory.
            command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GalbeLor.Stock.Schema.sql"));
            command.ExecuteNonQuery();
        }
        return new GalbeLorStockDatabaseContext(new DbContextOptionsBuilder<GalbeLorStockDatabaseContext>().UseSqlite(connection).Options);
    }

    /// <summary>Inserts the rows with the token's company, firm and branch, and with their Id when it is set.</summary>
    public static Task Insert(this DbContext db, params object[] rows) =>
        db.ExecuteAsync(rows.Select(row =>
        {
            row.SetTokenForInsert(Token);
            // An Id of 0 is left out of the column list so the table assigns it, and any other Id
            // is written as given. Every other column is bound by name from the row.
            var columns = DatabaseCommandHelper.Columns(row.GetType()).Where(p => p.Name != "Id" || !Equals(p.GetValue(row), 0L)).Select(p => p.Name).ToList();
            return new TSqlExec
            {
                Command = $"insert into {DatabaseCommandHelper.TableName(row.GetType())} ({string.Join(",", columns)}) values ({string.Join(",", columns.Select(c => "@" + c))})",
                Item = row
            };
        }).ToList(), true);

    /// <summary>
    /// Booleans are stored as lowercase "true" or "false", and other values through ToString, under
    /// the stock module by default.
    /// </summary>
    public static Task Option(this DbContext db, string name, object value, string modul = "GalbeLor.Stock") =>
        db.Insert(new OptionsModel { Modul = modul, Name = name, ParamValue = value is bool b ? (b ? "true" : "false") : value.ToString() });

    /// <summary>Posts the document's customer-account entry and its balance, as a document save does.</summary>
    public static async Task PostAccount(this DbContext db, TransactionMasterBase master)
    {
        // The account entry is built from the header and inserted first. Each balance it produces
        // is then applied with the shared balance update, all in one batch.
        var hareket = await master.TransactionMasterToCustomerHareket();
        hareket.SetTokenForInsert(Token);
        var commands = new List<TSqlExec> { new() { Command = DatabaseCommandHelper.TakeInsertCommand(hareket), Item = hareket } };
        foreach (var bakiye in await hareket.CustomerHareketToBakiye())
        {
            bakiye.SetTokenForInsert(Token);
            commands.Add(new TSqlExec { Command = CariHareketExtentions.CustomerBakiyeUpdateStr, Item = bakiye });
        }
        await db.ExecuteAsync(commands, true);
    }

    /// <summary>
    /// Maps the first row of the query to T. The tests wrap their sums in ifnull so that an empty
    /// table reads as 0.
    /// </summary>
    public static Task<T> Value<T>(this DbContext db, string sql, object param = null) => db.QueryFirstOrDefaultAsync<T>(sql, param);
}
