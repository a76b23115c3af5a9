namespace GalbeLor.Stock.Model;

/// <summary>A unit conversion of a stock: Deger units of BirimId make one unit of ToBirimId.</summary>
public class StockBirimDonusum
{
    public long Id { get; set; }
    public long StockId { get; set; }
    public long BirimId { get; set; }
    public long? ToBirimId { get; set; }
    public double Deger { get; set; }
}
