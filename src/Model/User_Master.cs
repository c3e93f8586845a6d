/*
 * Holds user details: names, token, model, mobile number and gender, with isLatinText and isMBUser
 * stored as ints rather than bools.
 */
namespace ReconciliationService.Model
{
    public class User_Master
    {

        public int UserID { get; set; }

        public string Fname { get; set; }
        public string Lname { get; set; }

        public string Token { get; set; }

        public string Model { get; set; }

        public int isLatinText { get; set; }
        public string MobileNo { get; set; }

        public string Gender { get; set; }

        public int isMBUser { get; set; }


    }
}
