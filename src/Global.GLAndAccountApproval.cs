/*
 * Approves pending transactions by moving money between balance tables, with one SQL Server
 * transaction per call. Each method logs its input, opens a new connection from conString and
 * begins a named transaction. It then runs a chain of updates on one reused command, where each
 * step runs only if every earlier step succeeded. If an update matches no row, or an exception is
 * raised inside the chain, everything is rolled back, logged and reported through
 * pushBOModuleNotification. The outcome is returned as the string "success" or "error", and both
 * methods share the class's connection string, trace flag and logger.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Script.Serialization;

using ReconciliationService.Model;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Approves one transaction by marking it APPROVED, debiting the GL system account and
        /// crediting the IXRIRIO system account, all inside a single SQL transaction. It returns
        /// "success" only when all three updates touched a row and the commit ran, and "error" in
        /// every other case. Failures are logged and reported to the back office rather than
        /// thrown.
        /// </summary>
        public string approveGLToIXRIRIO(Transaction transactionToApprove)
        {
            // These are declared outside the try so the finally block can still see the connection
            // and close it when an exception is thrown partway through.
            SqlCommand comm = null;
            SqlConnection conn = null;
            SqlTransaction tran = null;

            // Set by any update that matches no row. Once true, it skips every later step and
            // routes control to the rollback branch.
            bool hasFailed = false;
            string status = "";
            // Collects one "/<account>, Debit|Credit..., Balance:<new>" segment per successful
            // balance update. It is logged only on commit and only when tracing.
            string balanceString = "";
            try
            {
                // The whole Transaction object is serialized into the START entry, so the log
                // holds the full input even when the call fails later.
                Log("approveGLToIXRIRIO", "START", "Parameters : " + serializeToJSON(transactionToApprove), DateTime.Now);


                conn = new SqlConnection(conString);
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                // Both branches open the connection. The trace flag only adds a log entry, written
                // just before Open is called.
                if (isTrace)
                {
                    Log("approveGLToIXRIRIO", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                //set connection and begin transaction
                comm = conn.CreateCommand();
                // The name only labels the SQL Server transaction, which limits names to 32
                // characters. Any command that joins it must have its Transaction property set, as
                // on the next lines.
                tran = conn.BeginTransaction("approveGLToIXRIRIO");
                comm.Connection = conn;
                comm.Transaction = tran;

                try
                {
                    //update transaction status
                    comm.CommandText = "update Transactions set status= 'APPROVED' where TranID=@TranID";
                    // The same SqlCommand is reused for every statement, so clearing first keeps
                    // an earlier statement's parameters from being sent with this one.
                    comm.Parameters.Clear();
                    comm.Parameters.AddWithValue("@TranID", transactionToApprove.TranID);
                    int rowsAffected = comm.ExecuteNonQuery();
                    // Zero rows (unknown TranID) and more than one row both count as failure, so
                    // only an exact single match lets the balance updates run.
                    if (rowsAffected != 1)
                    {
                        hasFailed = true;
                    }

                    if (!hasFailed)
                    {
                        // The OUTPUT clause returns the balance as it stands after the update,
                        // which is why ExecuteReader is used here instead of ExecuteNonQuery.
                        comm.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance " +
                                            "where description=@Description and AccountNo=@AccountNo";

                        comm.Parameters.Clear();
                        // For example, with Amount 50 and a GL balance of 1000, the row is updated
                        // to 950 and the reader returns 950.
                        comm.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                        comm.Parameters.AddWithValue("@Description", GLDescription);
                        comm.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                        // The fifteen-character timestamp runs from a two-digit year down to
                        // milliseconds. It is built separately for each update, so the two
                        // accounts can carry slightly different values.
                        comm.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                        SqlDataReader dr = comm.ExecuteReader();

                        // No output row means no SysAccounts row matched both the description and
                        // the account number.
                        if (!dr.HasRows)
                        {
                            hasFailed = true;
                            // The reader is closed on both branches because the connection cannot
                            // run the next command while a reader on it is still open.
                            dr.Close();
                        }
                        else
                        {
                            dr.Read();
                    // Continuing the example, this appends "/GL Account, Debit:50, Balance:950",
                    // where dr[0] is the single column from the OUTPUT clause.
                    balanceString = balanceString + "/GL Account, Debit:" + transactionToApprove.Amount + ", Balance:" + dr[0];
                            dr.Close();
                        }

                        // The credit runs only after the debit succeeded, so a missing GL account
                        // never leaves IXRIRIO credited.
                        if (!hasFailed)
                        {
                    // This mirrors the debit with a plus sign and the IXRIRIO description and
                    // account number. Because it runs in the same transaction, a failure here also
                    // undoes the status change and the GL debit.
                    comm.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance " +
                                        "where description=@Description and AccountNo=@AccountNo";

                            comm.Parameters.Clear();
                            comm.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                            comm.Parameters.AddWithValue("@Description", IXRIRIODescription);
                            comm.Parameters.AddWithValue("@AccountNo", IXRIRIOAccountNo);
                            comm.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                            dr = comm.ExecuteReader();

                            if (!dr.HasRows)
                            {
                                hasFailed = true;
                                dr.Close();
                            }
                            else
                            {
                                dr.Read();
                                // After both steps, balanceString reads "/GL Account, Debit:50,
                                // Balance:950/IXRIRIO Account, Credit: 50, Balance:<new IXRIRIO
                                // balance>".
                                balanceString = balanceString + "/IXRIRIO Account, Credit: " + transactionToApprove.Amount + ", Balance:" + dr[0];
                                dr.Close();
                            }
                        }
                    }


                    // The commit happens only after every reader has been closed. Before that
                    // point nothing is visible outside the transaction.
                    if (!hasFailed)
                    {
                        tran.Commit();
                        // The connection is closed here as soon as the commit succeeds. The
                        // finally block checks the state, so it does not close it a second time.
                        conn.Close();

                        if (isTrace)
                        {
                            Log("approveGLToIXRIRIO", "DBConnection", "Closed", DateTime.Now);
                            Log("approveGLToIXRIRIO", "LOG BALANCE", balanceString, DateTime.Now);
                        }
                        status = "success";
                    }
                    else
                    {
                        //errors, roll back
                        tran.Rollback();
                        // The same message is logged whichever step found no row, so the log does
                        // not show whether the status, GL or IXRIRIO update failed.
                        Log("approveGLToIXRIRIO", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToApprove.TranSimID, "Wrong Number Of RowsAffected", DateTime.Now);

                        //notify for transaction rollback
                        ModuleNotification modNote = new ModuleNotification();
                        modNote.subject = "Transaction Roll Back during transaction approval";
                        modNote.body = "Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type;
                        modNote.date = System.DateTime.Now;
                        modNote.module_name = "RECONCILIATION";
                        modNote.priority = 1;
                        // The returned string decides only which log line is written. The method's
                        // status is "error" whether or not the notification went through.
                        string notifyStatus = pushBOModuleNotification(modNote);

                        // Only "false" (after lower-casing and trimming) or "error" (after
                        // lower-casing) counts as not notified. Any other reply is logged as
                        // NOTIFIED.
                        if (notifyStatus.ToLower().Trim().Equals("false") || notifyStatus.ToLower().Equals("error"))
                        {
                            Log("approveGLToIXRIRIO", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveGLToIXRIRIO", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }

                        status = "error";
                    }
                }
                catch (Exception exc)
                {
                    // This nested try exists because Rollback can itself throw, for example when
                    // the connection has already dropped. That case is handled separately below.
                    try
                    {
                        //rollback transaction
                        tran.Rollback();
                        // Here the connection is closed before logging, unlike the row-count
                        // branch, which leaves closing to the finally block.
                        conn.Close();
                        Log("approveGLToIXRIRIO", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToApprove.TranSimID, "Exception Message : " + exc.Message, DateTime.Now);

                        //notify for transaction rollback
                        ModuleNotification modNote = new ModuleNotification();
                        modNote.subject = "Transaction Roll Back during transaction approval";
                        // The exception message is included in both the log and the notification
                        // body, so the back office can see the cause without reading the log.
                        modNote.body = "Exception occurred during transaction approval: " + exc.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type;
                        modNote.date = System.DateTime.Now;
                        modNote.module_name = "RECONCILIATION";
                        modNote.priority = 1;
                        string notifyStatus = pushBOModuleNotification(modNote);

                        if (notifyStatus.ToLower().Trim().Equals("false") || notifyStatus.ToLower().Equals("error"))
                        {
                            Log("approveGLToIXRIRIO", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval: " + exc.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveGLToIXRIRIO", "ERROR", "NOTIFIED => Exception occurred during transaction approval: " + exc.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }

                        status = "error";
                    }
                    catch (Exception exc2)
                    {
                        // Reached when rolling back, logging or notifying throws. The connection
                        // is closed without a rollback, and the notification subject is changed so
                        // the rollback failure itself is reported.
                        conn.Close();
                        Log("approveGLToIXRIRIO", "ERROR-Could Not Roll Back Transaction, TranSimID Number : " + transactionToApprove.TranSimID, "Exception Message : " + exc2.Message, DateTime.Now);

                        //notify for transaction rollback
                        ModuleNotification modNote = new ModuleNotification();
                        modNote.subject = "Exception in Transaction Roll Back during transaction approval";
                        modNote.body = "Exception occurred during transaction approval rollback : " + exc2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type;
                        modNote.date = System.DateTime.Now;
                        modNote.module_name = "RECONCILIATION";
                        modNote.priority = 1;
                        string notifyStatus = pushBOModuleNotification(modNote);

                        if (notifyStatus.ToLower().Trim().Equals("false") || notifyStatus.ToLower().Equals("error"))
                        {
                            Log("approveGLToIXRIRIO", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval rollback : " + exc2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveGLToIXRIRIO", "ERROR", "NOTIFIED => Exception occurred during transaction approval rollback : " + exc2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type, DateTime.Now);
                        }

                        status = "error";
                    }
                }

                // Reached after commit, rollback or any handled exception, so every call that gets
                // this far logs an END entry with its final status.
                Log("approveGLToIXRIRIO", "END", "Update Status : " + status, DateTime.Now);
                return status;
            }
            catch (Exception exc)
            {
                // Catches failures before the inner try, such as opening the connection or
                // beginning the transaction. No rollback or notification is attempted, and only
                // the message is logged.
                Log("approveGLToIXRIRIO", "ERROR", "Exception message : " + exc.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // This runs on every exit, including returns from inside the try, and closes the
                // connection only if it is still open.
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Approves an account-to-wallet transaction in one SQL transaction. It sets the status to
        /// APPROVED and isReconciled to 1, debits the sender bank's system account, and credits the
        /// receiver's wallet Rec_CrBalance. It returns "success" or "error" in the same way as
        /// approveGLToIXRIRIO.
        /// </summary>
        public string approveAccountToWalletSingleLeg(Transaction transactionToApprove)
        {
            // As in approveGLToIXRIRIO, these sit outside the try so the finally block can close
            // whatever connection was opened.
            SqlCommand comm = null;
            SqlConnection conn = null;
            SqlTransaction tran = null;

            bool hasFailed = false;
            string status = "";
            string balanceString = "";
            try
            {
                // The input is logged before the bank lookup, so it is recorded even when the
                // lookup fails.
                Log("approveAccountToWalletSingleLeg", "START", "Parameters : " + serializeToJSON(transactionToApprove), DateTime.Now);

                // These stay empty for any type other than ACCOUNTTOWALLET, in which case the
                // balance log segment begins with "/, Debit:".
                string bankName = "";
                string bankAcctNo = "";
                // The comparison upper-cases Type first, so "AccountToWallet" matches as well. A
                // null Type throws here and is caught by the outer handler.
                if (transactionToApprove.Type.ToUpper().Equals("ACCOUNTTOWALLET"))
                {
                    // The sender bank ID is used as the key into both lookups. If a lookup throws,
                    // control goes to the outer catch before any connection is opened, and "error"
                    // is returned.
                    bankName = BankNamesDB[transactionToApprove.SenderBankID];
                    // bankAcctNo is filled in here, but the statements below use SenderBankID
                    // directly instead.
                    bankAcctNo = BankAccountsDB[transactionToApprove.SenderBankID];

                }

                conn = new SqlConnection(conString);
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("approveAccountToWalletSingleLeg", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                //set connection and begin transaction
                comm = conn.CreateCommand();
                // This name is a shortened label, well within SQL Server's 32-character limit on
                // transaction names.
                tran = conn.BeginTransaction("approveAcctToWalSinLeg");
                comm.Connection = conn;
                comm.Transaction = tran;

                try
                {
                    //update transaction status
                    comm.CommandText = "update Transactions set status= @Status,isReconciled=@isReconciled where tranID=@TranID ";
                    comm.Parameters.Clear();
                    comm.Parameters.AddWithValue("@Status", "APPROVED");
                    comm.Parameters.AddWithValue("@TranID", transactionToApprove.TranID);
                    // The enum is cast to int, so the column stores the numeric value of the YES
                    // member.
                    comm.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);
                    int rowsAffected = comm.ExecuteNonQuery();
                    // As in the GL method, only exactly one matching transaction row allows the
                    // balance updates to run.
                    if (rowsAffected != 1)
                    {
                        hasFailed = true;
                    }

                    //update bank balance
                    if (!hasFailed)
                    {
                        // The match is on BankId alone. HasRows below only requires at least one
                        // output row, so the debit counts as successful when one or more rows
                        // matched.
                        comm.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where BankId=@BankId";
                        comm.Parameters.Clear();
                        comm.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                        comm.Parameters.AddWithValue("@BankId", transactionToApprove.SenderBankID);
                        comm.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                        // The OUTPUT clause gives the sender bank's balance after the debit, for
                        // the trace log.
                        SqlDataReader dr = comm.ExecuteReader();

                        if (!dr.HasRows)
                        {
                            hasFailed = true;
                            dr.Close();
                        }
                        else
                        {
                            dr.Read();
                            // For example, with Amount 200 and a bank balance of 5000, this
                            // appends "/<bankName>, Debit: 200, Balance:4800".
                            balanceString = balanceString + "/" + bankName + ", Debit: " + transactionToApprove.Amount + ", Balance:" + dr[0];
                            dr.Close();

                        }

                        //update wallet balance
                        if (!hasFailed)
                        {
                            // The credit goes to Rec_CrBalance, not to a general balance column,
                            // and the OUTPUT clause returns its updated value.
                            comm.CommandText = "update User_Balance set Rec_CrBalance =Rec_CrBalance + @Rec_CrBalance, DateChanged=@DateChanged output inserted.Rec_CrBalance where UserID=@UserID";
                            comm.Parameters.Clear();
                            // The parameter is named "@userID" while the SQL text uses "@UserID",
                            // so binding depends on how SQL Server matches the two names.
                            comm.Parameters.AddWithValue("@userID", transactionToApprove.ReceiverID);
                            comm.Parameters.AddWithValue("@Rec_CrBalance", transactionToApprove.Amount);
                            comm.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                            dr = comm.ExecuteReader();

                            // No output row means no User_Balance row exists for ReceiverID. That
                            // rolls back both the status change and the bank debit.
                            if (!dr.HasRows)
                            {
                                hasFailed = true;
                                dr.Close();
                            }
                            else
                            {
                                dr.Read();
                                // This records the receiver's ID and the new Rec_CrBalance, for
                                // example "/User 42, Credit: 200, Rec_CrBalance:700" when it held
                                // 500 before.
                                balanceString = balanceString + "/User " + transactionToApprove.ReceiverID + ", Credit: " + transactionToApprove.Amount + ", Rec_CrBalance:" + dr[0];
                                dr.Close();
                            }
                        }
                    }


                    // On success, the commit makes all three updates visible together. Any
                    // hasFailed path leads to a single rollback.
                    if (!hasFailed)
                    {
                        tran.Commit();
                        conn.Close();

                        if (isTrace)
                        {
                            Log("approveAccountToWalletSingleLeg", "DBConnection", "Closed", DateTime.Now);
                            Log("approveAccountToWalletSingleLeg", "LOG BALANCE", balanceString, DateTime.Now);
                        }
                        status = "success";
                    }
                    else
                    {
                        //errors, roll back
                        tran.Rollback();
                        // As in the GL method, this message does not identify which of the three
                        // updates matched no row.
                        Log("approveAccountToWalletSingleLeg", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToApprove.TranSimID, "Wrong Number Of RowsAffected", DateTime.Now);

                        //notify for transaction rollback
                        ModuleNotification modNote = new ModuleNotification();
                        modNote.subject = "Transaction Roll Back during transaction approval";
                        modNote.body = "Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type;
                        modNote.date = System.DateTime.Now;
                        modNote.module_name = "RECONCILIATION";
                        modNote.priority = 1;
                        // The notification content and module name are the same as in
                        // approveGLToIXRIRIO, so the back office cannot tell the two methods apart
                        // from the notification alone.
                        string notifyStatus = pushBOModuleNotification(modNote);

                        // The notification result only chooses between the NOTIFIED and NOT
                        // NOTIFIED log lines. The status returned is "error" either way.
                        if (notifyStatus.ToLower().Trim().Equals("false") || notifyStatus.ToLower().Equals("error"))
                        {
                            Log("approveAccountToWalletSingleLeg", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveAccountToWalletSingleLeg", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }

                        status = "error";
                    }
                }
                catch (Exception exc)
                {
                    // Nested so that a failing Rollback is still logged and notified instead of
                    // escaping to the outer catch.
                    try
                    {
                        //rollback transaction
                        tran.Rollback();
                        conn.Close();
                        Log("approveAccountToWalletSingleLeg", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToApprove.TranSimID, "Exception Message : " + exc.Message, DateTime.Now);

                        //notify for transaction rollback
                        ModuleNotification modNote = new ModuleNotification();
                        modNote.subject = "Transaction Roll Back during transaction approval";
                        modNote.body = "Exception occurred during transaction approval: " + exc.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type;
                        modNote.date = System.DateTime.Now;
                        modNote.module_name = "RECONCILIATION";
                        modNote.priority = 1;
                        string notifyStatus = pushBOModuleNotification(modNote);

                        if (notifyStatus.ToLower().Trim().Equals("false") || notifyStatus.ToLower().Equals("error"))
                        {
                            Log("approveAccountToWalletSingleLeg", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval: " + exc.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveAccountToWalletSingleLeg", "ERROR", "NOTIFIED => Exception occurred during transaction approval: " + exc.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }

                        status = "error";
                    }
                    catch (Exception exc2)
                    {
                        // This is the last-resort path. The transaction is left without an
                        // explicit rollback and only the connection is closed.
                        conn.Close();
                        Log("approveAccountToWalletSingleLeg", "ERROR-Could Not Roll Back Transaction, TranSimID Number : " + transactionToApprove.TranSimID, "Exception Message : " + exc2.Message, DateTime.Now);

                        //notify for transaction rollback
                        ModuleNotification modNote = new ModuleNotification();
                        modNote.subject = "Exception in Transaction Roll Back during transaction approval";
                        modNote.body = "Exception occurred during transaction approval rollback : " + exc2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type;
                        modNote.date = System.DateTime.Now;
                        modNote.module_name = "RECONCILIATION";
                        modNote.priority = 1;
                        string notifyStatus = pushBOModuleNotification(modNote);

                        if (notifyStatus.ToLower().Trim().Equals("false") || notifyStatus.ToLower().Equals("error"))
                        {
                            Log("approveAccountToWalletSingleLeg", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval rollback : " + exc2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveAccountToWalletSingleLeg", "ERROR", "NOTIFIED => Exception occurred during transaction approval rollback : " + exc2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type, DateTime.Now);
                        }

                        status = "error";
                    }
                }
                // The END entry records the final status for commit, rollback and
                // handled-exception outcomes alike.
                Log("approveAccountToWalletSingleLeg", "END", "Update Status : " + status, DateTime.Now);
                return status;
            }
            catch (Exception exc)
            {
                // This covers failures outside the inner try, including the bank lookup, opening
                // the connection and beginning the transaction.
                Log("approveAccountToWalletSingleLeg", "ERROR", "Exception message : " + exc.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // This closes the connection on every exit path unless it was already closed after
                // a commit or rollback.
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        } 
    }
}
