/*
 * Document type codes stored as IslemTipId; Program saves its sale with 1 and its purchase with 2.
 */
namespace GalbeLor.Stock.Model;

/// <summary>Document types (IslemTipId).</summary>
public enum IslemTipEnum
{
    SatisFaturasi = 1,
    AlisFaturasi = 2,
    SatisIrsaliyesi = 3,
    AlisIrsaliyesi = 4,
    VardiyaKapanisi = 8,
    GirisSevkiyati = 21,
    CikisSevkiyati = 22,
    GiderTipGirisSevkiyati = 119,
    GiderTipCikisSevkiyati = 120
}
