/*
 * Settings record pairing an international code and an area code with a mobile number length, all
 * stored as integers.
 */
namespace ReconciliationService.Model
{
  public class MobilesConfig
    {
        public int ID { get; set; }
        public int InternationalCode { get; set; }
        public int AreaCode { get; set; }
        public int MobileLength { get; set; }
    }
}
