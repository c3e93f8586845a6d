/*
 * Models one money movement: sender and receiver identity, devices, accounts and banks; amounts in
 * debit and credit currencies with rates, fees and charges; and status, error and reconciliation
 * fields. Implementing IComparable lets a list of these sort by TimeStampTreated, newest first.
 */
using System;

namespace ReconciliationService.Model
{
    public class Transaction : IComparable
    {
        public int ID { get; set; }

        public int TranID { get; set; }

        public long TranSimID { get; set; }

        public string Type { get; set; }

        public string Status { get; set; }

        public int SenderID { get; set; }

        public long ReceiverID { get; set; }

        public long MerchantUserID { get; set; }

        public string SenderName { get; set; }


        public string ReceiverName { get; set; }

        public string SenderAccount { get; set; }

        public string ReceiverAccount { get; set; }

        public string SenderPhone { get; set; }

        public string ReceiverPhone { get; set; }

        public string SenderLocation { get; set; }

        public string ReceiverLocation { get; set; }

        public string SenderDeviceID { get; set; }

        public string ReceiverDeviceID { get; set; }

        public string SenderDeviceModel { get; set; }

        public string ReceiverDeviceModel { get; set; }

        public string SenderToken { get; set; }

        public string ReceiverToken { get; set; }

        public string SenderBankID { get; set; }

        public string ReceiverBankID { get; set; }

        public decimal Amount { get; set; }

        public decimal Tips { get; set; }

        public string Currency { get; set; }

        public decimal PercentageFee { get; set; }

        /// <summary>
        /// Debit and credit amounts and currencies sit beside Rate and CrossRate, and no code here
        /// derives one from another.
        /// </summary>
        public decimal DrAmount { get; set;}

        public decimal CrAmount { get; set; }

        public string DrCurrency { get; set; }

        public string CrCurrency { get; set; }

        public decimal Rate { get; set; }

        public decimal CrossRate { get; set; }

        public decimal DrCharge { get; set; }

        public decimal CrCharge { get; set; }

        public bool RecheckLimit   { get; set; }

        public string AuthenticationCode { get; set; }

        public string Comments { get; set; }
        
        public int ChannelID { get; set; }

        public DateTime TimeStampCreated { get; set; }
        public DateTime TimeStampTreated { get; set; }
        public int ErrCode { get; set; }
        public string ErrDesc { get; set; }
        public string ReferenceNo { get; set; }
        /// <summary>
        /// isReconciled and isBelowFloor are ints rather than bools, and they default to 0.
        /// </summary>
        public int isReconciled { get; set; }
        public int isBelowFloor { get; set; }
        public string ReasonForTransfer { get; set; }
        /// <summary>
        /// Sorts by TimeStampTreated in reverse, so a later timestamp returns -1 and moves ahead.
        /// For example, this at 10:05 against another at 09:50 gives -1, putting this first. Equal
        /// timestamps give 0, and List.Sort is unstable, so their order is not kept. A
        /// non-Transaction argument throws InvalidCastException, and null throws
        /// NullReferenceException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (this.TimeStampTreated > ((Transaction)obj).TimeStampTreated)
            {
                return -1;
            }
            else
            {
                if (this.TimeStampTreated < ((Transaction)obj).TimeStampTreated)
                {
                    return 1;
                }
                else
                {
                    return 0; //equals
                }
            }
        }
    }
}
