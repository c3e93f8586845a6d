/*
 * Plain data record for one card transaction: a card number, a gross amount, an MSC value, a net
 * amount, a status, a mnemonic, and a date held as text.
 */
namespace ReconciliationService.Model
{
  public  class JCCTempTransaction
    {
        public int ID { get; set; }
        public string CardNumber { get; set; }
        public decimal TransAmount { get; set; }
        public decimal MSC { get; set; }
        public decimal NetAmount { get; set; }
        public string Status { get; set; }
        public string TransDate { get; set; }
        public string Mnemonic { get; set; }
    }
}
