/*
 * Runs as the last step of a timer tick, after wallet reconciliation, and does anything only once
 * the configured window has closed. It reads the window's bounds from the card acquirer settings
 * and loads both sides for that range. It then walks the staged acquirer rows in order, collecting
 * the IDs of unmatched rows and, for each pair that Global reconciles with "success", the row's
 * MSC charge. The results are written back in at most two batched calls, and the settings are then
 * passed to UpdateJCCConfig.
 */
using ReconciliationService.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ReconciliationService.handlers
{
    /// <summary>
    /// Card step of the tick: once the last day of the card acquirer's window has passed, the
    /// staged acquirer rows of the window are matched with the card-to-wallet first legs, matched
    /// pairs are reconciled and settled in one SysPayments row, and the window moves on.
    /// </summary>
    public class JCCReconciliationHandler
    {
        public void reconcile(Global global)
        {
            JCCConfig config = global.getJCCConfig();
            // Continues only when LastRecDateTo is before today, so a window is handled from the
            // day after its last day; a value not in yyyyMMdd form throws here, and the tick's
            // catch in WorkProcess logs it.
            if (config == null || DateTime.ParseExact(config.LastRecDateTo, "yyyyMMdd", CultureInfo.InvariantCulture) >= DateTime.Today)
            {
                return;
            }

            List<Transaction> firstLegs = global.getJCCTransactionsFL(config.LastRecDateFrom, config.LastRecDateTo);
            List<JCCTempTransaction> staged = global.getJCCTempTransactions(config.LastRecDateFrom, config.LastRecDateTo);
            // A failed read on either side returns before anything is written or the window is
            // passed on, so the next tick tries the same window again.
            if (firstLegs == null || staged == null)
            {
                return;
            }

            List<TranJCCCharge> charges = new List<TranJCCCharge>();
            List<string> mismatchedIDs = new List<string>();
            decimal totalAmount = 0;
            decimal totalCharges = 0;
            foreach (JCCTempTransaction row in staged)
            {
                // A pair needs both the TranSimID, compared as text with the row's Mnemonic, and
                // an exactly equal amount; the first such leg in the list wins.
                Transaction firstLeg = firstLegs.FirstOrDefault(t => t.TranSimID.ToString().Equals(row.Mnemonic) && t.Amount == row.TransAmount);
                if (firstLeg == null)
                {
                    mismatchedIDs.Add(row.ID.ToString());
                    continue;
                }
                // A leg still simulating is approved first, its reason set to the card type, "!#!"
                // and the card number.
                if (firstLeg.Status.Trim().ToUpper().Equals(Global.transactionStatus.SIMULATING.ToString()))
                {
                    firstLeg.ReasonForTransfer = global.GetCardType(row.CardNumber) + "!#!" + row.CardNumber;
                    global.approveCardToWalletTransaction(firstLeg);
                }
                // Any result other than "success" leaves the row out of both the settlement and
                // the mismatched list.
                if (global.reconcileJCCTransaction(firstLeg, row).Equals("success"))
                {
                    charges.Add(new TranJCCCharge { transimid = firstLeg.TranSimID.ToString(), MSCCharge = row.MSC });
                    totalAmount += firstLeg.Amount;
                    totalCharges += row.MSC;
                }
            }

            if (mismatchedIDs.Count > 0)
            {
                global.UpdateTempJCCStatus(string.Join(",", mismatchedIDs), "MISMATCHED");
            }
            if (charges.Count > 0)
            {
                // One pending payment covers the whole window; MapToTrans lists the same
                // TranSimIDs, in the same order, as the charges JSON.
                global.PushSysPayment(new SysPayment
                {
                    Interval_From = config.LastRecDateFrom,
                    Interval_To = config.LastRecDateTo,
                    TranCharges_JSON = global.serializeToJSON(charges),
                    MapToTrans = string.Join(",", charges.Select(c => c.transimid)),
                    TotalAmount = totalAmount,
                    TotalCharges = totalCharges,
                    PaymentDate = DateTime.Now.ToString("yyyyMMdd"),
                    PaymentDetails = "",
                    DebitAccountName = global.JCCGLDescription,
                    DebitAccountNbr = global.JCCGLAccountNo,
                    CreditAccountName = global.IXRIRIODescription,
                    CreditAccountNbr = global.IXRIRIOAccountNo,
                    Status = "PENDING",
                    Type = "JCC"
                });
            }
            // Reached on every pass that got past the two early returns, whether or not any pair
            // was settled.
            global.UpdateJCCConfig(config);
        }
    }
}
