/*
 * Carries a push message's model, token, text, flag, mobile number and timestamp as strings beside
 * an integer user ID.
 */
namespace ReconciliationService.Model
{
    public class PushNotification
    {

        public int UserID { get; set; }

        public string model { get; set; }

        public string token { get; set; }

        public string text { get; set; }

        public string flag { get; set; }

        public string MobileNo { get; set; }

        public string timestamp { get; set; }
    }
}
