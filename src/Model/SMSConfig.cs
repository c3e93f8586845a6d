/*
 * Keeps one SMS setup row: an ID plus sender, username, password and sender ID, all as plain
 * strings.
 */
namespace ReconciliationService.Model
{
    public class SMSConfig
    {
        public int ID { get; set; }
        public string SMSSender { get; set; }
        public string SMSUsername { get; set; }
        public string SMSPassword { get; set; }
        public string SMSSenderID { get; set; }

    }
}
