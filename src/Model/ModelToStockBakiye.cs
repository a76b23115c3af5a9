using System.ComponentModel.DataAnnotations.Schema;

namespace GalbeLor.Stock.Model;

/// <summary>A stock balance delta per stock, unit and warehouse, for the TblStockBakiye upsert.</summary>
[Table("TblStockBakiye")]
public class ModelToStockBakiye
{
    public long StockId { get; set; }
    public long BirimId { get; set; }
    public long DepoId { get; set; }
    public double Bakiye { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
}
