/*
 * Moves an unidentified cash-in amount between two system balances in SysAccounts and records the
 * movement as one row in Transactions. The approval raises the GUL balance and lowers the IXRIRIO
 * balance, and the reversal writes a REVERSED row and moves the same Amount the other way. Each
 * method opens its own connection from conString and runs the insert, the first balance update and
 * the second balance update, in that order, on one SqlCommand bound to one SqlTransaction. It
 * commits only if no step set its fail flag. Outcomes are written through Log, and each rollback
 * raises a back-office notification through pushBOModuleNotification. Callers learn of failures
 * through the returned "error" string.
 */
using System;
using System.Web.Script.Serialization;
using System.Data.SqlClient;
using System.Data;

using System.Net.Mail;
using System.Security.Cryptography;
using System.Web.Services.Protocols;
using ReconciliationService.Model;


namespace ReconciliationService
{
    public partial class Global
    {


        /// <summary>
        /// Approves an unidentified cash-in. It inserts one APPROVED transaction row, credits the
        /// GUL system account and debits the IXRIRIO system account by the same Amount, all inside
        /// one SQL transaction. It returns "success" only when every step touched exactly the
        /// expected row. Any other outcome returns "error" after rolling back, logging and
        /// notifying back office.
        /// </summary>
        public string approveIxririoToGULUnknown(Transaction transactionIxririoToGULUnknown)
        {
            // These are declared before the try so the catch blocks and the finally can reach
            // them; if constructing the connection throws, sqlCon stays null, which is why the
            // finally tests it before closing.
            SqlCommand sqlCommand = null;
            SqlConnection sqlCon = null;
            SqlTransaction sqlTransaction = null;
            // Set when the insert's row count or either update's OUTPUT result is wrong; once
            // true, later steps are skipped and the transaction is rolled back instead of
            // committed.
            bool fail = false;
            try
            {
                // Debit From IXRIRIO account & Credit GUL Account
                // # Create New Transaction (IXRIRIO For GUL INWARD ||)
                string Log_Balance = "";
                // Set only inside the inner try or its catches; whichever path runs decides the
                // value logged in the END entry and returned.
                string return_Value = "";

                // The whole incoming Transaction is serialized to JSON for the START entry, so a
                // serialization failure lands in the outer catch before any connection exists.
                Log("approveIxririoToGULUnknown", "START", "Parameters : transactionIxririoToGULUnknown:" + serializeToJSON(transactionIxririoToGULUnknown), DateTime.Now);

                // connect to database
                sqlCon = new SqlConnection(conString);
                if (sqlCon != null)
                {
                    if (sqlCon.State == System.Data.ConnectionState.Open)
                    {
                        sqlCon.Close();
                    }
                }
                // Both branches open the connection; with isTrace on, an "Opened" entry is written
                // just before Open runs, so that entry appears even when Open then throws.
                if (isTrace)
                {
                    Log("approveIxririoToGULUnknown", "DBConnection", "Opened", DateTime.Now);
                    sqlCon.Open();
                }
                else
                {
                    sqlCon.Open();
                }
                // One command object is reused for the insert and both balance updates; each
                // statement replaces CommandText and clears the parameters before adding its own.
                sqlCommand = sqlCon.CreateCommand();

                // Starting the MSSQL Transaction
                sqlTransaction = sqlCon.BeginTransaction("approveIxririoToGULUnTransaction");

                // CreateCommand already ties the command to sqlCon, but the transaction must also
                // be attached, because SqlClient refuses to execute a command on a connection with
                // a pending local transaction unless its Transaction property is set.
                sqlCommand.Connection = sqlCon;
                sqlCommand.Transaction = sqlTransaction;

                // Exceptions from the insert, the updates, Commit or the logging after it are
                // caught below, where a rollback is tried; failures before this point go straight
                // to the outer catch with no rollback.
                try
                {


                    // Built from the current local time as 15 digits (two each for year, month,
                    // day, hour, minute and second, then three for milliseconds) followed by
                    // whatever GenRandomSerialNum(3) returns, so two approvals in the same
                    // millisecond differ only by that suffix.
                    String tranSimID = System.DateTime.Now.ToString("yyMMddHHmmssfff") + GenRandomSerialNum(3);


                    // The INSERT names 37 columns and 37 matching parameters; a column added here
                    // needs its @name added to the parameter list below, or execution fails with
                    // an undeclared-variable error and the catch rolls back.
                    sqlCommand.CommandText = @"INSERT INTO [dbo].[Transactions]
                               ([TranID]
                               ,[TranSimID]
                               ,[Type]
                               ,[Status]
                               ,[SenderID]
                               ,[ReceiverID]
                               ,[MerchantUserID]
                               ,[SenderName]
                               ,[ReceiverName]
                               ,[SenderAccount]
                               ,[ReceiverAccount]
                               ,[SenderPhone]
                               ,[ReceiverPhone]
                   
                               ,[SenderLocation]
                               ,[ReceiverLocation]
                               ,[SenderBankID]
                               ,[ReceiverBankID]
                               ,[Amount]
                               ,[Tips]
                               ,[Currency]
                               ,[DrAmount]
                               ,[CrAmount]
                               ,[DrCurrency]
                               ,[CrCurrency]
                               ,[Rate]
                               ,[CrossRate]
                               ,[DrCharge]
                               ,[CrCharge]
                          
                               ,[AuthenticationCode]
                               ,[ChannelID]
                               ,[TimeStampCreated]
                               ,[TimeStampTreated]
                               ,[ReferenceNo]
                               ,[ErrCode]
                               ,[ErrDesc]
                               ,[Comments]                          
                               ,[isReconciled]) 
                    
                         VALUES
                               (@TranID, 
                               @TranSimID, 
                               @Type, 
                               @Status, 
                               @SenderID, 
                               @ReceiverID, 
                               @MerchantUserID,
                               @SenderName, 
                               @ReceiverName, 
                               @SenderAccount, 
                               @ReceiverAccount, 
                               @SenderPhone, 
                               @ReceiverPhone, 
                            
                             
                             
                               @SenderLocation, 
                               @ReceiverLocation, 
                               @SenderBankID, 
                               @ReceiverBankID,
                               @Amount, 
                               @Tips, 
                               @Currency, 
                               @DrAmount, 
                               @CrAmount, 
                               @DrCurrency,
                               @CrCurrency, 
                               @Rate, 
                               @CrossRate, 
                               @DrCharge, 
                               @CrCharge, 
                          
                               @AuthenticationCode, 
                               @ChannelID, 
                               @TimeStampCreated, 
                               @TimeStampTreated,
                               @ReferenceNo, 
                               @ErrCode, 
                               @ErrDesc, 
                               @Comments, 
                           
                               @isReconciled) ";



                    // The collection is cleared first so that only this statement's parameters are
                    // sent, since the same command object carries the later updates too.
                    sqlCommand.Parameters.Clear();
                    // TranID comes from GetTranIDonSimulation, while TranSimID is the value built
                    // above; the two are filled independently.
                    sqlCommand.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    sqlCommand.Parameters.AddWithValue("@TranSimID", tranSimID);
                    // Type is stored as the enum member's name, not its number.
                    sqlCommand.Parameters.AddWithValue("@Type", transactionIxririoToGULUnknown.Type.ToString());
                    // Status is fixed to APPROVED by this method, whatever Status the incoming
                    // object holds.
                    sqlCommand.Parameters.AddWithValue("@Status", transactionStatus.APPROVED.ToString());
                    // The three numeric ids are written as 0, not NULL, while the phone, location
                    // and bank columns below are written as NULL.
                    sqlCommand.Parameters.AddWithValue("@SenderID", 0);
                    sqlCommand.Parameters.AddWithValue("@ReceiverID", 0);
                    sqlCommand.Parameters.AddWithValue("@MerchantUserID", 0);
                    // Names and accounts pass through as given; AddWithValue does not turn a C#
                    // null into DBNull, so a null here makes SQL Server report a parameter that
                    // was not supplied, and the catch rolls back.
                    sqlCommand.Parameters.AddWithValue("@SenderName", transactionIxririoToGULUnknown.SenderName);
                    sqlCommand.Parameters.AddWithValue("@ReceiverName", transactionIxririoToGULUnknown.ReceiverName);
                    sqlCommand.Parameters.AddWithValue("@SenderAccount", transactionIxririoToGULUnknown.SenderAccount);
                    sqlCommand.Parameters.AddWithValue("@ReceiverAccount", transactionIxririoToGULUnknown.ReceiverAccount);
                    sqlCommand.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                    // Amount is the value both balance updates move; DrAmount and CrAmount below
                    // are stored on this row only and have no effect on the balances.
                    sqlCommand.Parameters.AddWithValue("@Amount", transactionIxririoToGULUnknown.Amount);
                    sqlCommand.Parameters.AddWithValue("@Tips", 0);
                    // Currency columns are fixed to "EUR" and Rate, CrossRate and both charges to
                    // 0, regardless of the incoming object.
                    sqlCommand.Parameters.AddWithValue("@Currency", "EUR");
                    sqlCommand.Parameters.AddWithValue("@DrAmount", transactionIxririoToGULUnknown.DrAmount);
                    sqlCommand.Parameters.AddWithValue("@CrAmount", transactionIxririoToGULUnknown.CrAmount);
                    sqlCommand.Parameters.AddWithValue("@DrCurrency", "EUR");
                    sqlCommand.Parameters.AddWithValue("@CrCurrency", "EUR");
                    sqlCommand.Parameters.AddWithValue("@Rate", 0);
                    sqlCommand.Parameters.AddWithValue("@CrossRate", 0);
                    sqlCommand.Parameters.AddWithValue("@DrCharge", 0);
                    sqlCommand.Parameters.AddWithValue("@CrCharge", 0);
                    sqlCommand.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                    // Stored as the enum's integer value, unlike Type and Status, which are stored
                    // as names.
                    sqlCommand.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                    // Both timestamps use the same 15-digit text format as TranSimID but read the
                    // clock separately, so they can differ by a millisecond or more.
                    sqlCommand.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    sqlCommand.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    // ReferenceNo is the key quoted in every rollback log entry and notification
                    // below, so it is the value to search for when tracing a failed approval.
                    sqlCommand.Parameters.AddWithValue("@ReferenceNo", transactionIxririoToGULUnknown.ReferenceNo);
                    // Together with the "UNKNOWN CASH IN" description, -1001 tags
                    // the approved row as an unidentified cash-in. The reversal method writes NULL
                    // to both columns instead.
                    sqlCommand.Parameters.AddWithValue("@ErrCode", -1001);
                    sqlCommand.Parameters.AddWithValue("@ErrDesc", "UNKNOWN CASH IN");

                    // A null or empty Comments string is stored as NULL; any other text is stored
                    // unchanged.
                    if (String.IsNullOrEmpty(transactionIxririoToGULUnknown.Comments))
                    {
                        sqlCommand.Parameters.AddWithValue("@Comments", DBNull.Value);
                    }
                    else
                    {
                        sqlCommand.Parameters.AddWithValue("@Comments", transactionIxririoToGULUnknown.Comments);
                    }
                    // The row is written as reconciled at insert time, as the integer value of
                    // isReconciled.YES.
                    sqlCommand.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);

                    // ExecuteNonQuery returns the number of rows the INSERT affected; with a
                    // single VALUES tuple, any count other than 1 marks the approval as failed.
                    int insertedRows = sqlCommand.ExecuteNonQuery();

                    if (insertedRows != 1)
                    {
                        fail = true; //Creating New Transaction Failed
                    }
                    // The GUL credit runs only after the insert reported exactly one row.
                    if (!fail)
                    {
                        // # Credit GUL
                        sqlCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                        // The UPDATE adds Amount to Balance and, through OUTPUT inserted.balance,
                        // returns the new balance of each updated row; it runs through
                        // ExecuteReader so that the returned row shows whether the account was
                        // found at all.
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@Balance", transactionIxririoToGULUnknown.Amount);
                        // The account is matched on both description and account number, taken
                        // from class members; if either fails to match, the UPDATE changes nothing
                        // and returns no row.
                        sqlCommand.Parameters.AddWithValue("@Description", GULDescription);
                        sqlCommand.Parameters.AddWithValue("@AccountNo", GULAccountNo);
                        sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                        SqlDataReader reader = sqlCommand.ExecuteReader();
                        // No returned row means no SysAccounts row matched. The insert above is
                        // still pending, so setting fail leads to it being rolled back.
                        if (!reader.HasRows)
                        {
                            fail = true;
                            reader.Close();
                        }
                        else
                        {
                            // For example, with a GUL balance of 1000 and an Amount of 50, the
                            // OUTPUT row holds 1050, and Log_Balance becomes "/GUL Account,
                            // Credit:50, Balance:1050".
                            reader.Read();
                            Log_Balance += "/GUL Account, Credit:" + transactionIxririoToGULUnknown.Amount + ", Balance:" + reader[0];
                            reader.Close();

                        }
                        // The IXRIRIO debit runs only if the GUL credit found its row; both
                        // changes commit or roll back together.
                        if (!fail)
                        {

                            //#### Debit From IXRIRIO ACCOUNT
                            sqlCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                            // The debit uses the IXRIRIO description and account number and
                            // subtracts Amount, returning the new balance the same way as the
                            // credit.
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@Balance", transactionIxririoToGULUnknown.Amount);
                            sqlCommand.Parameters.AddWithValue("@Description", IXRIRIODescription);
                            sqlCommand.Parameters.AddWithValue("@AccountNo", IXRIRIOAccountNo);
                            sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                            SqlDataReader reader1 = sqlCommand.ExecuteReader();
                            // A missing IXRIRIO row sets fail, and the rollback then also undoes
                            // the GUL credit and the inserted row.
                            if (!reader1.HasRows)
                            {
                                fail = true;
                                reader1.Close();
                            }
                            else
                            {
                                // Continuing the example, an IXRIRIO balance of 300 becomes 250,
                                // so Log_Balance ends as "/GUL Account, Credit:50,
                                // Balance:1050/GUL Account, Debit:50, Balance:250".
                                reader1.Read();
                                Log_Balance += "/GUL Account, Debit:" + transactionIxririoToGULUnknown.Amount + ", Balance:" + reader1[0];
                                reader1.Close();
                            }
                        }
                    }
                    // fail is still false only if the insert affected one row and both updates
                    // returned a row.
                    if (!fail)
                    {
                        // Commit makes the new row and both balance changes durable together; the
                        // connection is then closed here, so the finally finds it already closed.
                        sqlTransaction.Commit();
                        sqlCon.Close();

                        // The balance text is logged only when isTrace is on; with tracing off,
                        // the new balances are read but not recorded.
                        if (isTrace)
                        {
                            Log("approveIxririoToGULUnknown", "DBConnection", "Closed", DateTime.Now);
                            Log("approveIxririoToGULUnknown", "LOG BALANCE", Log_Balance, DateTime.Now);
                        }
                        return_Value = "success";
                    }
                    else
                    {
                        // Rolling back undoes whichever of the insert and the credit already ran;
                        // the connection stays open until the finally closes it.
                        sqlTransaction.Rollback();

                        // The same "Wrong Number Of RowsAffected" text is logged whether the
                        // insert count or an account lookup failed, so the log entry does not name
                        // the step.
                        Log("approveIxririoToGULUnknown", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, "Wrong Number Of RowsAffected", DateTime.Now);

                        // The notification carries priority 1 and module "RECONCILIATION"; the
                        // reply from pushBOModuleNotification chooses only which log line follows,
                        // not the return value.
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-Ixririo To GUL Unkown";
                        notification.body = "Wrong Number Of RowsAffected during Ixririo To GUL Unkown Transaction approval sql transaction. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notifyResult = pushBOModuleNotification(notification);

                        // The reply is lower-cased and trimmed before being compared with "false",
                        // but only lower-cased before being compared with "error"; any other reply
                        // is logged as NOTIFIED.
                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("approveIxririoToGULUnknown", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during Ixririo To GUL Unkown Transaction approval sql transaction. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveIxririoToGULUnknown", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during Ixririo To GUL Unkown Transaction approval sql transaction. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);

                        }

                        // The method still returns normally, with "error", so the caller sees no
                        // exception for a rolled-back approval.
                        return_Value = "error";
                    }

                }
                catch (Exception ex)
                {
                    // This nested try exists because Rollback can itself throw, for example when
                    // the connection is already broken; that case goes to the second catch.
                    try
                    {
                        // Rollback runs while the connection is still open, and the connection is
                        // closed before the logging and notification that follow.
                        sqlTransaction.Rollback();
                        sqlCon.Close();

                        // Only the exception message is logged, together with ReferenceNo; the
                        // stack trace is not kept.
                        Log("approveIxririoToGULUnknown", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, "Exception Message : " + ex.Message, DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-Ixririo To GUL Unkown";
                        notification.body = "Exception occurred during Ixririo To GUL Unkown Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        // The notification uses the same module and priority as the row-count
                        // path, with the exception message added to the body.
                        string notifyResult = pushBOModuleNotification(notification);

                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("approveIxririoToGULUnknown", "ERROR", "NOT NOTIFIED => Exception occurred during Ixririo To GUL Unkown Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveIxririoToGULUnknown", "ERROR", "NOTIFIED => Exception occurred during Ixririo To GUL Unkown Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);

                        }

                        return_Value = "error";
                    }
                    catch (Exception ex2)
                    {
                        // Reached when Rollback or the logging and notification after it throw.
                        // Closing the connection rolls back any transaction still pending on it,
                        // so the changes are not kept even when Rollback failed.
                        sqlCon.Close();

                        Log("approveIxririoToGULUnknown", "ERROR-Could Not Roll Back Transaction, Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, "Exception Message : " + ex2.Message, DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        // The subject here is the shorter "Transaction Roll Back"; the body still
                        // names the flow, the exception message and ReferenceNo.
                        notification.subject = "Transaction Roll Back";
                        notification.body = "Exception occurred during Ixririo To GUL Unkown Transaction approval sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        // If this call or the Close above throws, the exception escapes both
                        // catches and reaches the outer catch, which returns "error" without
                        // writing an END entry.
                        string notifyResult = pushBOModuleNotification(notification);

                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("approveIxririoToGULUnknown", "ERROR", "NOT NOTIFIED => Exception occurred during Ixririo To GUL Unkown Transaction approval sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveIxririoToGULUnknown", "ERROR", "NOTIFIED => Exception occurred during Ixririo To GUL Unkown Transaction approval sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);

                        }

                        return_Value = "error";
                    }
                }

                // Reached after the inner try or either of its catches, so the END entry records
                // whichever result was chosen.
                Log("approveIxririoToGULUnknown", "END", "Update Status : " + return_Value, DateTime.Now);
                return return_Value;

            }
            catch (Exception ex)
            {
                // Catches failures outside the transaction block, such as an invalid connection
                // string or a failed Open or BeginTransaction, plus anything thrown from the inner
                // catches; no rollback or notification is attempted here.
                Log("approveIxririoToGULUnknown", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Closes the connection on any exit where it is still open, including the
                // row-count rollback path, which leaves it open.
                if (sqlCon != null)
                {
                    if (sqlCon.State == System.Data.ConnectionState.Open)
                    {
                        sqlCon.Close();
                    }
                }
            }

            

        }

        /// <summary>
        /// Reverses an unidentified cash-in. It inserts one REVERSED transaction row, debits the
        /// GUL system account and credits the IXRIRIO system account by the same Amount, all inside
        /// one SQL transaction. Its return values and failure handling match the approval method.
        /// </summary>
        public string reverseIxririoToGULUnknown(Transaction transactionIxririoToGULUnknown)

        {
            // Declared before the try so the finally can close the connection on every exit;
            // sqlCon stays null if constructing it throws.
            SqlCommand sqlCommand = null;
            SqlConnection sqlCon = null;
            SqlTransaction sqlTransaction = null;

            // As in the approval, fail gates each later step and decides between commit and
            // rollback.
            bool fail = false;


            try
            {
                // Credit IXRIRIO account & Debit GUL 
                string Log_Balance = "";
                // Receives "success" or "error" from the inner try or its catches and is logged as
                // END before being returned.
                string return_Value = "";

                // The START entry carries the full incoming Transaction as JSON, including the
                // TranSimID that the reversal row reuses.
                Log("reverseIxririoToGULUnknown", "START", "Parameters : transactionIxririoToGULUnknown:" + serializeToJSON(transactionIxririoToGULUnknown), DateTime.Now);

                // connect to database
                sqlCon = new SqlConnection(conString);
                if (sqlCon != null)
                {
                    if (sqlCon.State == System.Data.ConnectionState.Open)
                    {
                        sqlCon.Close();
                    }
                }
                // Both branches open the connection; tracing only adds the "Opened" entry before
                // Open runs.
                if (isTrace)
                {
                    Log("reverseIxririoToGULUnknown", "DBConnection", "Opened", DateTime.Now);
                    sqlCon.Open();
                }
                else
                {
                    sqlCon.Open();
                }
                // As in the approval, the same command object serves the insert and both updates,
                // with parameters cleared between them.
                sqlCommand = sqlCon.CreateCommand();

                // Starting the MSSQL Transaction
                sqlTransaction = sqlCon.BeginTransaction("reverseIxririoToGULUnTransaction");

                // The transaction must be set on the command explicitly, or SqlClient refuses to
                // run it while the connection has a pending local transaction.
                sqlCommand.Connection = sqlCon;
                sqlCommand.Transaction = sqlTransaction;


                // Everything inside this try can be rolled back by the catch below; the connection
                // setup above cannot.
                try
                {

                      // This is the same 37-column INSERT as in the approval; the two copies must
                      // stay in step when the Transactions columns change.
                      sqlCommand.CommandText = @"INSERT INTO [dbo].[Transactions]
                               ([TranID]
                               ,[TranSimID]
                               ,[Type]
                               ,[Status]
                               ,[SenderID]
                               ,[ReceiverID]
                               ,[MerchantUserID]
                               ,[SenderName]
                               ,[ReceiverName]
                               ,[SenderAccount]
                               ,[ReceiverAccount]
                               ,[SenderPhone]
                               ,[ReceiverPhone]
                   
                               ,[SenderLocation]
                               ,[ReceiverLocation]
                               ,[SenderBankID]
                               ,[ReceiverBankID]
                               ,[Amount]
                               ,[Tips]
                               ,[Currency]
                               ,[DrAmount]
                               ,[CrAmount]
                               ,[DrCurrency]
                               ,[CrCurrency]
                               ,[Rate]
                               ,[CrossRate]
                               ,[DrCharge]
                               ,[CrCharge]
                          
                               ,[AuthenticationCode]
                               ,[ChannelID]
                               ,[TimeStampCreated]
                               ,[TimeStampTreated]
                               ,[ReferenceNo]
                               ,[ErrCode]
                               ,[ErrDesc]
                               ,[Comments]                          
                               ,[isReconciled]) 
                    
                         VALUES
                               (@TranID, 
                               @TranSimID, 
                               @Type, 
                               @Status, 
                               @SenderID, 
                               @ReceiverID, 
                               @MerchantUserID,
                               @SenderName, 
                               @ReceiverName, 
                               @SenderAccount, 
                               @ReceiverAccount, 
                               @SenderPhone, 
                               @ReceiverPhone, 
                            
                             
                             
                               @SenderLocation, 
                               @ReceiverLocation, 
                               @SenderBankID, 
                               @ReceiverBankID,
                               @Amount, 
                               @Tips, 
                               @Currency, 
                               @DrAmount, 
                               @CrAmount, 
                               @DrCurrency,
                               @CrCurrency, 
                               @Rate, 
                               @CrossRate, 
                               @DrCharge, 
                               @CrCharge, 
                          
                               @AuthenticationCode, 
                               @ChannelID, 
                               @TimeStampCreated, 
                               @TimeStampTreated,
                               @ReferenceNo, 
                               @ErrCode, 
                               @ErrDesc, 
                               @Comments, 
                           
                               @isReconciled) ";



                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    // Unlike the approval, no new TranSimID is generated; the caller's TranSimID
                    // is written unchanged, so the caller must supply one, and a null value fails
                    // the insert and leads to rollback.
                    sqlCommand.Parameters.AddWithValue("@TranSimID", transactionIxririoToGULUnknown.TranSimID);
                    sqlCommand.Parameters.AddWithValue("@Type", transactionIxririoToGULUnknown.Type.ToString());
                    // Status is fixed to REVERSED, whatever the incoming object holds; TranID is
                    // still taken fresh from GetTranIDonSimulation.
                    sqlCommand.Parameters.AddWithValue("@Status", transactionStatus.REVERSED.ToString());
                    sqlCommand.Parameters.AddWithValue("@SenderID", 0);
                    sqlCommand.Parameters.AddWithValue("@ReceiverID", 0);
                    sqlCommand.Parameters.AddWithValue("@MerchantUserID", 0);
                    // Names and accounts pass through as given, with the same null rule as in the
                    // approval: a C# null is not turned into DBNull.
                    sqlCommand.Parameters.AddWithValue("@SenderName", transactionIxririoToGULUnknown.SenderName);
                    sqlCommand.Parameters.AddWithValue("@ReceiverName", transactionIxririoToGULUnknown.ReceiverName);
                    sqlCommand.Parameters.AddWithValue("@SenderAccount", transactionIxririoToGULUnknown.SenderAccount);
                    sqlCommand.Parameters.AddWithValue("@ReceiverAccount", transactionIxririoToGULUnknown.ReceiverAccount);
                    sqlCommand.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                    // The balances move by the incoming Amount as given; no earlier row is read
                    // here to compare it with.
                    sqlCommand.Parameters.AddWithValue("@Amount", transactionIxririoToGULUnknown.Amount);
                    sqlCommand.Parameters.AddWithValue("@Tips", 0);
                    // Currency is fixed to "EUR" and Rate, CrossRate and both charges to 0, as in
                    // the approval.
                    sqlCommand.Parameters.AddWithValue("@Currency", "EUR");
                    sqlCommand.Parameters.AddWithValue("@DrAmount", transactionIxririoToGULUnknown.DrAmount);
                    sqlCommand.Parameters.AddWithValue("@CrAmount", transactionIxririoToGULUnknown.CrAmount);
                    sqlCommand.Parameters.AddWithValue("@DrCurrency", "EUR");
                    sqlCommand.Parameters.AddWithValue("@CrCurrency", "EUR");
                    sqlCommand.Parameters.AddWithValue("@Rate", 0);
                    sqlCommand.Parameters.AddWithValue("@CrossRate", 0);
                    sqlCommand.Parameters.AddWithValue("@DrCharge", 0);
                    sqlCommand.Parameters.AddWithValue("@CrCharge", 0);
                    sqlCommand.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                    sqlCommand.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    sqlCommand.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    // ReferenceNo is the value quoted in every reversal log entry and notification
                    // below.
                    sqlCommand.Parameters.AddWithValue("@ReferenceNo", transactionIxririoToGULUnknown.ReferenceNo);
                    // Both error columns are NULL on this row, so Status and these NULLs
                    // distinguish it from the tagged approval row.
                    sqlCommand.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@ErrDesc", DBNull.Value);

                    // A null or empty Comments string is stored as NULL; any other text is stored
                    // unchanged.
                    if (String.IsNullOrEmpty(transactionIxririoToGULUnknown.Comments))
                    {
                        sqlCommand.Parameters.AddWithValue("@Comments", DBNull.Value);
                    }
                    else
                    {
                        sqlCommand.Parameters.AddWithValue("@Comments", transactionIxririoToGULUnknown.Comments);
                    }
                    // The reversal row is also written as reconciled at insert time.
                    sqlCommand.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);

                    // Any row count other than 1 for this single-tuple INSERT marks the reversal
                    // as failed.
                    int insertedRows = sqlCommand.ExecuteNonQuery();

                    if (insertedRows != 1)
                    {
                        fail = true; //Creating New Transaction Failed
                    }
                    if (!fail)
                    {
                        //### Debit GUL
                        sqlCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                        // The GUL UPDATE subtracts Amount, the opposite of the approval, and
                        // returns the new balance through OUTPUT so that a missing account shows
                        // up as an empty result.
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@Balance", transactionIxririoToGULUnknown.Amount);
                        sqlCommand.Parameters.AddWithValue("@Description", GULDescription);
                        sqlCommand.Parameters.AddWithValue("@AccountNo", GULAccountNo);
                        sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                        SqlDataReader reader = sqlCommand.ExecuteReader();
                        // No returned row means the GUL account did not match; fail then leads to
                        // rolling back the pending insert.
                        if (!reader.HasRows)
                        {
                            fail = true;
                            reader.Close();
                        }
                        else
                        {
                            // For example, a GUL balance of 1050 with an Amount of 50 gives an
                            // OUTPUT of 1000, and Log_Balance becomes "/GUL Account, Credit:50,
                            // Balance:1000".
                            reader.Read();
                            Log_Balance += "/GUL Account, Credit:" + transactionIxririoToGULUnknown.Amount + ", Balance:" + reader[0];
                            // The reader must be closed before the IXRIRIO update runs on the same
                            // connection.
                            reader.Close();
                        }
                        // The IXRIRIO credit runs only if the GUL debit found its row.
                        if (!fail)
                        {

                            // #### CREDIT IXRIRIO ACCOUNT
                            sqlCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                            // The IXRIRIO update adds Amount back, matched on the IXRIRIO
                            // description and account number.
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@Balance", transactionIxririoToGULUnknown.Amount);
                            sqlCommand.Parameters.AddWithValue("@Description", IXRIRIODescription);
                            sqlCommand.Parameters.AddWithValue("@AccountNo", IXRIRIOAccountNo);
                            sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                            SqlDataReader reader1 = sqlCommand.ExecuteReader();
                            // A missing IXRIRIO row sets fail, and the rollback then also undoes
                            // the GUL debit and the inserted row.
                            if (!reader1.HasRows)
                            {
                                fail = true;
                                reader1.Close();
                            }
                            else
                            {
                                // Continuing the example, an IXRIRIO balance of 250 becomes 300,
                                // so Log_Balance ends as "/GUL Account, Credit:50,
                                // Balance:1000/GUL Account, Debit:50, Balance:300".
                                reader1.Read();
                                Log_Balance += "/GUL Account, Debit:" + transactionIxririoToGULUnknown.Amount + ", Balance:" + reader1[0];
                                reader1.Close();
                            }
                        }
                    }
                    // Commit happens only if the insert affected one row and both updates returned
                    // a row.
                    if (!fail)
                    {
                        // The row and both balance changes become durable together; the connection
                        // is closed here, before the trace entries.
                        sqlTransaction.Commit();
                        sqlCon.Close();

                        // As in the approval, balance text is logged only with isTrace on.
                        if (isTrace)
                        {
                            Log("reverseIxririoToGULUnknown", "DBConnection", "Closed", DateTime.Now);
                            Log("reverseIxririoToGULUnknown", "LOG BALANCE", Log_Balance, DateTime.Now);
                        }
                        return_Value = "success";
                    }
                    else
                    {
                        // Rolling back undoes whatever part of the insert and the GUL debit
                        // already ran; the finally closes the still-open connection.
                        sqlTransaction.Rollback();

                        // One message covers the insert count and both account lookups, so the
                        // failing step is not named in the log.
                        Log("reverseIxririoToGULUnknown", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, "Wrong Number Of RowsAffected", DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-Ixririo To GUL Unknown Reversed";
                        notification.body = "Wrong Number Of RowsAffected during Ixririo To GUL Unknown Transaction reversal sql transaction. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        // The reply string only picks the NOTIFIED or NOT NOTIFIED log line below;
                        // the method returns "error" either way.
                        string notifyResult = pushBOModuleNotification(notification);

                        // "false" is compared after trimming, "error" without trimming; any other
                        // reply counts as notified.
                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("reverseIxririoToGULUnknown", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during Ixririo To GUL Unknown Transaction reversal sql transaction. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseIxririoToGULUnknown", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during Ixririo To GUL Unknown Transaction reversal sql transaction. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);

                        }

                        // The caller receives "error" rather than an exception for a rolled-back
                        // reversal.
                        return_Value = "error";
                    }

                }
                catch (Exception ex)
                {
                    // Guards against Rollback itself throwing; that case falls through to the
                    // second catch.
                    try
                    {
                        // Rollback runs before the connection is closed, and both happen before
                        // logging and notification.
                        sqlTransaction.Rollback();
                        sqlCon.Close();

                        Log("reverseIxririoToGULUnknown", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, "Exception Message : " + ex.Message, DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-Ixririo To GUL Unknown Reversed";
                        notification.body = "Exception occurred during Ixririo To GUL Unknown Transaction reversal sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        // Same module and priority as the row-count path, with the exception
                        // message in the body.
                        string notifyResult = pushBOModuleNotification(notification);

                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("reverseIxririoToGULUnknown", "ERROR", "NOT NOTIFIED => Exception occurred during Ixririo To GUL Unknown Transaction reversal sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseIxririoToGULUnknown", "ERROR", "NOTIFIED => Exception occurred during Ixririo To GUL Unknown Transaction reversal sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);

                        }

                        return_Value = "error";
                    }
                    catch (Exception ex2)
                    {

                        // Closing the connection rolls back any transaction still pending on it,
                        // which covers the case where Rollback itself failed.
                        sqlCon.Close();

                        Log("reverseIxririoToGULUnknown", "ERROR-Could Not Roll Back Transaction, Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, "Exception Message : " + ex2.Message, DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        // Unlike the approval's matching notification, this subject keeps the flow
                        // name.
                        notification.subject = "Transaction Roll Back-Ixririo To GUL Unknown Reversed";
                        notification.body = "Exception occurred during Ixririo To GUL Unknown Transaction reversal sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        // If this call or the Close above throws, the exception reaches the outer
                        // catch, which returns "error" with no END entry.
                        string notifyResult = pushBOModuleNotification(notification);

                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("reverseIxririoToGULUnknown", "ERROR", "NOT NOTIFIED => Exception occurred during Ixririo To GUL Unknown Transaction reversal sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseIxririoToGULUnknown", "ERROR", "NOTIFIED => Exception occurred during Ixririo To GUL Unknown Transaction reversal sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + transactionIxririoToGULUnknown.ReferenceNo, DateTime.Now);

                        }

                        return_Value = "error";
                    }
                }
                // Records the result chosen by the inner try or either catch before returning it.
                Log("reverseIxririoToGULUnknown", "END", "Update Status : " + return_Value, DateTime.Now);

                return return_Value;
            }
            catch (Exception ex)
            {
                // Covers setup failures before the transaction exists and anything escaping the
                // inner catches; nothing is rolled back or notified here.
                Log("reverseIxririoToGULUnknown", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Closes the connection only if an earlier path left it open, as the row-count
                // rollback path does.
                if (sqlCon != null)
                {
                    if (sqlCon.State == System.Data.ConnectionState.Open)
                    {
                        sqlCon.Close();
                    }
                }
            }

          



        }

        
    }
}
