/*
 * Describes one payment record: its interval bounds, charges JSON, totals, account names and
 * numbers, status, type and comments. Every date here is kept as a string.
 */
using System;

namespace ReconciliationService.Model
{
    public class SysPayment
    {

        public string Interval_From { get; set; }

        public string Interval_To { get; set; }

        /// <summary>
        /// Charges are raw JSON text and TotalCharges is a separate decimal, so nothing here keeps
        /// the two in agreement.
        /// </summary>
        public string TranCharges_JSON { get; set; }

        public string MapToTrans { get; set; }

        public decimal TotalCharges { get; set;}

        public decimal TotalAmount { get; set; }

        public string PaymentDate { get; set; }

        public string PaymentDetails { get; set; }

        public string DebitAccountName { get; set; }

        public string CreditAccountName { get; set; }

        public string DebitAccountNbr { get; set; }

        public string CreditAccountNbr { get; set; }

        public string Status { get; set; }

        public string Type { get; set; }

        public string Comments { get; set; }

        public string DateCreated { get; set; }

        public string DateTreated { get; set; }

    }
}
