namespace GalbeLor.Stock.Model;

/// <summary>An expiry-date balance delta, for the TblStockBakiyeSkt upsert.</summary>
public class ModelToStockBakiyeSkt : StockBakiyeSkt
{
}
