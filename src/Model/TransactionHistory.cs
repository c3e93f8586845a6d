/*
 * Records a user, a state and an action date, all as strings.
 */
namespace ReconciliationService.Model
{
    class TransactionHistory
    {
        public string User { get; set; }
        public string State { get; set; }
        public string ActionDate { get; set; }

    }
}
