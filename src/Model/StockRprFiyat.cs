namespace GalbeLor.Stock.Model;

/// <summary>A row of the price report table TblStockRprFiyat.</summary>
public class StockRprFiyat
{
    public long Id { get; set; }
    public long StockId { get; set; }
    public long BirimId { get; set; }
    public double Fiyat { get; set; }
}
