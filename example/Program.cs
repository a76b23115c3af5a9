// The example caller: a fresh SQLite database from the shipped schema, a stock card and a price
// campaign, then the library's jobs as a stock service would call them.
using GalbeLor.Stock.Context;
using GalbeLor.Stock.Model;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Telvenor.Data;
using Telvenor.Model.General;

var connection = new SqliteConnection("Data Source=:memory:");
connection.Open();
using (var schema = connection.CreateCommand())
{
    schema.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GalbeLor.Stock.Schema.sql"));
    schema.ExecuteNonQuery();
}
using var db = new GalbeLorStockDatabaseContext(new DbContextOptionsBuilder<GalbeLorStockDatabaseContext>().UseSqlite(connection).Options);
var token = new TokenInfo { IsletmeKodu = 1, FirmaKodu = 1, SubeKodu = 1, UserId = 1 };

await db.ExecuteAsync(new List<TSqlExec>
{
    new() { Command = "insert into TblStockMaster (Id, MarkaId, VarsayilanBirimId, PerakendeFiyat, AlisFiyat, SubeId) values (1, 1, 1, 120, 100, 1)" },
    new() { Command = "insert into TblKampanyaFiyatTanim (Id, Varsayilan, SubeId) values (1, 1, 1)" },
    new() { Command = "insert into TblKampanyaCariFiyat (FiyatId, CariId, Tip) values (1, 0, 1)" },
    new() { Command = "insert into TblKampanyaOzelFiyat (FiyatId, StockId, BirimId, BrFiyat, Isk1, Bastar, BitTar) values (1, 1, 1, 110, 5, '2026-01-01', '2027-01-01')" },
}, true);

// A sale of 240 to customer 7 posts a customer-account movement and its balance.
var satis = new TransactionMasterBase { Id = 1, IslemTipId = 1, CariId = 7, GenelToplam = 240, Tarih = new DateTime(2026, 12, 1) };
var hareket = await satis.TransactionMasterToCustomerHareket();
hareket.SetTokenForInsert(token);
var commands = new List<TSqlExec> { new() { Command = DatabaseCommandHelper.TakeInsertCommand(hareket), Item = hareket } };
foreach (var bakiye in await hareket.CustomerHareketToBakiye())
{
    bakiye.SetTokenForInsert(token);
    commands.Add(new TSqlExec { Command = CariHareketExtentions.CustomerBakiyeUpdateStr, Item = bakiye });
}
await db.ExecuteAsync(commands, true);
Console.WriteLine($"Customer 7 balance: {await db.QueryFirstOrDefaultAsync<double>("select Bakiye from TblCustomerBakiye where CariId = 7")}");

var fiyat = await PriceExtention.GetPriceHelper(db, token, StockId: 1, BirimId: 1, CariId: 7, Tip: 1, date: new DateTime(2026, 12, 1));
Console.WriteLine($"Price of stock 1 for customer 7: {fiyat.BrFiyat} less {fiyat.Isk1}%");
