using System.Globalization;
using GalbeLor.Stock.Model;

namespace GalbeLor.Stock.Context;
public static class StockHareketExtentions
{
    /// <summary>
    /// The stock movement of a document line: the line's stock, unit, quantity, warehouses (in and
    /// out), amounts and expiry batches, linked to the document by IslemId, IslemTipiId and
    /// IslemDetayId, which also key its update and delete. A line with no warehouse on either
    /// side moves no stock and gives null.
    /// </summary>
    public static async Task<StockHareket> TransactionMasterDetayToStockHareket<TDetail, TMaster>(this TDetail detail, TMaster master)
        where TDetail : TransactionDetailBase where TMaster : TransactionMasterBase
        => await detail.TransactionMasterDetayToStockHareketForDelete(master);

    /// <summary>The same movement, typed with its keys for the delete and update of the stored row.</summary>
    public static Task<ModelToStockHareket> TransactionMasterDetayToStockHareketForDelete<TDetail, TMaster>(this TDetail detail, TMaster master)
        where TDetail : TransactionDetailBase where TMaster : TransactionMasterBase
        => Task.FromResult(Fill(new ModelToStockHareket(), detail, master));

    /// <summary>The key of all movements of a document (IslemId, IslemTipiId), for their delete.</summary>
    public static Task<ModelToStockHareket> TransactionMasterToStockHareket<TMaster>(this TMaster master) where TMaster : TransactionMasterBase
        => Task.FromResult(new ModelToStockHareket { IslemId = master.Id, IslemTipiId = master.IslemTipId, Tarih = master.Tarih });

    static ModelToStockHareket Fill(ModelToStockHareket hareket, TransactionDetailBase detail, TransactionMasterBase master)
    {
        if (!(detail.GirisDepoId > 0) && !(detail.CikisDepoId > 0))
            return null;
        hareket.IslemId = master.Id;
        hareket.IslemTipiId = master.IslemTipId;
        hareket.IslemDetayId = detail.Id;
        hareket.StockId = detail.StockId;
        hareket.BirimId = detail.BirimId;
        hareket.DepoId = detail.DepoId;
        hareket.GirisDepoId = detail.GirisDepoId ?? 0;
        hareket.CikisDepoId = detail.CikisDepoId ?? 0;
        hareket.StockSeriId = detail.StockSeriId;
        hareket.Miktar = detail.Miktar;
        hareket.BirimMiktar = detail.StokBirimMiktar;
        hareket.BirimFiyat = detail.Fiyat;
        hareket.NetFiyat = detail.Fiyat * detail.Miktar - detail.IskontoToplam;
        hareket.Kdv = detail.KdvTutar;
        hareket.Tutar = detail.ToplamTutar;
        hareket.IskontoToplam = detail.IskontoToplam;
        hareket.ToplamTutar = detail.ToplamTutar;
        hareket.ToplamVergi = detail.ToplamVergi;
        hareket.TeslimMiktar = detail.TeslimMiktar;
        hareket.BakiyeMiktar = detail.BakiyeMiktar;
        hareket.CariBakiye = detail.CariBakiye;
        hareket.AgirlikToplam = detail.AgirlikNet;
        hareket.SonKulQuantities = detail.SonKulQuantities;
        hareket.Normal = master.Normal;
        hareket.ReferansId = master.ReferansId;
        hareket.Tarih = master.Tarih;
        hareket.Vade = master.VadeTarih;
        hareket.FisNo = master.EntegreSeri + master.EntegreNo;
        hareket.Aciklama = master.Aciklama;
        hareket.Aciklama2 = master.Aciklama2;
        hareket.Aciklama3 = master.Aciklama3;
        return hareket;
    }

    /// <summary>
    /// The balance deltas of a movement: its quantity added in the incoming warehouse and taken
    /// out of the outgoing one. TersKayit reverses both, to undo the movement.
    /// </summary>
    public static Task<List<ModelToStockBakiye>> StockHareketToBakiye(this StockHareket stockHareket, bool TersKayit = false)
    {
        var isaret = TersKayit ? -1 : 1;
        var bakiyes = new List<ModelToStockBakiye>();
        foreach (var (depoId, miktar) in new[] { (stockHareket.GirisDepoId, stockHareket.Miktar), (stockHareket.CikisDepoId, -stockHareket.Miktar) })
        {
            if (depoId > 0 && miktar != 0)
                bakiyes.Add(new ModelToStockBakiye { StockId = stockHareket.StockId, BirimId = stockHareket.BirimId, DepoId = depoId, Bakiye = isaret * miktar });
        }
        return Task.FromResult(bakiyes);
    }

    /// <summary>The balance deltas of every movement of the list.</summary>
    public static async Task<List<ModelToStockBakiye>> StockHareketToBakiye(this List<StockHareket> stockHarekets, bool TersKayit = false)
    {
        var bakiyes = new List<ModelToStockBakiye>();
        foreach (var stockHareket in stockHarekets)
            bakiyes.AddRange(await stockHareket.StockHareketToBakiye(TersKayit));
        return bakiyes;
    }

    /// <summary>
    /// The expiry-date balance deltas of a movement, in the stock's default unit: one per batch of
    /// its SonKulQuantities (already in the default unit), or one undated batch holding its
    /// quantity converted with the unit conversion (Deger units of the line's unit make one
    /// default unit). Signs as in StockHareketToBakiye.
    /// </summary>
    public static async Task<List<ModelToStockBakiyeSkt>> StockHareketToBakiyeSktDonusum(this StockHareket stockHareket, long varsayilanBirimId, StockBirimDonusum donusum, bool TersKayit = false)
    {
        var partiler = await stockHareket.SonKulQuantities.SonKulQuantitiesToBakiyeSkt();
        if (partiler.Count == 0)
            partiler.Add(new ModelToStockBakiyeSkt { Bakiye = donusum != null && donusum.Deger != 0 ? stockHareket.Miktar / donusum.Deger : stockHareket.Miktar });
        var bakiyes = new List<ModelToStockBakiyeSkt>();
        foreach (var bakiye in await stockHareket.StockHareketToBakiye(TersKayit))
        {
            var isaret = Math.Sign(bakiye.Bakiye);
            bakiyes.AddRange(partiler.Where(t => t.Bakiye != 0).Select(t => new ModelToStockBakiyeSkt
            {
                StockId = bakiye.StockId,
                BirimId = varsayilanBirimId,
                DepoId = bakiye.DepoId,
                Skt = t.Skt,
                Bakiye = Math.Round(isaret * t.Bakiye, 4)
            }));
        }
        return bakiyes;
    }

    /// <summary>
    /// Reads "yyyy-MM-dd(qty)" entries separated by commas, "null" standing for an undated batch,
    /// into one balance each. Null or empty text gives an empty list.
    /// </summary>
    public static Task<List<ModelToStockBakiyeSkt>> SonKulQuantitiesToBakiyeSkt(this string sonKulQuantities)
    {
        var list = new List<ModelToStockBakiyeSkt>();
        foreach (var parca in (sonKulQuantities ?? "").Split("),", StringSplitOptions.RemoveEmptyEntries))
        {
            var ac = parca.IndexOf('(');
            var tarih = parca[..ac].Trim();
            list.Add(new ModelToStockBakiyeSkt
            {
                Skt = tarih == "null" ? null : DateTime.ParseExact(tarih, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Bakiye = double.Parse(parca[(ac + 1)..].TrimEnd(')'), CultureInfo.CurrentCulture)
            });
        }
        return Task.FromResult(list);
    }
}
