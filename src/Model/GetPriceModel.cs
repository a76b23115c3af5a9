namespace GalbeLor.Stock.Api.ViewModels;

/// <summary>The resolved price and discounts of a stock for a customer.</summary>
public class GetPriceModel
{
    public long StockId { get; set; }
    public long BirimId { get; set; }
    public int Tip { get; set; }
    public double BrFiyat { get; set; }
    public double Isk1 { get; set; }
    public double Isk2 { get; set; }
    public double Isk3 { get; set; }
    public double Isk4 { get; set; }
    public double Isk5 { get; set; }
    public double Isk6 { get; set; }
}
