/*
 * Holds an access-token response whose expiry and consent values are strings, so callers must
 * parse them before any time arithmetic.
 */
namespace ReconciliationService.Model
{
    public class Token
    {
        public string token_type { get; set; }
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string consented_on { get; set; }
        public string refresh_token_expires_in { get; set; }
        public string scope { get; set; }    
        public string refresh_Token { get; set; }

    }
}
