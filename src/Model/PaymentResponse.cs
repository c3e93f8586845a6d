/*
 * Holds one payment result as plain settable properties, nesting beneficiary, transaction, charge,
 * authorization and history objects. It has no logic, so nothing is validated or defaulted beyond
 * the language defaults.
 */
using System.Collections.Generic;

namespace ReconciliationService.Model
{
    class PaymentResponse
    {
        public string PaymentId { get; set; }
        public string PaymentStatus { get; set; }
        public string PaymentIBAN { get; set; }
        public string ContactPhoneNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public string TotalAmountCCY { get; set; }
        public decimal ExchangeRate { get; set;}
        /// <summary>
        /// ExpiryDate is kept as a string, so any date parsing is left to the caller.
        /// </summary>
        public string ExpiryDate { get; set; }
        public string ResponseMessage { get; set; }
        public BeneficiaryDetails BeneficiaryDetails { get; set; }
        public TransactionDetails TransactionDetails { get; set; }
        public List<Charge> Charges { get; set; }
        public Authorization Authorization { get; set; }
        public List<TransactionHistory> TransactionHistoryList { get; set; }
    }
}
