namespace GalbeLor.Stock.Model;

/// <summary>A warehouse that writes stock movements for a document type: a row of TblStockDepoHareketEvrakTip.</summary>
public class StockDepoHareketEvrakTip
{
    public long Id { get; set; }
    public long IslemTipId { get; set; }
    public long DepoId { get; set; }
}
