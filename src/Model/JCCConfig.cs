namespace ReconciliationService.Model
{
    /// <summary>
    /// Card acquirer settings row: merchant credentials and the reconciliation window.
    /// </summary>
    public class JCCConfig
    {
        public string MerchantID { get; set; }
        public string AcquiererId { get; set; }
        public string Password { get; set; }
        public string RecDay { get; set; }
        public string RecTime { get; set; }
        public string LastRecDateFrom { get; set; }
        public string LastRecDateTo { get; set; }
        public int PaymentInterval { get; set; }
    }
}
