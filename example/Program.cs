// The example caller: a fresh SQLite database from the shipped schema and a stock card with a price
// campaign; then a purchase and a sale of that stock saved through TransactionMasterKaydet, the
// balances they leave, and a price lookup.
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

// A purchase of 20 from supplier 9 into warehouse 1, and a sale of 8 to customer 7 out of it.
var alis = new TransactionMasterBase { IslemTipId = 2, TipId = 2, CariId = 9, Onaylandi = true, GenelToplam = 2000, Tarih = new DateTime(2026, 12, 1) };
await db.TransactionMasterKaydet(alis, new List<TransactionDetailBase> { new() { StockId = 1, BirimId = 1, Miktar = 20, Fiyat = 100, ToplamTutar = 2000, GirisDepoId = 1 } }, token);
var satis = new TransactionMasterBase { IslemTipId = 1, TipId = 2, CariId = 7, Onaylandi = true, GenelToplam = 880, Tarih = new DateTime(2026, 12, 2) };
await db.TransactionMasterKaydet(satis, new List<TransactionDetailBase> { new() { StockId = 1, BirimId = 1, Miktar = 8, Fiyat = 110, ToplamTutar = 880, CikisDepoId = 1 } }, token);

Console.WriteLine($"Stock 1 in warehouse 1: {await db.QueryFirstOrDefaultAsync<double>("select Bakiye from TblStockBakiye where StockId = 1 and DepoId = 1")}");
Console.WriteLine($"Customer 7 balance: {await db.QueryFirstOrDefaultAsync<double>("select Bakiye from TblCustomerBakiye where CariId = 7")}");
Console.WriteLine($"Supplier 9 balance: {await db.QueryFirstOrDefaultAsync<double>("select Bakiye from TblCustomerBakiye where CariId = 9")}");

var fiyat = await PriceExtention.GetPriceHelper(db, token, StockId: 1, BirimId: 1, CariId: 7, Tip: 1, date: new DateTime(2026, 12, 1));
Console.WriteLine($"Price of stock 1 for customer 7: {fiyat.BrFiyat} less {fiyat.Isk1}%");
