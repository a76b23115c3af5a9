/*
 * Provides an EF Core context on a TSqlContext base that exposes stock price rows through
 * TblStockRprFiyat. It adds no model configuration of its own.
 */
using Microsoft.EntityFrameworkCore;
using GalbeLor.Stock.Model;
using Telvenor.Data;

namespace GalbeLor.Stock.Context;

public class GalbeLorStockDatabaseContext : TSqlContext
{
    public GalbeLorStockDatabaseContext(DbContextOptions<GalbeLorStockDatabaseContext> options) : base(options) { }

    public DbSet<StockRprFiyat> TblStockRprFiyat { get; set; } = null!;
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
    }
}
