/*
 * Pairs a transimid string with its decimal MSCCharge amount; the class is internal.
 */
namespace ReconciliationService.Model
{
    class TranJCCCharge
    {
        public string transimid { get; set; }
        public decimal  MSCCharge { get; set; }
    }
}
