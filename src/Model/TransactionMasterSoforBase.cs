/*
 * A driver row tied to a document by MasterId; ActionStatus is [NotMapped], so
 * DatabaseCommandHelper leaves it out of the insert, update and delete text.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Telvenor.Data;
using Telvenor.EnumLibrary;

namespace GalbeLor.Stock.Model;

/// <summary>A driver row of a stock document.</summary>
public class TransactionMasterSoforBase : ModelCoreBase
{
    public long MasterId { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }

    [NotMapped]
    public TokenActionStatus ActionStatus { get; set; }
}
