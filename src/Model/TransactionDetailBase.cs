/*
 * A document line: Fill copies its stock, unit, quantities, warehouses and amounts into a stock
 * movement, and Hsp_BelgeTumHesaplamalariYapAsync on the header sets its ToplamTutar and
 * ToplamVergi.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Telvenor.Data;

namespace GalbeLor.Stock.Model;

/// <summary>A line of a stock document.</summary>
public class TransactionDetailBase : ModelCoreBase
{
    public long MasterId { get; set; }
    public long StockId { get; set; }
    public long BirimId { get; set; }
    public long? StokBirimId { get; set; }
    public long? DepoId { get; set; }
    /// <summary>
    /// Null or zero on both sides makes Fill return null; the sale sets only CikisDepoId = 1, so
    /// its 8 units come out of warehouse 1.
    /// </summary>
    public long? GirisDepoId { get; set; }
    public long? CikisDepoId { get; set; }
    public long RiskId { get; set; }
    public long? StockSeriId { get; set; }
    public double Miktar { get; set; }
    public double MFMiktar { get; set; }
    public double StokMiktar { get; set; }
    public double StokBirimMiktar { get; set; }
    /// <summary>
    /// For the sale, 110 x 8 with no discount or tax gives a ToplamTutar of 880, matching its
    /// GenelToplam.
    /// </summary>
    public double Fiyat { get; set; }
    public double IskontoToplam { get; set; }
    public double KdvTutar { get; set; }
    public double ToplamVergi { get; set; }
    public double ToplamTutar { get; set; }
    public double TeslimMiktar { get; set; }
    public double BakiyeMiktar { get; set; }
    public double CariBakiye { get; set; }
    public double AgirlikNet { get; set; }
    public DateTime? SonKulTar { get; set; }
    public string SonKulQuantities { get; set; }
    public bool GirisStockHareketeYaz { get; set; }
    public bool CikisStockHareketeYaz { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }

    [NotMapped]
    public TransactionMasterBase transactionMaster { get; set; }
}
