// Stand-in for the maker's framework (Telvenor.Model.General): the caller's token and an option row.
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvenor.Model.General;

public class TokenInfo
{
    public long IsletmeKodu { get; set; }
    public long FirmaKodu { get; set; }
    public long SubeKodu { get; set; }
    public long UserId { get; set; }
}

/// <summary>A row of TblOptions.</summary>
[Table("TblOptions")]
public class OptionsModel
{
    public long Id { get; set; }
    public string Modul { get; set; }
    public string Name { get; set; }
    public string ParamValue { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
}
