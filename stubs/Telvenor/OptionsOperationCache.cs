// Stand-in for the maker's framework (Telvenor.Helper.Services.Options): the options of T, read from
// TblOptions for the token's company, firm and branch (Modul = T's namespace without ".Model", Name =
// the property), the way the library's GeneralOptionContextHelper reads one. It reads them anew on
// every call and caches nothing.
using Microsoft.EntityFrameworkCore;
using Telvenor.Data;
using Telvenor.Model.General;

namespace Telvenor.Helper.Services.Options;

public static class OptionsOperationCache<T> where T : new()
{
    public static async Task<T> GetParams(TokenInfo tokenInfo, DbContext context)
    {
        var rows = await context.Listele<OptionsModel>(
            "SELECT * FROM TblOptions WHERE Modul = @Modul AND IsletmeId = @IsletmeKodu AND FirmaId = @FirmaKodu AND SubeId = @SubeKodu",
            new { Modul = typeof(T).Namespace?.Replace(".Model", ""), tokenInfo.IsletmeKodu, tokenInfo.FirmaKodu, tokenInfo.SubeKodu });
        var options = new T();
        foreach (var row in rows)
        {
            var p = typeof(T).GetProperty(row.Name);
            if (p == null || row.ParamValue == null) continue;
            var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            p.SetValue(options, Convert.ChangeType(row.ParamValue, type, System.Globalization.CultureInfo.InvariantCulture));
        }
        return options;
    }
}
