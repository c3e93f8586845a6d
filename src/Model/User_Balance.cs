/*
 * Holds a user's decimal balance and number, with the change date kept as a string.
 */
namespace ReconciliationService.Model
{
    class User_Balance
    {
        public int id { get; set; }
        public int userID { get; set; }
        public decimal UserBalance { get; set; }
        public string UserNumber { get; set; }
        public string DateChanged { get; set; }
    }
}
