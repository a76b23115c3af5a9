namespace GalbeLor.Stock.Model;

/// <summary>The stock module's options, read from TblOptions (Modul 'GalbeLor.Stock').</summary>
public class FenbenixStockOptions
{
    public bool SktKullanilsin { get; set; }
    public bool EvrakBazindaStokHareketYonetilsin { get; set; }
    public bool StokHareketeYazDepoBazindaYapilsin { get; set; }
    /// <summary>The document codes (SF, SI, AF, AI, DAT, AG, AC, DG, DC) whose movements are written.</summary>
    public string StokHareketYonetilenEvrakTipleri { get; set; }
    public bool IrsaliyelerCariHareketeIslenmesin { get; set; }
    public bool KapaliFaturalarCariHareketeIslenmesin { get; set; }
    public bool MarkaRiskeGoreCariHareketKaydedilsin { get; set; }
}
