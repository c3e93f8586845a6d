/*
 * Works out which reconciliation step a simulated transaction needs, then applies the balance side
 * of that step in SQL Server. getReconciliationAction reads the in-memory legs that share a
 * TranSimID and runs no SQL itself. It returns an action string chosen from the leg count, the leg
 * types and statuses, and the isReconciled flags. updatePointsBalance and reconcileGL each open
 * their own connection and run one SqlTransaction: they change a SysAccounts balance, read the new
 * balance back, write a history row, and, in reconcileGL, set isReconciled on the legs. They
 * commit only when every statement touches the expected rows, and otherwise roll back, push a
 * back-office notification and return "error".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using Microsoft.VisualBasic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using ReconciliationService.Model;
using System.Windows.Forms;

namespace ReconciliationService
{ 
    public partial class Global
    {
      /// <summary>
      /// Returns a fixed action name, a "not found" style message, "error for tranSimID ..." after
      /// an exception, or an empty string when no rule matches. reconciliationStatus is read as 1 =
      /// reconciled and 2 = check the maximum balance first; for one or two wallet legs every other
      /// value, 0 included, counts as not reconciled. type only switches the GLTOIXRIRIO pre-check
      /// and the leg filter on; it never selects the rules.
      /// </summary>
      public string getReconciliationAction(List<Transaction> transactions, long tranSimID,int reconciliationStatus,string type="")
      {
        try
        {
          // Paths that set no action return this empty string, for example a pending GLTOIXRIRIO
          // leg with reconciliationStatus 2.
          string action ="";
          // The whole list is serialized, not just the legs of this TranSimID, so the log entry
          // grows with the batch size.
          Log("getReconciliationAction", "START", "TranSimID : " + tranSimID + ", reconciliationStatus : " + reconciliationStatus + ", transactions : " + serializeToJSON(transactions), DateTime.Now);
          bool IsWallet = false;

          // Only a WALLETTOPHONE type looks for GLTOIXRIRIO legs first. Any other type, including
          // the default empty one, goes straight to the wallet rules.
          if (type.ToUpper().Equals("WALLETTOPHONE")) {
            // List.FindAll returns an empty list rather than null. The null checks below therefore
            // only ever see the Count test. Type is upper-cased here but not trimmed, unlike the
            // three-leg predicates further down.
            Predicate<Transaction> transactionPredicate = delegate(Transaction t) { return t.TranSimID == tranSimID && t.Type.ToUpper().Equals("GLTOIXRIRIO"); };
            List<Transaction> TransactionsListToIXRIRIO = transactions.FindAll(transactionPredicate);
            if (TransactionsListToIXRIRIO == null || TransactionsListToIXRIRIO.Count == 0)
            { 
                IsWallet = true;
            }
            else
            { 
              // Statuses are compared upper-cased. A leg whose status is none of the three falls
              // into no bucket.
              Predicate<Transaction> transactionPredicatePending = delegate(Transaction t) { return t.Status.ToUpper().Equals("PENDING"); };
              List<Transaction> TransactionsListToIXRIRIO_Pending = TransactionsListToIXRIRIO.FindAll(transactionPredicatePending);

              Predicate<Transaction> transactionPredicateApproved = delegate(Transaction t) { return t.Status.ToUpper().Equals("APPROVED"); };
              List<Transaction> TransactionsListToIXRIRIO_Approved = TransactionsListToIXRIRIO.FindAll(transactionPredicateApproved);

              Predicate<Transaction> transactionPredicateRejected = delegate(Transaction t) { return t.Status.ToUpper().Equals("REJECTED"); };
              List<Transaction> TransactionsListToIXRIRIO_Rejected = TransactionsListToIXRIRIO.FindAll(transactionPredicateRejected);

              // Pending GLTOIXRIRIO legs are checked before approved ones. A pending leg therefore
              // decides the action even when approved or rejected legs also exist.
              if (TransactionsListToIXRIRIO_Pending != null && TransactionsListToIXRIRIO_Pending.Count != 0)
              {
                // With pending legs, only statuses 0 and 1 produce an action. Any other value
                // leaves the action empty and skips the wallet rules.
                if (reconciliationStatus == 1)
                {
                  action = "Transaction Reconcilation";
                }
                else if (reconciliationStatus == 0)
                {
                  action = "Full Reconciliation Needed";
                }
                // If the GLTOIXRIRIO legs are neither pending, approved nor rejected, IsWallet stays
                // false and the method returns an empty action.
                IsWallet = false;
              }
              else if (TransactionsListToIXRIRIO_Approved != null && TransactionsListToIXRIRIO_Approved.Count != 0)
              {
                // The approved bucket repeats the pending mapping. A status of 1 asks for
                // transaction reconciliation, 0 asks for a full reconciliation, and anything else
                // leaves the action empty.
                if (reconciliationStatus == 1)
                {
                  action = "Transaction Reconcilation";
                }
                else if (reconciliationStatus == 0)
                {
                  action = "Full Reconciliation Needed";
                }
                IsWallet = false;
              }
              else if (TransactionsListToIXRIRIO_Rejected != null && TransactionsListToIXRIRIO_Rejected.Count != 0)
              {
                // Rejected GLTOIXRIRIO legs fall back to the wallet rules, which ignore GLTOIXRIRIO
                // legs.
                IsWallet = true;
              }
            }

            
          }
          else {
            // Every type other than WALLETTOPHONE skips the GLTOIXRIRIO pre-check entirely.
            IsWallet = true;
          }

          // This is reached for non-WALLETTOPHONE types, for WALLETTOPHONE with no GLTOIXRIRIO
          // legs, and when the only GLTOIXRIRIO legs found are rejected.
          if (IsWallet)
          {
            // For a WALLETTOPHONE type, the GLTOIXRIRIO legs the branch above looked at are excluded
            // so that only wallet legs are counted for the 1, 2 and 3-or-more leg rules; for the
            // other types a GLTOIXRIRIO leg is the counter-entry and counts as a leg.
            Predicate<Transaction> transactionPredicate = delegate(Transaction t) { return t.TranSimID == tranSimID && !(type.ToUpper().Equals("WALLETTOPHONE") && t.Type.ToUpper().Equals("GLTOIXRIRIO")); };
            List<Transaction> matchingLegs = transactions.FindAll(transactionPredicate);

            // matchingLegs is never null. Only an empty result reaches the "Transaction not found"
            // message.
            if (matchingLegs != null && matchingLegs.Count != 0)
            {
              // Exactly one flag is true for a non-empty list. Worked counts: 1 leg sets legs1, 2
              // legs set legs2, and 5 legs set legs3.
              Boolean legs2 = matchingLegs.Count == 2;
              Boolean legs3 = matchingLegs.Count > 2;
              Boolean legs1 = matchingLegs.Count == 1;

              if (!legs3)
              {
                // Status 2 wins over the leg rules for both one and two legs, so isReconciled is
                // not inspected in that case.
                if (reconciliationStatus == 2)
                {
                  action = "CheckMaxBalanceToReconcile";
                }
                else
                {
                  // Only the value 1 counts as reconciled. Values such as 0, 3 or -1 all take the
                  // not-reconciled branches.
                  Boolean reconciled = reconciliationStatus == 1;

                  // The four ifs cannot overlap, because legs1 and legs2 exclude each other and
                  // reconciled is a boolean; exactly one of them assigns the action.
                  if (!reconciled && legs1)
                  {
                    action = "Full Reconciliation Needed";
                  }
                  if (!reconciled && legs2)
                  {
                    action = "UpdateReconciliationStatusForBothLegs"; 
                  }
                  if (reconciled && legs1)
                  {
                    action = "Transaction Reconcilation";
                  }
                  if (reconciled && legs2)
                  {
                    action = "Fully Reconciled"; 
                    // The loop does not stop early, so any GLTOWALLET leg with isReconciled other
                    // than 1 turns "Fully Reconciled" into the debit action. Worked case: a
                    // WALLETTOPHONE leg with isReconciled 1 and a GLTOWALLET leg with 0 returns
                    // "DebitGL-UpdateReconciliationStatusForBothLegs".
                    for (int i = 0; i < matchingLegs.Count; i++)
                    {
                        Transaction t = matchingLegs[i]; 
                        // Type is trimmed and upper-cased before the comparison, so " gltowallet "
                        // still matches.
                        if (t.isReconciled != 1 && t.Type.ToUpper().Trim().Equals("GLTOWALLET"))
                        {
                            action = "DebitGL-UpdateReconciliationStatusForBothLegs"; 
                        }
                     }
                  }
                }
              }
              else
              {
                // Wallet To Phone
                Predicate<Transaction> transactionPredicateWalletPhone = delegate(Transaction t) { return t.Type.Trim().ToUpper().Equals("WALLETTOPHONE"); };
                // Find returns the first match or null. With duplicate legs of one kind, only the
                // first one is judged, and any legs beyond these three are ignored.
                // reconciliationStatus plays no part in the three-or-more rules.
                Transaction WalletPhoneT = matchingLegs.Find(transactionPredicateWalletPhone);

                // Status is lower-cased and trimmed, so "APPROVED" and "Approved " both match. The
                // approved leg and the reversed leg must be separate GLTOWALLET legs.
                Predicate<Transaction> transactionPredicateWalletGLApproved = delegate(Transaction t) { return t.Type.Trim().ToUpper().Equals("GLTOWALLET") && t.Status.Trim().ToLower().Equals("approved"); };
                Transaction WalletApprovedT = matchingLegs.Find(transactionPredicateWalletGLApproved);

                Predicate<Transaction> transactionPredicateWalletGLReversed = delegate(Transaction t) { return t.Type.Trim().ToUpper().Equals("GLTOWALLET") && t.Status.Trim().ToLower().Equals("reversed"); };
                Transaction WalletReversedT = matchingLegs.Find(transactionPredicateWalletGLReversed);

                // All three kinds must be present; a missing one returns the message below in
                // place of an action name.
                if (WalletPhoneT != null && WalletApprovedT != null && WalletReversedT != null)
                {
                  //Fully Reconciled
                  if (WalletPhoneT.isReconciled == 1 && WalletApprovedT.isReconciled == 1 && WalletReversedT.isReconciled == 1)
                  {
                    action = "Fully Reconciled";
                  }
                  //UpdateReconciliationStatusForAllLegs
                  if (WalletPhoneT.isReconciled == 0 && WalletApprovedT.isReconciled == 1 && WalletReversedT.isReconciled == 1)
                  {
                    action = "UpdateReconciliationStatusForAllLegs";
                  }
                  if (WalletPhoneT.isReconciled == 0 && WalletApprovedT.isReconciled == 0 && WalletReversedT.isReconciled == 0)
                  {
                    action = "UpdateReconciliationStatusForAllLegs";
                  }
                  if (WalletPhoneT.isReconciled == 0 && WalletApprovedT.isReconciled == 1 && WalletReversedT.isReconciled == 0)
                  {
                    action = "UpdateReconciliationStatusForAllLegs";
                  }
                  if (WalletPhoneT.isReconciled == 1 && WalletApprovedT.isReconciled == 0 && WalletReversedT.isReconciled == 1)
                  {
                    action = "UpdateReconciliationStatusForAllLegs";
                  }
                  //Debit GL
                  if (WalletPhoneT.isReconciled == 1 && WalletApprovedT.isReconciled == 0 && WalletReversedT.isReconciled == 0)
                  {
                    action = "DebitGL-UpdateReconciliationStatusForAllLegs";
                  }
                  if (WalletPhoneT.isReconciled == 1 && WalletApprovedT.isReconciled == 1 && WalletReversedT.isReconciled == 0)
                  {
                    action = "UpdateReconciliationStatusForAllLegs";
                  }
                  if (WalletPhoneT.isReconciled == 0 && WalletApprovedT.isReconciled == 0 && WalletReversedT.isReconciled == 1)
                  {
                    action = "UpdateReconciliationStatusForAllLegs";
                  }
                }
                else
                {
                  // This text is returned as the action, so it will not equal any of the action
                  // names above.
                  action = "There is no 3 legs found for wallet to phone transimID : " + tranSimID;
                }
              }
            }
            else {
              // This message is also returned in place of an action name.
              action = "Transaction not found for TranSimID:"+ tranSimID;
            }
          }

          // The end entry is written on every non-exception path, including those that return an
          // empty action.
          Log("getReconciliationAction", "END", "Returned Action : " + action + " for tranSimID " + tranSimID, DateTime.Now);

          return action;
        }
        catch (Exception ex)
        {
          // Any exception, for instance from a null type or from a leg with a null Type or Status,
          // is caught here, so the caller never sees it thrown.
          Log("getReconciliationAction", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);
          // The returned text starts with "error for tranSimID" followed by the id, not the plain
          // "error" the two balance methods use.
          return "error for tranSimID "+tranSimID;
        }
        finally
        { 
        }
      }

      /// <summary>
      /// Moves TotalAmount minus drAmount into or out of the loyalty-points account in SysAccounts,
      /// then records the raw amounts in LoyaltyPoints_AccountHistory, both in one transaction.
      /// Returns "true" after a commit and "error" after any rollback or exception.
      /// </summary>
      public string updatePointsBalance(decimal TotalAmount, decimal drAmount, decimal crAmount, decimal Tips, string transferType, string tranSimID, string tranType, string tranStatus)
      {
        // These are declared outside the try so that the finally block can still close the
        // connection after any failure.
        SqlCommand cmd = null;
        SqlConnection cn = null;
        bool withError = false;
        SqlTransaction transaction = null;
        // Collects balance details as the steps succeed. They are written to the log only when
        // isTrace is set and the transaction commits.
        string log = "";
        try
        {
          string result = ""; 
          Log("updatePointsBalance", "START", "Parameters : TotalAmount = " + TotalAmount + ", drAmount = " + drAmount + ", crAmount = " + crAmount + ", Tips = " + Tips  + "transferType : " + transferType + "transimID : " + tranSimID + ",TRANSTATUS : " + tranStatus + ", tranType : " + tranType, System.DateTime.Now);
          // Each call builds a fresh connection from conString; no connection is shared between
          // calls.
          cn = new SqlConnection(this.conString);
          if (cn != null)
          {
            if (cn.State == ConnectionState.Open)
            {
              cn.Close();
            }
          }
          if (isTrace)
          {
            Log("updatePointsBalance", "DBConnection", "Opened", System.DateTime.Now);
            cn.Open();
          }
          else
          {
            cn.Open();
          }

          cmd = cn.CreateCommand();
          // A local transaction requires every command on this connection to carry it, otherwise
          // ExecuteReader and ExecuteNonQuery throw. That is why cmd.Transaction is set before any
          // statement runs.
          transaction = cn.BeginTransaction("updatePointsBalance");
          cmd.Connection = cn;
          cmd.Transaction = transaction;

          try
          {
            // Only "credit" (ignoring case and surrounding spaces) adds to the balance. Every
            // other value, "debit" or an empty string included, subtracts.
            if (transferType.ToLower().Trim().Equals("credit"))
            {
              // OUTPUT inserted.balance returns the post-update balance of each updated row, which
              // lets HasRows tell whether any account matched.
              cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
            }
            else
            {
              cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
            } 
            cmd.Parameters.Clear();
            // The net amount is applied. Worked case: TotalAmount 100 and drAmount 30 give
            // @Balance 70, added for credit and subtracted otherwise; crAmount and Tips play no
            // part in it.
            cmd.Parameters.AddWithValue("@Balance", TotalAmount- drAmount);
            cmd.Parameters.AddWithValue("@Description", this.LoyaltyPointsDescription);
            cmd.Parameters.AddWithValue("@AccountNo", this.LoyaltyPointsAccountNo);
            // DateChanged uses a two-digit year, while the history row at DateCreated uses four
            // digits.
            cmd.Parameters.AddWithValue("@DateChanged", System.DateTime.Now.ToString("yyMMddHHmmssfff"));

            SqlDataReader reader = cmd.ExecuteReader();
            // If no account matched both Description and AccountNo, the history insert is skipped
            // and the transaction is rolled back below.
            if (!reader.HasRows)
            {
              withError = true;
              reader.Close();
            }
            else
            {
              // Only the first returned balance is read into the log line, even if several rows
              // matched.
              reader.Read();
              log += "/Loyalty Points Account, " + transferType + ": " + (TotalAmount - drAmount) + ", Balance:" + reader[0];  
              // The reader must be closed before the next command runs on this connection, because
              // a SqlConnection allows only one open reader unless MARS is enabled.
              reader.Close();
            }

            if (!withError)
            {
              // The history row stores the gross amount together with the debit, credit and tips
              // parts, not the net figure that moved the balance.
              cmd.CommandText = "Insert Into LoyaltyPoints_AccountHistory (TranSimID,Type,Status,Amount,DrAmount, CrAmount,Tips,  DateCreated) values (@TranSimID,@Type,@Status,@Amount,@DrAmount, @CrAmount,@Tips, @DateCreated)";
              cmd.Parameters.Clear();
              cmd.Parameters.AddWithValue("@TranSimID", tranSimID);
              cmd.Parameters.AddWithValue("@Type", tranType);
              cmd.Parameters.AddWithValue("@Status", tranStatus);
              cmd.Parameters.AddWithValue("@Amount", TotalAmount);
              cmd.Parameters.AddWithValue("@DrAmount", drAmount);
              cmd.Parameters.AddWithValue("@CrAmount", crAmount);
              cmd.Parameters.AddWithValue("@Tips", Tips);
              cmd.Parameters.AddWithValue("@DateCreated", System.DateTime.Now.ToString("yyyyMMddHHmmssfff"));

              int res = cmd.ExecuteNonQuery();
              // Exactly one inserted row is expected; any other count marks the whole transaction
              // for rollback.
              if (res != 1)
              {
                withError = true;
              }
            }
            if (!withError)
            {
              // The commit comes before Close so that the balance change and the history row
              // become durable together.
              transaction.Commit();
              cn.Close();
              if (isTrace)
              {
                Log("updatePointsBalance", "DBConnection", "Closed", System.DateTime.Now);
                Log("updatePointsBalance", "LOG BALANCE", log, System.DateTime.Now);
              }
              result = "true";
            }
            else
            {
              // Either the account lookup or the history insert failed, so the balance update is
              // undone along with everything else.
              transaction.Rollback();
              Log("updatePointsBalance", "ERROR-Transaction RollBack. TranSimID : " + tranSimID, "Wrong Number Of RowsAffected", System.DateTime.Now);
              ModuleNotification notif = new ModuleNotification();
              notif.subject = "Transaction Roll Back-External AccountToWallet";
              notif.body = "Wrong Number Of RowsAffected during update LoyaltyPoints Balance sql transaction. TranSimID : " + tranSimID;
              notif.date = System.DateTime.Now;
              notif.module_name = "RECONCILIATION";
              notif.priority = 1;
              string notified = pushBOModuleNotification(notif);
              // A notification result of "false" or "error" (ignoring case) is logged as not
              // notified. Any other returned string counts as notified.
              if (notified.ToLower().Trim().Equals("false") || notified.ToLower().Equals("error"))
              {
                Log("updatePointsBalance", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during update LoyaltyPoints Balance sql transaction. TranSimID : " + tranSimID, System.DateTime.Now);
              }
              else
              {
                Log("updatePointsBalance", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during update LoyaltyPoints Balance sql transaction. TranSimID : " + tranSimID, System.DateTime.Now);
              }
              result = "error";
            }
          }
          catch (Exception ex)
          {
            // This nested try exists because Rollback can itself throw, for example when the
            // connection has already broken. The outer catch then handles that case.
            try
            {
              transaction.Rollback();
              cn.Close();
              Log("updatePointsBalance", "ERROR-Transaction RollBack. TranSimID : " + tranSimID, "Exception Message : " + ex.Message, System.DateTime.Now);
              ModuleNotification notif = new ModuleNotification();
              notif.subject = "Transaction Roll Back-Update LoyaltyPoints Balance";
              notif.body = "Exception occurred during Update LoyaltyPoints Balance sql transaction : " + ex.Message + ". TranSimID : " + tranSimID;
              notif.date = System.DateTime.Now;
              notif.module_name = "RECONCILIATION";
              notif.priority = 1;
              string notified = pushBOModuleNotification(notif);
              if (notified.ToLower().Trim().Equals("false") || notified.ToLower().Equals("error"))
              {
                Log("updatePointsBalance", "ERROR", "NOT NOTIFIED => Exception occurred during Update LoyaltyPoints Balance sql transaction : " + ex.Message + ". TranSimID : " + tranSimID, System.DateTime.Now);
              }
              else
              {
                Log("updatePointsBalance", "ERROR", "NOTIFIED => Exception occurred during Update LoyaltyPoints Balance sql transaction : " + ex.Message + ". TranSimID : " + tranSimID, System.DateTime.Now);
              }
              // A successful rollback after an exception still reports "error" to the caller.
              result = "error";
            }
            catch (Exception rollbackException)
            {
              // This branch runs when rollback failed. Only the connection is closed, and a
              // different notification goes out.
              cn.Close();
              Log("updatePointsBalance", "ERROR-Could Not Roll Back Transaction, TranSimID : " + tranSimID, "Exception Message : " + rollbackException.Message, System.DateTime.Now);
              ModuleNotification notif = new ModuleNotification();
              notif.subject = "Transaction Roll Back";
              notif.body = "Exception occurred during update LoyaltyPoints balance sql transaction-could not roll back transaction : " + rollbackException.Message + ". TranSimID : " + tranSimID;
              notif.date = System.DateTime.Now;
              notif.module_name = "RECONCILIATION";
              notif.priority = 1;
              string notified = pushBOModuleNotification(notif);
              if (notified.ToLower().Trim().Equals("false") || notified.ToLower().Equals("error"))
              {
                Log("updatePointsBalance", "ERROR", "NOT NOTIFIED => Exception occurred during update LoyaltyPoints balance sql transaction-could not roll back transaction : " + rollbackException.Message + ". TranSimID : " + tranSimID, System.DateTime.Now);
              }
              else
              {
                Log("updatePointsBalance", "ERROR", "NOTIFIED => Exception occurred during update LoyaltyPoints balance sql transaction-could not roll back transaction : " + rollbackException.Message + ". TranSimID : " + tranSimID, System.DateTime.Now);
              }
              result = "error";
            }
          }
          // result is "true" or "error" here, because every inner path assigns one of the two.
          Log("updatePointsBalance", "END", "Update Status : " + result, System.DateTime.Now);
          return result;
        }
        catch (Exception ex)
        {
          // This catch receives failures from before the inner try, such as opening the connection
          // or starting the transaction; no SQL has run at that point, so there is nothing to roll
          // back.
          Log("updatePointsBalance", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);
          return "error";
        }
        finally
        {
          // This closes the connection on every exit path, including early failures where it was
          // never opened.
          if (cn != null)
          {
            if (cn.State == ConnectionState.Open)
            {
              cn.Close();
            }
          }
        }
      }

      /// <summary>
      /// Moves balance into or out of the GL account, the JCC GL account or a bank's SysAccounts
      /// row. It then writes GL_TranHistory and sets isReconciled to reconciliationStatus on the
      /// legs, either one leg by tranID or every eligible leg of the TranSimID. All of this runs in
      /// one transaction. Returns "true" or "error" like updatePointsBalance.
      /// </summary>
      public string reconcileGL(decimal balance, string transferType, string tranSimID, string tranType, string tranStatus,int reconciliationStatus,string bankId="",bool isSingleLeg=false, string tranID="")
      {
        SqlCommand cmd = null;
        SqlConnection cn = null;
        bool withError = false;
        SqlTransaction transaction = null;
        string log = "";
        try
        {
          string result =  "";

          Log("reconcileGL", "START", "Parameters : balance = " + balance + "transferType : " + transferType + "transimID : " + tranSimID + ",TRANSTATUS : " + tranStatus, System.DateTime.Now);
          cn = new SqlConnection(this.conString);
          if (cn != null)
          {
            if (cn.State == ConnectionState.Open)
            {
              cn.Close();
            }
          }
          if (isTrace)
          {
            Log("reconcileGL", "DBConnection", "Opened", System.DateTime.Now);
            cn.Open();
          }
          else
          {
            cn.Open();
          }

          cmd = cn.CreateCommand();
          // All three statements below share this transaction, so a failure at any step also
          // undoes the balance change.
          transaction = cn.BeginTransaction("reconcileGL");
          cmd.Connection = cn;
          cmd.Transaction = transaction;
          // Restore the GL\JCCGL\Switch Account balance
          string updateReconciledSql = "";

          try
          {
            // Routing: with no bankId, "jccdebit" subtracts from the JCC GL account, "credit" adds
            // to the GL account and anything else subtracts from it. With a bankId, "credit" adds
            // to that bank's row and anything else subtracts.
            if (bankId.Equals(""))
            {
              // "jccdebit" is only recognized when bankId is empty. With a bankId it is not
              // "credit", so it simply subtracts from the bank row.
              if (transferType.ToLower().Trim().Equals("jccdebit"))
              {
                cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Balance", balance);
                cmd.Parameters.AddWithValue("@Description", this.JCCGLDescription);
                cmd.Parameters.AddWithValue("@AccountNo", this.JCCGLAccountNo);
                cmd.Parameters.AddWithValue("@DateChanged", System.DateTime.Now.ToString("yyMMddHHmmssfff"));
              }
              else
              {
                if (transferType.ToLower().Trim().Equals("credit"))
                {
                  cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                }
                else
                {
                  cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                }
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Balance", balance);
                cmd.Parameters.AddWithValue("@Description", this.GLDescription);
                cmd.Parameters.AddWithValue("@AccountNo", this.GLAccountNo);
                cmd.Parameters.AddWithValue("@DateChanged", System.DateTime.Now.ToString("yyMMddHHmmssfff"));
              }

              
            }
            else
            {
              if (transferType.ToLower().Trim().Equals("credit"))
              {
                // The bank row is matched by bankid alone, with no Description or AccountNo
                // filter.
                cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance + @Balance output inserted.balance where bankid =@BankId";
              }
              else
              {
                cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance - @Balance output inserted.balance where bankid =@BankId";
              }

              cmd.Parameters.Clear();
              cmd.Parameters.AddWithValue("@Balance", balance);
              // The bank id is upper-cased for the query and for the log label lookup below.
              cmd.Parameters.AddWithValue("@BankId", bankId.ToUpper());
              cmd.Parameters.AddWithValue("@DateChanged", System.DateTime.Now.ToString("yyMMddHHmmssfff"));
            }

            
            SqlDataReader reader = cmd.ExecuteReader();
            // No matching account row means nothing is logged or inserted, and the transaction is
            // rolled back below.
            if (!reader.HasRows)
            {
              withError = true;
              reader.Close();
            }
            else
            {
              reader.Read();
              // Looked up upper-cased, as the query matched it; an id unknown to BankNamesDB still
              // throws, and the exception path then rolls back the balance change.
              log += (bankId.Equals("") ? ( transferType.ToLower().Contains("jcc") ? "/JCC GL Account" : "/GL Account") : this.BankNamesDB[bankId.ToUpper()]) + ", " + transferType + ": " + balance + ", Balance:" + reader[0];
              reader.Close();
            }

            if (!withError)
            {
              // The history row keeps the amount and the transferType exactly as passed in.
              cmd.CommandText = "Insert Into GL_TranHistory (TranSimID,TranType,TranStatus,Amount,TransferType,DateCreated) values (@TranSimID,@TranType,@TranStatus,@Amount,@TransferType,@DateCreated)";
              cmd.Parameters.Clear();
              cmd.Parameters.AddWithValue("@TranSimID", tranSimID);
              cmd.Parameters.AddWithValue("@TranType", tranType);
              cmd.Parameters.AddWithValue("@TranStatus", tranStatus);
              cmd.Parameters.AddWithValue("@Amount", balance);
              cmd.Parameters.AddWithValue("@TransferType", transferType);
              cmd.Parameters.AddWithValue("@DateCreated", System.DateTime.Now.ToString("yyyyMMddHHmmssfff"));

              int res = cmd.ExecuteNonQuery();
              // Exactly one history row is expected; any other count skips the isReconciled update
              // and rolls back.
              if (res != 1)
              {
                withError = true;
              }
              if (!withError)
              {
                if (isSingleLeg)
                {
                  // A single-leg call flags only the row whose tranID matches, whatever its status
                  // or TranSimID.
                  updateReconciledSql = "Update transactions set isReconciled=@isReconciled where tranID=@TranID ";
                  cmd.CommandText = updateReconciledSql;
                  cmd.Parameters.Clear();
                  cmd.Parameters.AddWithValue("@isReconciled", reconciliationStatus);
                  cmd.Parameters.AddWithValue("@TranID", tranID);
                }
                else {
                    // This is operator precedence at work. A leg whose status is not PENDING
                    // always qualifies, while a PENDING leg qualifies only once TimeStampTreated
                    // plus SysConfig's TranSimulationTimeMinutely minutes lies in the past. Legs
                    // with TranID above lastTransactionIDRead are never touched.
                    updateReconciledSql = "Update transactions set isReconciled=@isReconciled where transimID=@tranSimID and TranID<= @LastTransactionIDRead and ((status not in ('SIMULATING') and DATEADD(minute, (select top 1 TranSimulationTimeMinutely from SysConfig),";
                    // TimeStampTreated is read as a yyMMddHHmmssfff string. The stuff calls insert
                    // separators at positions 3, 6, 9, 12, 15 and 18, giving yy-MM-dd
                    // HH:mm:ss.fff, and the '20' prefix makes the four-digit year that convert
                    // needs.
                    updateReconciledSql += "\tconvert(datetime,";
                    updateReconciledSql += "   '20'+stuff(stuff(";
                    updateReconciledSql += " stuff(stuff(stuff(stuff(TimeStampTreated, 3, 0, '-'),6,0,'-'),9,0,' '), ";
                    updateReconciledSql += "12, 0, ':'), ";
                    updateReconciledSql += "15, 0, ':'),18,0,'.')))<GETDATE()) or (status not in ('PENDING')))";
                    cmd.CommandText = updateReconciledSql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@isReconciled", reconciliationStatus);
                    cmd.Parameters.AddWithValue("@tranSimID", tranSimID);
                    // This bound keeps legs that arrived after the batch that was read out of the
                    // update.
                    cmd.Parameters.AddWithValue("@LastTransactionIDRead", this.lastTransactionIDRead);
                }
                int updatedLegs = cmd.ExecuteNonQuery();
                // Updating zero legs rolls back the balance change and the history row too. Any
                // count of one or more is accepted.
                if (updatedLegs < 1)
                {
                  withError = true;
                }
                else
                {
                  // The number of legs updated is added to the trace log, not checked against the
                  // number of legs read.
                  log += "/Rows Affected during update is reconciled to " + reconciliationStatus + " : " + updatedLegs;
                }
              }
            }
            if (!withError)
            {
              // Balance, history and isReconciled flags are committed together, so either all
              // three persist or none do.
              transaction.Commit();
              cn.Close();
              if (isTrace)
              {
                Log("reconcileGL", "DBConnection", "Closed", System.DateTime.Now);
                Log("reconcileGL", "LOG BALANCE", log, System.DateTime.Now);
              }
              result = "true";
            }
            else
            {
              // This rollback covers an unmatched account, a history insert count other than one,
              // and zero updated legs alike.
              transaction.Rollback();
              Log("reconcileGL", "ERROR-Transaction RollBack. TranSimID : " + tranSimID, "Wrong Number Of RowsAffected", System.DateTime.Now);
              ModuleNotification notif = new ModuleNotification();
              notif.subject = "Transaction Roll Back-External AccountToWallet";
              notif.body = "Wrong Number Of RowsAffected during update GL Balance sql transaction. TranSimID : " + tranSimID;
              notif.date = System.DateTime.Now;
              notif.module_name = "RECONCILIATION";
              notif.priority = 1;
              string notified = pushBOModuleNotification(notif);
              if (notified.ToLower().Trim().Equals("false") || notified.ToLower().Equals("error"))
              {
                Log("reconcileGL", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during update GL Balance sql transaction. TranSimID : " + tranSimID, System.DateTime.Now);
              }
              else
              {
                Log("reconcileGL", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during update GL Balance sql transaction. TranSimID : " + tranSimID, System.DateTime.Now);
              }
              result = "error";
            }
          }
          catch (Exception ex)
          {
            try
            {
              // Rollback can throw here as well; that case falls through to the nested catch,
              // which only closes the connection and notifies.
              transaction.Rollback();
              cn.Close();
              Log("reconcileGL", "ERROR-Transaction RollBack. TranSimID : " + tranSimID, "Exception Message : " + ex.Message, System.DateTime.Now);
              ModuleNotification notif = new ModuleNotification();
              notif.subject = "Transaction Roll Back-Update GLBalance";
              notif.body = "Exception occurred during Update GLBalance sql transaction : " + ex.Message + ". TranSimID : " + tranSimID;
              notif.date = System.DateTime.Now;
              notif.module_name = "RECONCILIATION";
              notif.priority = 1;
              string notified = pushBOModuleNotification(notif);
              if (notified.ToLower().Trim().Equals("false") || notified.ToLower().Equals("error"))
              {
                Log("reconcileGL", "ERROR", "NOT NOTIFIED => Exception occurred during Update GLBalance sql transaction : " + ex.Message + ". TranSimID : " + tranSimID, System.DateTime.Now);
              }
              else
              {
                Log("reconcileGL", "ERROR", "NOTIFIED => Exception occurred during Update GLBalance sql transaction : " + ex.Message + ". TranSimID : " + tranSimID, System.DateTime.Now);
              }
              result = "error";
            }
            catch (Exception rollbackException)
            {
              cn.Close();
              Log("reconcileGL", "ERROR-Could Not Roll Back Transaction, TranSimID : " + tranSimID, "Exception Message : " + rollbackException.Message, System.DateTime.Now);
              ModuleNotification notif = new ModuleNotification();
              notif.subject = "Transaction Roll Back";
              notif.body = "Exception occurred during update GL balance sql transaction-could not roll back transaction : " + rollbackException.Message + ". TranSimID : " + tranSimID;
              notif.date = System.DateTime.Now;
              notif.module_name = "RECONCILIATION";
              notif.priority = 1;
              string notified = pushBOModuleNotification(notif);
              if (notified.ToLower().Trim().Equals("false") || notified.ToLower().Equals("error"))
              {
                Log("reconcileGL", "ERROR", "NOT NOTIFIED => Exception occurred during update GL balance sql transaction-could not roll back transaction : " + rollbackException.Message + ". TranSimID : " + tranSimID, System.DateTime.Now);
              }
              else
              {
                Log("reconcileGL", "ERROR", "NOTIFIED => Exception occurred during update GL balance sql transaction-could not roll back transaction : " + rollbackException.Message + ". TranSimID : " + tranSimID, System.DateTime.Now);
              }
              result = "error";
            }
          }
          Log("reconcileGL", "END", "Update Status : " + result, System.DateTime.Now);
          return result;
        }
        catch (Exception ex)
        {
          // Failures before the transaction starts end here and return "error" without sending a
          // notification.
          Log("reconcileGL", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);
          return "error";
        }
        finally
        {
          // This close runs after every path, so a connection left open by an early exception is
          // still released.
          if (cn != null)
          {
            if (cn.State == ConnectionState.Open)
            {
              cn.Close();
            }
          }
        }
      }

    }
}
