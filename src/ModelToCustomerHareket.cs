/*
 * Maps the inherited CustomerHareket model onto table TblCustomerHareket, overriding its
 * properties only to attach mapping attributes.
 */
using GalbeLor.Customer.Model;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalbeLor.Stock.Context
{
    [Table("TblCustomerHareket")]
    public class ModelToCustomerHareket : CustomerHareket
    {
        /// <summary>
        /// Id is excluded from mapping, so rows are identified by the four key-marked properties
        /// below.
        /// </summary>
        [NotMapped]
        public override long Id { get; set; }

        [Key]
        public override long? IslemId { get; set; }
        [Key]
        public override long IslemTipiId { get; set; }
        [Key]
        public override long? RiskId { get; set; }
        [Key]
        public override long CariId { get; set; }
    }
}
