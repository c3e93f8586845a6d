/*
 * For each TranSimID in the reconciliation history, takes the original leg, asks Global for the
 * action, and carries it out. The action can approve the leg, mark every leg reconciled, debit the
 * GL for the unreconciled GLTOWALLET leg, or approve only when the receiver's balance and credit
 * limits allow.
 */
using ReconciliationService.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReconciliationService.handlers
{
    /// <summary>
    /// Wallet step of the tick: each TranSimID of the reconciliation history gets the action
    /// getReconciliationAction chooses for its original leg, the one with the lowest TranID.
    /// </summary>
    public class WalletReconciliationHandler
    {
        public void reconcile(Global global)
        {
            List<Transaction> history = global.getDBTransactionHistory();
            // Without a history there is nothing to reconcile this tick.
            if (history == null)
            {
                return;
            }

            // Each TranSimID is handled once however many legs it has. For example, legs with
            // TranIDs 12 and 13 under TranSimID 7 give one pass, with TranID 12 as the original.
            foreach (long tranSimID in history.Select(t => t.TranSimID).Distinct().ToList())
            {
                List<Transaction> legs = history.Where(t => t.TranSimID == tranSimID).ToList();
                Transaction original = legs.OrderBy(t => t.TranID).First();
                // An action that matches no case leaves the group as it is until a later tick
                // returns one that does.
                switch (global.getReconciliationAction(history, tranSimID, original.isReconciled, original.Type))
                {
                    case "Full Reconciliation Needed":
                    case "Transaction Reconcilation":
                        global.approveTransaction(original);
                        break;
                    case "UpdateReconciliationStatusForBothLegs":
                    case "UpdateReconciliationStatusForAllLegs":
                        global.updateTransactionReconciliationStatus(tranSimID.ToString(), (int)Global.isReconciled.YES);
                        break;
                    case "DebitGL-UpdateReconciliationStatusForBothLegs":
                    case "DebitGL-UpdateReconciliationStatusForAllLegs":
                        // Trim and ToUpper make the type match ignore case and padding. First
                        // throws when no unreconciled GLTOWALLET leg exists, and that ends the
                        // loop for the remaining groups.
                        Transaction glToWallet = legs.First(t => t.isReconciled != (int)Global.isReconciled.YES && t.Type.Trim().ToUpper().Equals("GLTOWALLET"));
                        global.reconcileGL(glToWallet.Amount, "debit", tranSimID.ToString(), glToWallet.Type, glToWallet.Status, (int)Global.isReconciled.YES);
                        break;
                    case "CheckMaxBalanceToReconcile":
                        approveWithinLimits(global, original);
                        break;
                }
            }
        }

        /// <summary>
        /// The leg is approved only when the receiver's balance stays within its wallet's
        /// MaxBalanceAmount (0 sets no limit, as in CheckCreditLimits) and no credit limit is
        /// exceeded; otherwise it waits for a later tick.
        /// </summary>
        private void approveWithinLimits(Global global, Transaction original)
        {
            int receiverID = (int)original.ReceiverID;
            Wallet wallet = global.getUserWalletByUserIDOrIBAN(receiverID);
            List<Transaction> credits = global.getCreditTransactionsByUserID(receiverID);
            decimal balance;
            // A balance that fails to parse keeps the leg waiting. With balance 900, amount 200
            // and MaxBalanceAmount 1000, the sum of 1100 exceeds the limit, so the leg waits. An
            // empty string from CheckCreditLimits means no limit was hit.
            if (wallet != null && credits != null && decimal.TryParse(global.getUserBalance(receiverID, false), out balance)
                && (wallet.MaxBalanceAmount == 0 || balance + original.Amount <= wallet.MaxBalanceAmount)
                && global.CheckCreditLimits(credits, original.Amount, wallet).Equals(""))
            {
                global.approveTransaction(original);
            }
            else
            {
                global.Log("WorkProcess", "WAITING", "TranSimID " + original.TranSimID + " waits for the limits of user " + receiverID + " to allow " + original.Amount, DateTime.Now);
            }
        }
    }
}
