/*
 * Holds one transaction record as public get/set properties, with no validation or behavior of its
 * own.
 */
namespace ReconciliationService.Model
{
    public class API_PhiloTransaction
    {
        public string Id { get; set; }
        public string TranID { get; set; }
        public string itemcode { get; set; }
        public string user { get; set; }
        public string isoDate { get; set; }
        public string serialNumber { get; set; }
        public string status { get; set; }
        public decimal facevalue { get; set; }
        public decimal discountPercentage { get; set; }
        /// <summary>
        /// Set independently; nothing in this class derives it from facevalue and
        /// discountPercentage.
        /// </summary>
        public decimal payableAmount { get; set; }
        public string PaymentStatus { get; set; }
        public string DateCreated { get; set; }
    }
}
