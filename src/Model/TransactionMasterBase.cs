using System.ComponentModel.DataAnnotations.Schema;
using Telvenor.Data;

namespace GalbeLor.Stock.Model;

/// <summary>The header of a stock document (invoice, delivery note, count, transfer).</summary>
public class TransactionMasterBase : ModelCoreBase
{
    public long IslemTipId { get; set; }
    public long TipId { get; set; }
    public long ModeId { get; set; }
    public long? CariId { get; set; }
    public long? RiskId { get; set; }
    public long? KisiId { get; set; }
    public long? ProjeId { get; set; }
    public long? IrsaliyeId { get; set; }
    public long? IstisnaId { get; set; }
    public long? ReferansId { get; set; }
    public DateTime Tarih { get; set; }
    public DateTime? VadeTarih { get; set; }
    public bool Onaylandi { get; set; }
    public bool Normal { get; set; }
    public string EntegreSeri { get; set; }
    public string EntegreNo { get; set; }
    public string Aciklama { get; set; }
    public string Aciklama2 { get; set; }
    public string Aciklama3 { get; set; }
    public double GenelToplam { get; set; }
    public bool GirisStockHareketeYaz { get; set; }
    public bool CikisStockHareketeYaz { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }

    [NotMapped]
    public List<TransactionDetailBase> transactionDetailBases { get; set; }

    /// <summary>
    /// Computes the document's amounts from its lines (the given ones, or transactionDetailBases
    /// when null): each line's ToplamTutar (Fiyat x Miktar - IskontoToplam + KdvTutar), its
    /// ToplamVergi, and their sum as GenelToplam.
    /// </summary>
    public Task Hsp_BelgeTumHesaplamalariYapAsync(List<TransactionDetailBase> details)
    {
        details ??= transactionDetailBases ?? new List<TransactionDetailBase>();
        foreach (var detail in details)
        {
            detail.ToplamVergi = detail.KdvTutar;
            detail.ToplamTutar = detail.Fiyat * detail.Miktar - detail.IskontoToplam + detail.KdvTutar;
        }
        GenelToplam = details.Sum(t => t.ToplamTutar);
        return Task.CompletedTask;
    }
}
