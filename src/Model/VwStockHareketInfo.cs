namespace GalbeLor.Stock.Model.ViewModel;

/// <summary>A movement's amount with the brand of its stock, for the per-brand account split.</summary>
public class VwStockHareketInfo
{
    public long? MarkaId { get; set; }
    public double Tutar { get; set; }
}
