/*
 * Holds six unchecked string fields about a beneficiary and its bank; the class is internal to its
 * assembly.
 */
namespace ReconciliationService.Model
{
    class Russia
    {
        public string BenBankCentralBankAccount { get; set; }
        public string BIKCode { get; set; }
        public string BeneficiaryType { get; set; }
        public string IIN { get;set;}
        public string KPP { get; set; }
        public string VOCode { get; set; }
    }
}
