/*
 * Turns transaction headers and existing customer movements into customer movement models, and
 * converts those models back into CustomerHareket entities. It derives Bakiye as Borc minus
 * Alacak, turns a movement into at most one balance delta per customer and risk, and nets those
 * deltas by CariId and RiskId. The return types chain from one method to the next:
 * ModelToCustomerHareket, then CustomerHareket, then a list of ModelToCustomerBakiye, then the
 * summed list. CustomerBakiyeUpdateStr adds a delta to the stored balance row keyed by customer,
 * business, company, branch and risk.
 */
using Telvenor.Model.General;
using GalbeLor.Customer.Model;
using GalbeLor.Stock.Model;

namespace GalbeLor.Stock.Context;
public static class CariHareketExtentions
{
    public const string CustomerBakiyeUpdateStr = @"if exists (select Id from TblCustomerBakiye 
			where 
				CariId = @CariId AND
				IsletmeId = @IsletmeId AND
				FirmaId = @FirmaId AND
				SubeId = @SubeId AND
		        RiskId = @RiskId)
begin
	update 
		TblCustomerBakiye 
	set 
		Bakiye = Bakiye + @Bakiye  
	where 
		CariId = @CariId AND
        IsletmeId = @IsletmeId AND
		FirmaId = @FirmaId AND
		SubeId = @SubeId AND
		RiskId = @RiskId
end
else
begin
   insert into TblCustomerBakiye (CariId,Bakiye,IsletmeId,FirmaId,SubeId,RiskId)
   values (@CariId,@Bakiye,@IsletmeId,@FirmaId,@SubeId,@RiskId)
end";

    /// <summary>
    /// With GenelToplam 100, type 22 gives Borc 100, Alacak 0 and Bakiye 100, while type 21 gives
    /// Bakiye -100. Any other type leaves both amounts at 0. A null CariId or RiskId becomes 0, and
    /// BelgeNo joins EntegreSeri and EntegreNo.
    /// </summary>
    public static async Task<ModelToCustomerHareket> TransactionMasterToCustomerHareket<Tentity>(this Tentity tentity) where Tentity : TransactionMasterBase
    {
        // This is the only awaited step; the mapping itself runs synchronously.
        await Task.Delay(TimeSpan.FromMilliseconds(1));
        double borc = 0;
        double alacak = 0;

        // The two id sets don't overlap, so at most one of borc and alacak is nonzero.
        if (tentity.IslemTipId == 21 || tentity.IslemTipId == 2 || tentity.IslemTipId == 4)//seçilen alış sipariş ya da alış
            alacak = tentity.GenelToplam;
        if (tentity.IslemTipId == 22 || tentity.IslemTipId == 1 || tentity.IslemTipId == 3)// Satış sipariş ya da satış
            borc = tentity.GenelToplam;

        ModelToCustomerHareket customerHareket = new ModelToCustomerHareket
        {
            IslemTipiId = tentity.IslemTipId,
            IslemId = tentity.Id,
            CariId = tentity.CariId == null ? 0 : tentity.CariId.Value,
            Tarih = tentity.Tarih,
            Borc = borc,
            Alacak = alacak,
            VadeTarih = tentity.VadeTarih,
            KisiId = tentity.KisiId,
            ProjeId = tentity.ProjeId,
            Onaylandi = tentity.Onaylandi,
            RiskId = tentity.RiskId == null ? 0 : tentity.RiskId.Value,
            BelgeNo = tentity.EntegreSeri + tentity.EntegreNo,
        };
        customerHareket.Bakiye = customerHareket.Borc - customerHareket.Alacak;
        return customerHareket;
    }

    /// <summary>
    /// Behaves like the overload above, except RiskId comes from the argument rather than the
    /// entity; a null argument gives 0.
    /// </summary>
    public static async Task<ModelToCustomerHareket> TransactionMasterToCustomerHareket<Tentity>(this Tentity tentity, long? RiskId) where Tentity : TransactionMasterBase
    {
        await Task.Delay(TimeSpan.FromMilliseconds(1));
        double borc = 0;
        double alacak = 0;

        if (tentity.IslemTipId == 21 || tentity.IslemTipId == 2 || tentity.IslemTipId == 4)//seçilen alış sipariş ya da alış
            alacak = tentity.GenelToplam;
        if (tentity.IslemTipId == 22 || tentity.IslemTipId == 1 || tentity.IslemTipId == 3)// Satış sipariş ya da satış
            borc = tentity.GenelToplam;

        ModelToCustomerHareket customerHareket = new ModelToCustomerHareket
        {
            IslemTipiId = tentity.IslemTipId,
            IslemId = tentity.Id,
            CariId = tentity.CariId == null ? 0 : tentity.CariId.Value,
            Tarih = tentity.Tarih,
            Borc = borc,
            Alacak = alacak,
            VadeTarih = tentity.VadeTarih,
            KisiId = tentity.KisiId,
            ProjeId = tentity.ProjeId,
            Onaylandi = tentity.Onaylandi,
            BelgeNo = tentity.EntegreSeri + tentity.EntegreNo,
            RiskId = RiskId == null ? 0 : RiskId.Value
        };
        customerHareket.Bakiye = customerHareket.Borc - customerHareket.Alacak;
        return customerHareket;
    }

    /// <summary>
    /// Copies Borc and Alacak as stored instead of deriving them from the operation type.
    /// </summary>
    public static async Task<ModelToCustomerHareket> TransactionMasterToCustomerHareket2<Tentity>(this Tentity tentity) where Tentity : CustomerHareket
    {
        await Task.Delay(TimeSpan.FromMilliseconds(1));
        ModelToCustomerHareket customerHareket = new ModelToCustomerHareket
        {
            IslemTipiId = tentity.IslemTipiId,
            IslemId = tentity.Id,
            CariId = tentity.CariId,
            Tarih = tentity.Tarih,
            Borc = tentity.Borc,
            Alacak = tentity.Alacak,
            VadeTarih = tentity.VadeTarih,
            KisiId = tentity.KisiId,
            ProjeId = tentity.ProjeId,
            Onaylandi = tentity.Onaylandi,
            BelgeNo = tentity.BelgeNo,
            RiskId = tentity.RiskId == null ? 0 : tentity.RiskId.Value
        };
        // Recomputed rather than copied; for example, Borc 50 and Alacak 80 give -30.
        customerHareket.Bakiye = customerHareket.Borc - customerHareket.Alacak;
        return customerHareket;
    }

    /// <summary>
    /// Bakiye is recomputed here too, so it always equals Borc minus Alacak even if the model's
    /// Bakiye was changed.
    /// </summary>
    public static async Task<CustomerHareket> ModelToCustomerHareketToCustomerHareket(this ModelToCustomerHareket tentity)
    {
        await Task.Delay(TimeSpan.FromMilliseconds(1));
        CustomerHareket customerHareket = new CustomerHareket
        {
            IslemTipiId = tentity.IslemTipiId,
            IslemId = tentity.IslemId,
            CariId = tentity.CariId,
            Tarih = tentity.Tarih,
            Borc = tentity.Borc,
            Alacak = tentity.Alacak,
            VadeTarih = tentity.VadeTarih,
            KisiId = tentity.KisiId,
            ProjeId = tentity.ProjeId,
            Onaylandi = tentity.Onaylandi,
            BelgeNo = tentity.BelgeNo,
            RiskId = tentity.RiskId
        };
        customerHareket.Bakiye = customerHareket.Borc - customerHareket.Alacak;
        return customerHareket;
    }

    /// <summary>
    /// Returns zero or one delta. TersKayit negates the amount to reverse an entry: Bakiye 12.34567
    /// with TersKayit gives -12.3457 after rounding to 4 places.
    /// </summary>
    public static async Task<List<ModelToCustomerBakiye>> CustomerHareketToBakiye(this CustomerHareket customerHareket, bool TersKayit = false)
    {
        await Task.Delay(TimeSpan.FromMilliseconds(1));
        List<ModelToCustomerBakiye> customerBakiyes = new List<ModelToCustomerBakiye>();

        // The check CariId > 0 excludes the 0 that the mappers use for a null customer. A zero
        // Bakiye would change nothing.
        if (customerHareket.CariId > 0 && customerHareket.Bakiye != 0)
        {
            customerBakiyes.Add(new ModelToCustomerBakiye
            {
                CariId = customerHareket.CariId,
                Bakiye = Math.Round((TersKayit ? -1 : 1) * customerHareket.Bakiye, 4),
                RiskId = customerHareket.RiskId                
            });
        }
        return customerBakiyes;
    }
    /// <summary>
    /// Nets deltas per customer and risk and drops zero totals: (5, 0, +100) and (5, 0, -100)
    /// cancel and vanish, while (5, 1, 30) stays. The sums are not rounded again.
    /// </summary>
    public static async Task<List<ModelToCustomerBakiye>> CustomerBakiyeToSumBakiye(this List<ModelToCustomerBakiye> CustBakiye)
    {
        await Task.Delay(TimeSpan.FromMilliseconds(1));
        return CustBakiye.GroupBy(t => new { t.CariId, t.RiskId }).Select(t => new ModelToCustomerBakiye
        {
            CariId = t.Key.CariId,
            RiskId = t.Key.RiskId,
            Bakiye = t.Sum(k => k.Bakiye)
        }).Where(t => t.Bakiye != 0).ToList();
    }

}
