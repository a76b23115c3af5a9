namespace GalbeLor.Stock.Model;

/// <summary>A stock balance per expiry date: a row of TblStockBakiyeSkt.</summary>
public class StockBakiyeSkt
{
    public long Id { get; set; }
    public long StockId { get; set; }
    public long BirimId { get; set; }
    public long DepoId { get; set; }
    public DateTime? Skt { get; set; }
    public double Bakiye { get; set; }
    public int Tip { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
}
