/*
 * A stock movement row that Fill builds from a document line and its header; StockHareketToBakiye
 * turns it into warehouse balance deltas, and StockHareketToBakiyeSktDonusum turns it into
 * expiry-date deltas.
 */
using Telvenor.Data;

namespace GalbeLor.Stock.Model;

/// <summary>A stock movement: a row of TblStockHareket.</summary>
public class StockHareket : ModelCoreBase
{
    /// <summary>
    /// Virtual so ModelToStockHareket can make these three its keys; a null IslemDetayId drops out
    /// of the where clause, so a delete covers every movement of the document.
    /// </summary>
    public virtual long? IslemId { get; set; }
    public virtual long IslemTipiId { get; set; }
    public virtual long? IslemDetayId { get; set; }
    public long StockId { get; set; }
    public long BirimId { get; set; }
    public long? DepoId { get; set; }
    /// <summary>
    /// Fill sets zero when the line has no warehouse on that side, and a zero side gets no balance
    /// delta: the purchase of 20 gives only +20 in warehouse 1.
    /// </summary>
    public long GirisDepoId { get; set; }
    public long CikisDepoId { get; set; }
    public long? MarkaId { get; set; }
    public long? ReferansId { get; set; }
    public long? StockSeriId { get; set; }
    public double Miktar { get; set; }
    public double BirimMiktar { get; set; }
    public double BirimFiyat { get; set; }
    public double NetFiyat { get; set; }
    public double Kdv { get; set; }
    public double Tutar { get; set; }
    public double IskontoToplam { get; set; }
    public double ToplamTutar { get; set; }
    public double ToplamVergi { get; set; }
    public double TeslimMiktar { get; set; }
    public double BakiyeMiktar { get; set; }
    public double CariBakiye { get; set; }
    public double AgirlikToplam { get; set; }
    public bool Normal { get; set; }
    public DateTime Tarih { get; set; }
    public DateTime? Vade { get; set; }
    public string FisNo { get; set; }
    public string Aciklama { get; set; }
    public string Aciklama2 { get; set; }
    public string Aciklama3 { get; set; }
    /// <summary>The expiry batches of the movement: "yyyy-MM-dd(qty)" entries, "null" for undated.</summary>
    public string SonKulQuantities { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
}
