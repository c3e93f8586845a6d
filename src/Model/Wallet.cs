/*
 * Describes a user's wallet: type and number plus decimal caps on balance, on monthly, weekly and
 * daily amounts received, and on cashout. Nothing here checks that daily ≤ weekly ≤ monthly.
 */
using System;

namespace ReconciliationService.Model
{
    public class Wallet
    {
        public int UserID { get; set; }

        public string Type { get; set; }
        public string Number { get; set; }
        public decimal MaxBalanceAmount { get; set; }
        public decimal MaxMonthlyAmountReceived { get; set; }
        public decimal MaxWeeklyAmountReceived { get; set; }
        public decimal MaxDailyAmountReceived { get; set; }
        public decimal MaxCashoutAmount { get; set; }
    }
}
