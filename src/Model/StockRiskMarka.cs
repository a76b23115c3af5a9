namespace GalbeLor.Stock.Model.Entities;

/// <summary>The customer-account risk group of a brand: a row of TblStockRiskMarka.</summary>
public class StockRiskMarka
{
    public long Id { get; set; }
    public long MarkaId { get; set; }
    public long RiskId { get; set; }
}
