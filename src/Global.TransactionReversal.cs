/*
 * Reverses a posted transaction inside one local SQL transaction. It inserts a new row that copies
 * the original with status REVERSED, then, for some transaction types, posts offsetting amounts to
 * a general-ledger account in SysAccounts and to one user's row in User_Balance. Each step runs
 * only if the one before it succeeded, and the shared hasFailed flag decides at the end whether to
 * commit or roll back. Any failure is logged and pushed to the back office as a notification, and
 * the caller gets back the string "success" or "error". The method reads the members conString,
 * isTrace, GLDescription and GLAccountNo of Global.
 */
using ReconciliationService.Model;
using System;
using System.Data.SqlClient;
namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Returns "success" only after a commit. It returns "error" when hasFailed is set, when a
        /// statement throws, or when an exception escapes both inner handlers and reaches the outer
        /// catch, including one thrown while another is being handled. The caller must compare the
        /// returned string, because no exception leaves this method from the inner handlers or the
        /// outer catch.
        /// </summary>
        public string reverseTransaction(Transaction transactionToReverse)
        {
            // Declared outside the try blocks so that the catch handlers and the finally block can
            // reach the connection and the transaction.
            SqlCommand command = null;
            SqlConnection con = null;
            SqlTransaction sqlTrans = null;

            // Set to true when the insert does not affect exactly one row, or when an UPDATE ...
            // OUTPUT returns no row. Once it is true, every later posting is skipped and the
            // transaction is rolled back.
            bool hasFailed = false;
            string responseStatus = "";
            // Collects one segment per balance posting, such as "/GL Account, Debit: 50,
            // Balance:950". It is written to the log only when isTrace is on and the transaction
            // has committed.
            string logBalanceMsg = "";

            try
            {
                Log("reverseTransaction", "START", "Parameters : " + serializeToJSON(transactionToReverse), DateTime.Now);

                con = new SqlConnection(conString);

                if (con != null)
                {
                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                // Both branches open the connection. The trace flag only adds the "Opened" log
                // entry, which is written just before Open is called.
                if (isTrace)
                {
                    Log("reverseTransaction", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                // One command object is reused for the insert and every later UPDATE, so each
                // statement clears the parameters and sets its own.
                command = con.CreateCommand();

                /* Start a local transaction. */
                sqlTrans = con.BeginTransaction("ReverseTransaction");

                /* Must assign both transaction object and connection  to Command object for a pending 
                local transaction.*/
                command.Connection = con;
                // If a command runs on a connection that has a pending local transaction but the
                // command has no Transaction set, SqlClient throws InvalidOperationException, so
                // this assignment must come before any Execute call.
                command.Transaction = sqlTrans;

                // Any exception from here until the commit is caught by the ex1 handler, which
                // rolls back the insert together with any balance updates already made.
                try
                {
                    //Insert new transaction
                    command.CommandText = "INSERT INTO [dbo].[Transactions]\r\n           ([TranID]\r\n           ,[TranSimID]\r\n           ,[Type]\r\n           ,[Status]\r\n           ,[SenderID]\r\n           ,[ReceiverID]\r\n           ,[MerchantUserID]\r\n           ,[SenderName]\r\n           ,[ReceiverName]\r\n           ,[SenderAccount]\r\n           ,[ReceiverAccount]\r\n           ,[SenderPhone]\r\n           ,[ReceiverPhone]\r\n\r\n           ,[SenderLocation]\r\n           ,[ReceiverLocation]\r\n           ,[SenderBankID]\r\n           ,[ReceiverBankID]\r\n           ,[Amount]\r\n           ,[Tips]\r\n           ,[Currency]\r\n           ,[DrAmount]\r\n           ,[CrAmount]\r\n           ,[DrCurrency]\r\n           ,[CrCurrency]\r\n           ,[Rate]\r\n           ,[CrossRate]\r\n           ,[DrCharge]\r\n           ,[CrCharge]\r\n         \r\n           ,[AuthenticationCode]\r\n           ,[ChannelID]\r\n           ,[TimeStampCreated]\r\n           ,[TimeStampTreated]\r\n           ,[ReferenceNo]\r\n           ,[ErrCode]\r\n           ,[ErrDesc]\r\n           ,[Comments]\r\n\r\n           ,[isReconciled]) \r\n\r\n     VALUES\r\n           (@TranID, \r\n           @TranSimID, \r\n           @Type, \r\n           @Status, \r\n           @SenderID, \r\n           @ReceiverID, \r\n           @MerchantUserID,\r\n           @SenderName, \r\n           @ReceiverName, \r\n           @SenderAccount, \r\n           @ReceiverAccount, \r\n           @SenderPhone, \r\n           @ReceiverPhone, \r\n\r\n           @SenderLocation, \r\n           @ReceiverLocation, \r\n           @SenderBankID, \r\n           @ReceiverBankID,\r\n           @Amount, \r\n           @Tips, \r\n           @Currency, \r\n           @DrAmount, \r\n           @CrAmount, \r\n           @DrCurrency,\r\n           @CrCurrency, \r\n           @Rate, \r\n           @CrossRate, \r\n           @DrCharge, \r\n           @CrCharge, \r\n      \r\n           @AuthenticationCode, \r\n           @ChannelID, \r\n           @TimeStampCreated, \r\n           @TimeStampTreated,\r\n           @ReferenceNo, \r\n           @ErrCode, \r\n           @ErrDesc, \r\n           @Comments, \r\n     \r\n           @isReconciled) ";

                    //Clear collection of parameters
                    command.Parameters.Clear();

                    // The reversal row gets a new TranID but keeps the original's TranSimID, so
                    // both rows can be found by the same TranSimID. They are still told apart by
                    // TranID and Status.
                    command.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    command.Parameters.AddWithValue("@TranSimID", transactionToReverse.TranSimID);
                    command.Parameters.AddWithValue("@Type", transactionToReverse.Type);
                    // The enum name is stored as text, so the Status column holds the literal
                    // "REVERSED".
                    command.Parameters.AddWithValue("@Status", Global.transactionStatus.REVERSED.ToString());
                    command.Parameters.AddWithValue("@SenderID", transactionToReverse.SenderID);
                    command.Parameters.AddWithValue("@ReceiverID", transactionToReverse.ReceiverID);
                    command.Parameters.AddWithValue("@MerchantUserID", transactionToReverse.MerchantUserID);

                    command.Parameters.AddWithValue("@SenderName", transactionToReverse.SenderName);
                    command.Parameters.AddWithValue("@ReceiverName", transactionToReverse.ReceiverName);
                    command.Parameters.AddWithValue("@SenderAccount", transactionToReverse.SenderAccount);
                    command.Parameters.AddWithValue("@ReceiverAccount", transactionToReverse.ReceiverAccount);
                    command.Parameters.AddWithValue("@SenderPhone", transactionToReverse.SenderPhone);
                    command.Parameters.AddWithValue("@ReceiverPhone", transactionToReverse.ReceiverPhone);

                    command.Parameters.AddWithValue("@SenderLocation", transactionToReverse.SenderLocation);
                    command.Parameters.AddWithValue("@ReceiverLocation", transactionToReverse.ReceiverLocation);
                    command.Parameters.AddWithValue("@SenderBankID", transactionToReverse.SenderBankID);
                    command.Parameters.AddWithValue("@ReceiverBankID", transactionToReverse.ReceiverBankID);
                    command.Parameters.AddWithValue("@Amount", transactionToReverse.Amount);
                    command.Parameters.AddWithValue("@Tips", transactionToReverse.Tips);
                    command.Parameters.AddWithValue("@Currency", transactionToReverse.Currency);
                    command.Parameters.AddWithValue("@DrAmount", transactionToReverse.DrAmount);
                    command.Parameters.AddWithValue("@CrAmount", transactionToReverse.CrAmount);
                    command.Parameters.AddWithValue("@DrCurrency", transactionToReverse.DrCurrency);
                    command.Parameters.AddWithValue("@CrCurrency", transactionToReverse.CrCurrency);
                    command.Parameters.AddWithValue("@Rate", transactionToReverse.Rate);
                    command.Parameters.AddWithValue("@CrossRate", transactionToReverse.CrossRate);
                    command.Parameters.AddWithValue("@DrCharge", transactionToReverse.DrCharge);
                    command.Parameters.AddWithValue("@CrCharge", transactionToReverse.CrCharge);

                    command.Parameters.AddWithValue("@AuthenticationCode", transactionToReverse.AuthenticationCode);
                    // The channel is not copied from the original. The row is marked as created by
                    // the system channel, stored as the enum's integer value.
                    command.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);

                    // Each timestamp is a 15-character string: two-digit year, then month, day,
                    // hour on a 24-hour clock, minutes, seconds and milliseconds. The two values
                    // come from separate DateTime.Now calls, so they may differ by a few
                    // milliseconds.
                    string dtCreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                    string dtTreated = DateTime.Now.ToString("yyMMddHHmmssfff");

                    command.Parameters.AddWithValue("@TimeStampCreated", dtCreated);
                    command.Parameters.AddWithValue("@TimeStampTreated", dtTreated);
                    // The reference number is the treated timestamp followed by whatever
                    // GenRandomSerialNum(3) returns. It is generated fresh and does not come from
                    // the original transaction.
                    command.Parameters.AddWithValue("@ReferenceNo", dtTreated + GenRandomSerialNum(3));
                    command.Parameters.AddWithValue("@ErrCode", transactionToReverse.ErrCode);
                    command.Parameters.AddWithValue("@ErrDesc", transactionToReverse.ErrDesc);

                    // A null value passed to AddWithValue leaves the parameter without a value,
                    // and SQL Server then rejects the statement. DBNull.Value sends a real SQL
                    // NULL instead. An empty string is also stored as NULL.
                    if (string.IsNullOrEmpty(transactionToReverse.Comments))
                    {
                        command.Parameters.AddWithValue("@Comments", DBNull.Value);
                    }
                    else
                    {
                        command.Parameters.AddWithValue("@Comments", transactionToReverse.Comments);
                    }

                    // The reversal row is inserted already marked as reconciled, stored as the
                    // enum's integer value.
                    command.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);

                    // ExecuteNonQuery returns the number of rows affected. A single-row INSERT
                    // should return 1, and any other count sets hasFailed.
                    int rowsAffected = command.ExecuteNonQuery();

                    if (rowsAffected != 1)
                    {
                        hasFailed = true;
                    }

                    // The ledger postings run only after a successful insert. This keeps balances
                    // from moving without a matching reversal row in the same transaction.
                    if (!hasFailed)
                    {

                        // Only these four type names get ledger postings, compared after trimming
                        // and upper-casing. Any other type falls through with hasFailed still
                        // false, so the reversed copy alone is committed and reported as success.
                        switch (transactionToReverse.Type.Trim().ToUpper())
                        {
                            // The three wallet-out types have their money put back. The GL balance
                            // is reduced by Amount and the sender's Rec_CrBalance is raised by the
                            // same Amount. For example, with Amount 50 the GL balance goes from
                            // 1000 to 950 and the sender's Rec_CrBalance goes from 200 to 250.
                            case "WALLETTOCASH":
                            case "WALLETTOEXTERNAL":
                            case "WALLETTOPHONE":

                                //Debit gl account
                                command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                // The insert's parameters must be removed, otherwise they would be
                                // sent again with this UPDATE.
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@Balance", transactionToReverse.Amount);
                                command.Parameters.AddWithValue("@Description", GLDescription);
                                command.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                                command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                // The OUTPUT clause returns the new balance of each updated row.
                                // An empty result means no SysAccounts row matched both
                                // GLDescription and GLAccountNo, so nothing was debited.
                                SqlDataReader rdr = command.ExecuteReader();

                                // Each reader is closed on both branches before the next command
                                // runs. Without that, the open reader would block any further
                                // command on this connection.
                                if (!rdr.HasRows)
                                {
                                    hasFailed = true;
                                    rdr.Close();
                                }
                                else
                                {
                                    rdr.Read();
                                    // rdr[0] is the GL balance after the debit, because it is read
                                    // from the OUTPUT inserted value.
                                    logBalanceMsg += "/GL Account, Debit: " + transactionToReverse.Amount + ", Balance:" + rdr[0];
                                    rdr.Close();
                                }

                                if (!hasFailed)
                                {
                                    //Credit user account
                                    command.CommandText = "update User_Balance set Rec_CrBalance =Rec_CrBalance + @Rec_CrBalance, DateChanged=@DateChanged output inserted.Rec_CrBalance where UserID=@UserID";
                                    command.Parameters.Clear();
                                    // The sender is credited. The UPDATE matches User_Balance on
                                    // UserID, and an empty OUTPUT set means that user has no
                                    // balance row, which sets hasFailed.
                                    command.Parameters.AddWithValue("@userID", transactionToReverse.SenderID);
                                    command.Parameters.AddWithValue("@Rec_CrBalance", transactionToReverse.Amount);
                                    command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    SqlDataReader rdr2 = command.ExecuteReader();

                                    if (!rdr2.HasRows)
                                    {
                                        hasFailed = true;
                                        rdr2.Close();
                                    }
                                    else
                                    {
                                        rdr2.Read();
                                        // This records the sender's Rec_CrBalance after the
                                        // credit, for the trace log written after commit.
                                        logBalanceMsg += "/User " + transactionToReverse.SenderID + ", Credit: " + transactionToReverse.Amount + ", Rec_CrBalance:" + rdr2[0];
                                        rdr2.Close();
                                    }
                                }

                                break;

                            // An account-to-wallet transfer is reversed in the other direction.
                            // The GL balance is raised by Amount, and the receiver's Rec_DrBalance
                            // grows by Amount. For example, with Amount 30 the GL balance goes
                            // from 950 to 980 and Rec_DrBalance goes from 10 to 40.
                            case "ACCOUNTTOWALLET":

                                //Credit gl account
                                command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                // The parameters are cleared because the same command object is
                                // reused, so this UPDATE carries only its own four values.
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@Balance", transactionToReverse.Amount);
                                command.Parameters.AddWithValue("@Description", GLDescription);
                                command.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                                command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                SqlDataReader rdr3 = command.ExecuteReader();

                                // As in the debit branch, a missing SysAccounts row yields no
                                // OUTPUT row and stops the user posting below.
                                if (!rdr3.HasRows)
                                {
                                    hasFailed = true;
                                    rdr3.Close();
                                }
                                else
                                {
                                    rdr3.Read();
                                    logBalanceMsg += "/GL Account, Credit: " + transactionToReverse.Amount + ", Balance:" + rdr3[0];
                                    rdr3.Close();
                                }
                                if (!hasFailed)
                                {

                                    //Debit user account
                                    command.CommandText = "update User_Balance set Rec_DrBalance =Rec_DrBalance + @Rec_DrBalance, DateChanged=@DateChanged output inserted.Rec_DrBalance where UserID=@UserID";
                                    command.Parameters.Clear();
                                    // Here the receiver is posted, not the sender. In this type
                                    // the receiver's wallet took the money in, so the receiver's
                                    // Rec_DrBalance is the value that grows.
                                    command.Parameters.AddWithValue("@userID", transactionToReverse.ReceiverID);
                                    command.Parameters.AddWithValue("@Rec_DrBalance", transactionToReverse.Amount);
                                    command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    SqlDataReader rdr4 = command.ExecuteReader();

                                    if (!rdr4.HasRows)
                                    {
                                        hasFailed = true;
                                        rdr4.Close();
                                    }
                                    else
                                    {
                                        rdr4.Read();
                                        // This records the receiver's Rec_DrBalance after the
                                        // update, for the trace log.
                                        logBalanceMsg += "/User " + transactionToReverse.ReceiverID + ", Debit: " + transactionToReverse.Amount + ", Rec_DrBalance:" + rdr4[0];
                                        rdr4.Close();
                                    }
                                }
                                break;
                        }
                    }

                    //If all is well, commit new transaction
                    if (!hasFailed)
                    {
                        // The commit makes the reversal row and all balance updates durable
                        // together. The connection is closed right after, and the finally block
                        // then finds it already closed.
                        sqlTrans.Commit();
                        con.Close();
                        if (isTrace)
                        {
                            Log("reverseTransaction", "DBConnection", "Closed", DateTime.Now);
                            Log("reverseTransaction", "LOG BALANCE", logBalanceMsg, DateTime.Now);
                        }
                        // A type outside the switch also ends here with "success", with only the
                        // reversal row written.
                        responseStatus = "success";
                    }
                    else
                    {
                        //Handle errors by rollback new transaction
                        sqlTrans.Rollback();
                        // The same message is used whether hasFailed came from the insert's row
                        // count or from an empty OUTPUT set. The connection stays open here until
                        // the finally block closes it.
                        Log("reverseTransaction", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToReverse.TranSimID, "Wrong Number Of RowsAffected", DateTime.Now);

                        //Send notification to Back Office Service
                        ModuleNotification notification = new ModuleNotification();
                        // Three notification paths exist: a failed step, an exception that was
                        // rolled back, and an exception during rollback. Each one builds the same
                        // kind of notification with module "RECONCILIATION" and priority 1, and
                        // only the subject and body change.
                        notification.subject = "Transaction Roll Back during transaction reversal";
                        notification.body = "Wrong Number Of RowsAffected during transaction reversal . TransimId Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;

                        string notifyResult = pushBOModuleNotification(notification);
                        // The push counts as failed only when the reply is "false" after
                        // lowercasing and trimming, or "error" after lowercasing. Any other reply
                        // is logged as notified.
                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("reverseTransaction", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during transaction reversal . TransimId Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseTransaction", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during transaction reversal . TransimId Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type, DateTime.Now);
                        }

                        // The "error" result reaches the caller through the END log below, just
                        // like "success".
                        responseStatus = "error";
                    }
                }
                catch (Exception ex1)
                {
                    // The rollback is wrapped in its own try because it can throw when the
                    // connection has already broken. That case then falls to the ex2 handler
                    // instead of leaving this method.
                    try
                    {
                        /* Rollback Transaction process on any type of error */
                        sqlTrans.Rollback();
                        // Closing the connection after a rollback releases it before the
                        // notification call, which may take time.
                        con.Close();
                        Log("reverseTransaction", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToReverse.TranSimID, "Exception Message : " + ex1.Message, DateTime.Now);

                        //Send notification to Back Office Service
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back during transaction reversal";
                        notification.body = "Exception occurred during transaction reversal: " + ex1.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;

                        string notifyResult = pushBOModuleNotification(notification);
                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("reverseTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during transaction reversal: " + ex1.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseTransaction", "ERROR", "NOTIFIED => Exception occurred during transaction reversal: " + ex1.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        // The exception is not rethrown. The caller sees only "error", and the
                        // details go to the log and the notification.
                        responseStatus = "error";
                    }
                    catch (Exception ex2)
                    {
                        // Close can be called on an already closed connection without error, so
                        // this works whether the connection broke or not. The state of the
                        // database transaction after a failed rollback is not checked here.
                        con.Close();
                        Log("reverseTransaction", "ERROR-Could Not Roll Back Transaction, TranSimID Number : " + transactionToReverse.TranSimID, "Exception Message : " + ex2.Message, DateTime.Now);
                        //Send notification to Back Office Service
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Exception in Transaction Roll Back during transaction reversal";
                        // This body carries the rollback exception's message, not the original
                        // failure. The original ex1 message is not included in this notification.
                        notification.body = "Exception occurred during transaction reversal rollback : " + ex2.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transation Type : " + transactionToReverse.Type;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;

                        string notifyResult = pushBOModuleNotification(notification);
                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("reverseTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during transaction reversal rollback : " + ex2.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transation Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseTransaction", "ERROR", "NOTIFIED => Exception occurred during transaction reversal rollback : " + ex2.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transation Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        // In all three failure paths the status is set before control leaves the
                        // handler, so the END log below always records the outcome.
                        responseStatus = "error";
                    }
                }

                // This log entry is reached on both the committed path and the rolled-back paths,
                // so every call that gets this far records exactly one END entry with its status.
                Log("reverseTransaction", "END", "Update Status : " + responseStatus, DateTime.Now);
                return responseStatus;
            }
            catch (Exception ex)
            {
                // This catch handles failures that happen before the local transaction starts,
                // such as opening the connection or beginning the transaction. It also catches
                // exceptions thrown out of the inner handlers. It logs the message and returns
                // "error" without sending a notification.
                Log("reverseTransaction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // The finally block runs after every return above, and closes the connection when
                // a path left it open, such as the hasFailed rollback path.
                if (con != null)
                {
                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }
    }
}
