/*
 * A customer-account movement: the document it comes from, the account and risk, debit, credit and
 * balance, the due date, and the company, firm and branch ids that SetTokenForInsert stamps from
 * the token.
 */
using Telvenor.Data;

namespace GalbeLor.Customer.Model;

/// <summary>A customer-account movement: a row of TblCustomerHareket.</summary>
public class CustomerHareket : ModelCoreBase
{
    public virtual long? IslemId { get; set; }
    public virtual long IslemTipiId { get; set; }
    public virtual long? RiskId { get; set; }
    public virtual long CariId { get; set; }
    public DateTime Tarih { get; set; }
    public double Borc { get; set; }
    public double Alacak { get; set; }
    public double Bakiye { get; set; }
    public DateTime? VadeTarih { get; set; }
    public long? KisiId { get; set; }
    public long? ProjeId { get; set; }
    public bool Onaylandi { get; set; }
    public string BelgeNo { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
}
