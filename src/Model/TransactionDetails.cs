/*
 * Holds the instructed amount and currency, value date, payment details, end-to-end and
 * instruction IDs, charging option and intermediary bank BIC. The value date stays an unparsed
 * string.
 */
namespace ReconciliationService.Model
{
    class TransactionDetails
    {
        public decimal InstructedAmount { get; set; }
        public string InstructedCCY { get; set; }
        public string ValueDate { get; set; }
        public string DetailsOfPayment { get; set; }
        public string EndToEndId { get; set; }
        public string InstrId { get; set; }
        public string ChargingOption { get; set; }
        public string IntermediaryBankBIC { get; set; }

    }
}
