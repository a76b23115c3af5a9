namespace GalbeLor.Customer.Model;

/// <summary>A customer balance per risk: a row of TblCustomerBakiye.</summary>
public class CustomerBakiye
{
    public double Bakiye { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
    public long OlusturanId { get; set; }
}
