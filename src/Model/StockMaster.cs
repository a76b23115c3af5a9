namespace GalbeLor.Stock.Model;

/// <summary>A stock card: a row of TblStockMaster.</summary>
public class StockMaster
{
    public long Id { get; set; }
    public long? MarkaId { get; set; }
    public long? VarsayilanBirimId { get; set; }
    public double PerakendeFiyat { get; set; }
    public double AlisFiyat { get; set; }
    public long SubeId { get; set; }
}
