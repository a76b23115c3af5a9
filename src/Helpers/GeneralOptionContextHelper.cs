/*
 * Reads one on/off option from the options table for the token's business, company and branch
 * codes, under a fixed module and name.
 */
using Telvenor.Data;
using Telvenor.Model.General;
using System.Threading.Tasks;

namespace GalbeLor.Stock.Context.Helpers
{
    public static class GeneralOptionContextHelper
    {
        public static async Task<bool> GetAnaFirmaCalismaModeliOption(TokenInfo tokenInfo, TSqlContext dbContext)
        {
            var generalParameter = await dbContext.QueryFirstOrDefaultAsync<OptionsModel>(@"SELECT * FROM TblOptions WHERE Modul = 'GalbeLor.General' AND Name = 'AnaFirmaCalismaModeli' AND IsletmeId = @IsletmeKodu AND FirmaId = @FirmaKodu AND SubeId = @SubeKodu", new { tokenInfo.IsletmeKodu, tokenInfo.FirmaKodu, tokenInfo.SubeKodu });
            // No matching row gives false; otherwise bool.Parse throws unless ParamValue reads
            // True or False.
            return generalParameter != null ? bool.Parse(generalParameter.ParamValue) : false;
        }
    }
}
