/*
 * Maps the inherited CustomerBakiye model onto table TblCustomerBakiye, with CariId and RiskId
 * carrying key attributes and Id left unmarked.
 */
using GalbeLor.Customer.Model;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalbeLor.Stock.Context
{
    [Table("TblCustomerBakiye")]
    public class ModelToCustomerBakiye : CustomerBakiye
    {
        public long Id { get; set; }

        [Key]
        public long CariId { get; set; }

        [Key]
        public long? RiskId { get; set; }

    }
}
