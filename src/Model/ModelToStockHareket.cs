using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalbeLor.Stock.Model;

/// <summary>
/// A stock movement found by its document: IslemId and IslemTipiId, and IslemDetayId when the
/// movement of one line is meant.
/// </summary>
[Table("TblStockHareket")]
public class ModelToStockHareket : StockHareket
{
    [NotMapped]
    public override long Id { get; set; }
    [Key]
    public override long? IslemId { get; set; }
    [Key]
    public override long IslemTipiId { get; set; }
    [Key]
    public override long? IslemDetayId { get; set; }
}
