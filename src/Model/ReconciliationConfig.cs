/*
 * Holds one row of reconciliation settings: a delay, an auto-switch flag, several expiry and
 * reminder spans, and a switch for sending SMS to the receiver.
 */
using System;

namespace ReconciliationService.Model
{
    public class ReconciliationConfig
    {
        public int id { get; set; }
        public int srv_MsTimeDelay { get; set; }
        public bool srv_autoSwitch { get; set;}
        public DateTime dateCreated { get; set; }
        public DateTime dateTreated { get; set; }
        /// <summary>
        /// The expiry spans are plain ints with no range check, so zero or negative values pass
        /// through unchanged.
        /// </summary>
        public int cashIN_HoursToExpiry { get; set; }
        public int extTrsf_HoursToExpiry { get; set; }
        public int walletToExit_DaysToExpiry { get; set; }
        public int extCashInLimitExceeded_DaysToExpiry { get; set; }
        public int srv_minutesToNotifyMaintenance { get; set; }
        public int limitExceeded_HoursToRemind { get; set; }
        public Boolean sendSMSToReceiver { get; set; }

    }
}
