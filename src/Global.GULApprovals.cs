/*
 * Two methods on the partial Global class post approved reconciliation transfers to the database,
 * each as one local SQL transaction on its own connection. One moves Amount from the IXRIRIO
 * system account into the GUL system account; the other moves Amount from GUL into a user's
 * Rec_CrBalance. Both follow the same path: open a connection, begin a transaction, insert an
 * APPROVED, already-reconciled Transactions row, then run two balance updates whose OUTPUT clause
 * shows whether a row was matched. A failed row check sets failFlag and leads to a rollback, an
 * exception leads to a rollback in a catch, and either failure is logged and pushed as a
 * priority-1 RECONCILIATION notification. Callers receive the string "success" or "error", and the
 * methods rely on shared Global members such as conString, isTrace, Log, GetTranIDonSimulation and
 * the GUL and IXRIRIO account identifiers.
 */
using ReconciliationService.Model;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Records one approved transfer from the IXRIRIO settlement account to the GUL account as a
        /// single SQL transaction: insert the Transactions row, credit GUL by Amount, debit IXRIRIO
        /// by Amount. Returns "success" only when all three statements touched a row and the commit
        /// ran; every other path returns "error" and leaves balances unchanged if the rollback
        /// succeeded.
        /// </summary>
        public string approveIxririoToGULSingleTransaction(Transaction transactionIxririoToGUL)
        {
            // Declared before the outer try so the finally block can still reach the connection
            // and close it on every exit path, including the rollback-on-failFlag branch, which
            // never closes it itself.
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlTransaction trans = null;
            // Set to true when any step fails its row check; every later step is guarded by it, so
            // the first failure skips all remaining statements and leads to the rollback branch.
            bool failFlag = false;

            try
            {

                // Collects one "/account, amount, balance" fragment per successful balance update;
                // it is only written out, under LOG BALANCE, when tracing is on and the commit has
                // run.
                string InfoMessage = "";
                // Stays empty until the inner block decides the outcome; each path through the
                // inner try or its catch sets it to "success" or "error" before the END log entry.
                string QueryStatus = "";
                // The whole input transaction is serialized to JSON and logged before any database
                // work, so even a call that fails at once leaves its parameters in the log.
                Log("approveIxririoToGULSingleTransaction", "START", "Parameters : transactionIxririoToGUL:" + serializeToJSON(transactionIxririoToGUL), DateTime.Now);
                conn = new SqlConnection(conString);

                //close Db Connection if open
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                //open DataBase connection
                if (isTrace)
                {
                    // Both branches open the connection; tracing only adds the "Opened" entry,
                    // which is written just before Open is called.
                    Log("approveIxririoToGULSingleTransaction", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                // One command object is reused for the insert and both updates; its text and
                // parameters are replaced before each statement.
                cmd = conn.CreateCommand();

                //begin new Transaction
                trans = conn.BeginTransaction("approveIxririoToGULTransaction");

                // SqlClient rejects a command on a connection with a pending local transaction
                // unless the command's Transaction property is that transaction, so the command is
                // bound to trans before any statement runs; this is what lets the insert and both
                // updates commit or roll back together.
                cmd.Connection = conn;
                cmd.Transaction = trans;

                try
                {

                    // TranSimID is a 15-digit local timestamp (two-digit year, month, day, then
                    // 24-hour time down to milliseconds) followed by whatever
                    // GenRandomSerialNum(3) returns; two calls in the same millisecond differ only
                    // by that suffix.
                    String TranSimID = DateTime.Now.ToString("yyMMddHHmmssfff") + GenRandomSerialNum(3);


                    //add transaction to transaction
                    cmd.CommandText = @"INSERT INTO [dbo].[Transactions]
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

                    // Clearing first keeps the reused command from carrying parameters over; every
                    // placeholder in the INSERT must then receive exactly one AddWithValue below,
                    // or SQL Server rejects the statement because a scalar variable is not
                    // declared.
                    cmd.Parameters.Clear();
                    // TranID comes from GetTranIDonSimulation, evaluated once per call while the
                    // parameter is built.
                    cmd.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    cmd.Parameters.AddWithValue("@TranSimID", TranSimID);                    
                    cmd.Parameters.AddWithValue("@Type", transactionIxririoToGUL.Type);
                    // Status is stored as the enum member's name text, not its number, and the row
                    // is APPROVED from the moment it is inserted.
                    cmd.Parameters.AddWithValue("@Status", transactionStatus.APPROVED.ToString());
                    // Sender, receiver and merchant user IDs are written as zero; the accounts
                    // involved appear only through SenderAccount and ReceiverAccount in the row
                    // and, for balances, through the GUL and IXRIRIO description and account
                    // number pairs.
                    cmd.Parameters.AddWithValue("@SenderID", 0);                    
                    cmd.Parameters.AddWithValue("@ReceiverID", 0);
                    cmd.Parameters.AddWithValue("@MerchantUserID", 0);
                    cmd.Parameters.AddWithValue("@SenderName", transactionIxririoToGUL.SenderName);
                    cmd.Parameters.AddWithValue("@ReceiverName", transactionIxririoToGUL.ReceiverName);
                    cmd.Parameters.AddWithValue("@SenderAccount", transactionIxririoToGUL.SenderAccount);
                    cmd.Parameters.AddWithValue("@ReceiverAccount", transactionIxririoToGUL.ReceiverAccount);

                    // DBNull.Value, not C# null, is what makes a column SQL NULL: AddWithValue
                    // with a null value leaves the parameter without a value, and the command then
                    // fails for a parameter that was not supplied.
                    cmd.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                    cmd.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                    cmd.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);

                    // Amount drives the balance changes below, while DrAmount and CrAmount are
                    // only copied from the input into the row; neither update reads them.
                    cmd.Parameters.AddWithValue("@Amount", transactionIxririoToGUL.Amount);
                    cmd.Parameters.AddWithValue("@Tips", 0);
                    // The transaction, debit and credit currencies are all fixed to EUR, and rate,
                    // cross rate and both charges to zero, regardless of the input.
                    cmd.Parameters.AddWithValue("@Currency", "EUR");
                    cmd.Parameters.AddWithValue("@DrAmount", transactionIxririoToGUL.DrAmount);
                    cmd.Parameters.AddWithValue("@CrAmount", transactionIxririoToGUL.CrAmount);
                    cmd.Parameters.AddWithValue("@DrCurrency", "EUR");
                    cmd.Parameters.AddWithValue("@CrCurrency", "EUR");
                    cmd.Parameters.AddWithValue("@Rate", 0);
                    cmd.Parameters.AddWithValue("@CrossRate", 0);
                    cmd.Parameters.AddWithValue("@DrCharge", 0);
                    cmd.Parameters.AddWithValue("@CrCharge", 0);

                    cmd.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);

                    // Every transfer recorded here carries Channel.SYSTEM, the same value used by the
                    // GUL to wallet method.
                    cmd.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                    // Both timestamps use the same 15-digit yyMMddHHmmssfff text as TranSimID, but
                    // each calls DateTime.Now separately, so the two can differ by a millisecond
                    // or more.
                    cmd.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    cmd.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    cmd.Parameters.AddWithValue("@ReferenceNo", transactionIxririoToGUL.ReferenceNo);
                    cmd.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ErrDesc", DBNull.Value);

                    // An empty Comments string is stored as NULL just like a missing one, so this
                    // method never writes an empty string to that column.
                    if (String.IsNullOrEmpty(transactionIxririoToGUL.Comments))
                    {
                        cmd.Parameters.AddWithValue("@Comments", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@Comments", transactionIxririoToGUL.Comments);
                    }

                    
                    // The row is inserted already marked reconciled, with the enum cast to its
                    // integer value for the column.
                    cmd.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);

                    // For a plain INSERT, ExecuteNonQuery returns the number of rows inserted;
                    // anything other than exactly 1 is treated as a failure.
                    var rowsAffected = cmd.ExecuteNonQuery();

                    if (!(rowsAffected == 1))
                        failFlag = true;


                    // Both balance updates sit inside this check, so a failed insert skips them
                    // and goes straight to the rollback branch.
                    if (!failFlag)
                    {
                        //update gul balance
                        cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";

                        // The credit adds Amount to the SysAccounts row matched by GULDescription
                        // and GULAccountNo, and OUTPUT inserted.balance returns the balance after
                        // the change. Example: a balance of 1000 and an Amount of 50 return 1050.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@Balance", transactionIxririoToGUL.Amount);
                        cmd.Parameters.AddWithValue("@Description", GULDescription);
                        cmd.Parameters.AddWithValue("@AccountNo", GULAccountNo);
                        cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                        
                        // ExecuteReader is used instead of ExecuteNonQuery so the OUTPUT value can
                        // be read; an update that matches no account returns no rows, which is the
                        // failure signal here.
                        var reader = cmd.ExecuteReader();
                        if (!reader.HasRows)
                        {
                            failFlag = true;
                            // The reader is closed on both branches before the command is reused,
                            // because by default SqlClient refuses a new command on a connection
                            // while a data reader is still open on it.
                            reader.Close();
                        }
                        else
                        {
                            // Only the first returned balance is read; with the 1050 example the
                            // fragment is "/GUL Account, Credit:50, Balance:1050".
                            reader.Read();
                            InfoMessage += "/GUL Account, Credit:" + transactionIxririoToGUL.Amount + ", Balance:" + reader[0];
                            reader.Close();
                        }

                        // The IXRIRIO debit is attempted only after the GUL credit matched a row,
                        // so either both legs run or the transaction is rolled back.
                        if (!failFlag)
                        {
                            //update ixririo balance
                            cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                            
                            // The same pattern with the sign reversed: Amount is subtracted from
                            // the row chosen by IXRIRIODescription and IXRIRIOAccountNo, and the
                            // new balance is returned.
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Balance", transactionIxririoToGUL.Amount);
                            cmd.Parameters.AddWithValue("@Description", IXRIRIODescription);
                            cmd.Parameters.AddWithValue("@AccountNo", IXRIRIOAccountNo);
                            cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                            
                            var reader1 = cmd.ExecuteReader();
                            if (!reader1.HasRows)
                            {
                                failFlag = true;
                                reader1.Close();
                            }
                            else
                            {
                                reader1.Read();
                                // After both updates InfoMessage reads, for an IXRIRIO balance
                                // that was 250, "/GUL Account, Credit:50, Balance:1050/IXRIRIO
                                // Account, Debit:50, Balance:200".
                                InfoMessage += "/IXRIRIO Account, Debit:" + transactionIxririoToGUL.Amount + ", Balance:" + reader1[0];
                                reader1.Close();
                            }

                            
                        }
                    }


                    // The commit is reached only when the insert and both updates passed their
                    // checks; it makes all three changes visible together.
                    if (!failFlag)
                    {
                        //commit changes
                        trans.Commit();
                        // The connection is closed right after the commit; the trace entries below
                        // report that close and the collected balances.
                        conn.Close();

                        if (isTrace)
                        {
                            Log("approveIxririoToGULSingleTransaction", "DBConnection", "Closed", DateTime.Now);
                            Log("approveIxririoToGULSingleTransaction", "LOG BALANCE", InfoMessage, DateTime.Now);
                        }

                        QueryStatus = "success";

                    }

                    else
                    {
                        //roll back
                        trans.Rollback();

                        // This branch covers every failure that is not an exception, including an
                        // account update that matched no row, yet all of them are logged and
                        // reported as "Wrong Number Of RowsAffected"; the connection is left open
                        // here and is closed by the finally block.
                        Log("approveIxririoToGULSingleTransaction", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Wrong Number Of RowsAffected", DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-Single IXRIRIO To GUL";
                        notification.body = "Wrong Number Of RowsAffected during Single Ixririo To GUL Transaction approval sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationResult = pushBOModuleNotification(notification);
                        // A result of "false" (case-insensitive, trimmed) or "error"
                        // (case-insensitive, not trimmed) is logged as NOT NOTIFIED, and any other
                        // string counts as delivered; either way the method returns "error".
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("approveIxririoToGULSingleTransaction", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during Single Ixririo To GUL Transaction approval sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveIxririoToGULSingleTransaction", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during Single Ixririo To GUL Transaction approval sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }

                        QueryStatus = "error";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the insert, the updates, the commit or the failure branch
                    // above lands here; the rollback is tried first, then the connection is closed
                    // and the failure reported with the exception message.
                    try
                    {
                        //roll back
                        trans.Rollback();

                        //close Connection
                        conn.Close();


                        Log("approveIxririoToGULSingleTransaction", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Exception Message : " + ex.Message, DateTime.Now);

                        // The subject matches the one used by the row-check branch, so the two
                        // kinds of failure differ only in the body text.
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-Single IXRIRIO To GUL";
                        notification.body = "Exception occurred during Single Ixririo To GUL Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationResult = pushBOModuleNotification(notification);
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("approveIxririoToGULSingleTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during Single Ixririo To GUL Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveIxririoToGULSingleTransaction", "ERROR", "NOTIFIED => Exception occurred during Single Ixririo To GUL Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }

                        QueryStatus = "error";
                    }
                    catch (Exception ex1)
                    {
                        //close Connection
                        conn.Close();

                        // Reached when the rollback, the close or any logging or notification in
                        // the block above throws; only ex1's message is reported, so the text of
                        // the original ex is not included, and the subject lacks the
                        // method-specific suffix used elsewhere.
                        Log("approveIxririoToGULSingleTransaction", "ERROR-Could Not Roll Back Transaction, Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Exception Message : " + ex1.Message, DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back";
                        notification.body = "Exception occurred during Single Ixririo To GUL Transaction approval sql transaction-could not roll back transaction : " + ex1.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationResult = pushBOModuleNotification(notification);
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("approveIxririoToGULSingleTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during Single Ixririo To GUL Transaction approval sql transaction-could not roll back transaction : " + ex1.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveIxririoToGULSingleTransaction", "ERROR", "NOTIFIED => Exception occurred during Single Ixririo To GUL Transaction approval sql transaction-could not roll back transaction : " + ex1.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }

                        QueryStatus = "error";
                    }
                }

                // The END entry is written on every path that leaves the inner block, success or
                // error, with the chosen status.
                Log("approveIxririoToGULSingleTransaction", "END", "Update Status : " + QueryStatus, DateTime.Now);
                return QueryStatus;

            }
            catch (Exception ex)
            {
                // Failures before the inner try, such as the START logging, opening the connection
                // or beginning the transaction, and exceptions thrown from the ex1 handler end
                // here with a log entry only, with no notification and no rollback attempt.
                Log("approveIxririoToGULSingleTransaction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                
                // Closes whatever connection is still open on any exit, which matters for the
                // rollback-on-failFlag branch and the outer catch, since neither of them closes
                // it.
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
        /// Records one approved transfer from the GUL account to a customer wallet: insert the
        /// Transactions row, debit GUL by Amount, credit the receiver's Rec_CrBalance by Amount,
        /// all in one SQL transaction. Returns "success" or "error" with the same rules as the
        /// IXRIRIO to GUL method.
        /// </summary>
        public string approveGULToWalletSingleTransaction(Transaction transactionGULToWallet)
        {
            // The same layout as the IXRIRIO to GUL method: these locals live outside the try so
            // the finally block can close the connection.
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlTransaction trans = null;
            bool failFlag = false;

            try
            {
                string QueryStatus = "";
                // Receives the GUL debit fragment and then the wallet credit fragment, and is
                // logged only after a traced, committed transfer.
                string InfoMessage = "";
                Log("approveGULToWalletSingleTransaction", "START", "Parameters : transactionGULToWallet:" + serializeToJSON(transactionGULToWallet), DateTime.Now);
                conn = new SqlConnection(conString);

                //close Db Connection if open
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                //open DataBase connection
                if (isTrace)
                {
                    Log("approveGULToWalletSingleTransaction", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // One command, enlisted in the transaction below, runs the insert and both updates
                // in order.
                cmd = conn.CreateCommand();

                //begin new Transaction
                trans = conn.BeginTransaction("approveGULToWalletTransaction");

                cmd.Connection = conn;
                // Binding the transaction to the command is required by SqlClient once
                // BeginTransaction has run; without it the first ExecuteNonQuery would throw and
                // the inner catch would roll back.
                cmd.Transaction = trans;

                try
                {

                    //add transaction to transaction
                    cmd.CommandText = @"INSERT INTO [dbo].[Transactions]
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

                    // Parameters are rebuilt from empty for the INSERT and must match its
                    // placeholder list one for one.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    // Unlike the IXRIRIO to GUL method, TranSimID is taken from the input
                    // transaction here rather than generated.
                    cmd.Parameters.AddWithValue("@TranSimID", transactionGULToWallet.TranSimID);
                    cmd.Parameters.AddWithValue("@Type", transactionGULToWallet.Type);
                    cmd.Parameters.AddWithValue("@Status", transactionStatus.APPROVED.ToString());
                    cmd.Parameters.AddWithValue("@SenderID", 0);
                    // ReceiverID is stored in the row and is also the UserID that selects the
                    // User_Balance row credited below, so a receiver with no balance row makes the
                    // transfer fail and roll back.
                    cmd.Parameters.AddWithValue("@ReceiverID", transactionGULToWallet.ReceiverID);
                    cmd.Parameters.AddWithValue("@MerchantUserID", 0);
                    cmd.Parameters.AddWithValue("@SenderName", transactionGULToWallet.SenderName);
                    cmd.Parameters.AddWithValue("@ReceiverName", transactionGULToWallet.ReceiverName);
                    cmd.Parameters.AddWithValue("@SenderAccount", transactionGULToWallet.SenderAccount);
                    cmd.Parameters.AddWithValue("@ReceiverAccount", transactionGULToWallet.ReceiverAccount);

                    cmd.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                    // ReceiverPhone is taken from the input, while the sender phone, both
                    // locations and both bank IDs are NULL.
                    cmd.Parameters.AddWithValue("@ReceiverPhone", transactionGULToWallet.ReceiverPhone);
                    cmd.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                    cmd.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);

                    cmd.Parameters.AddWithValue("@Amount", transactionGULToWallet.Amount);
                    cmd.Parameters.AddWithValue("@Tips", 0);
                    cmd.Parameters.AddWithValue("@Currency", "EUR");
                    cmd.Parameters.AddWithValue("@DrAmount", transactionGULToWallet.DrAmount);
                    cmd.Parameters.AddWithValue("@CrAmount", transactionGULToWallet.CrAmount);
                    cmd.Parameters.AddWithValue("@DrCurrency", "EUR");
                    cmd.Parameters.AddWithValue("@CrCurrency", "EUR");
                    cmd.Parameters.AddWithValue("@Rate", 0);
                    cmd.Parameters.AddWithValue("@CrossRate", 0);
                    cmd.Parameters.AddWithValue("@DrCharge", 0);
                    cmd.Parameters.AddWithValue("@CrCharge", 0);

                    cmd.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);

                    cmd.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                    cmd.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    cmd.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    cmd.Parameters.AddWithValue("@ReferenceNo", transactionGULToWallet.ReferenceNo);
                    cmd.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                    // Comments are always NULL here, even when the input carries text; the IXRIRIO
                    // to GUL method copies them.
                    cmd.Parameters.AddWithValue("@Comments", DBNull.Value);
                    cmd.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);

                    // Exactly one inserted row is required, as in the other method.
                    var rowsAffected = cmd.ExecuteNonQuery();

                    if (!(rowsAffected == 1))
                        failFlag = true;


                    if (!failFlag)
                    {
                        //update gul balance
                        cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=balance - @balance output inserted.balance where description=@Description and AccountNo=@AccountNo";

                        // The GUL leg is a debit here: Amount is subtracted from the GUL
                        // SysAccounts row and the new balance is returned. Example: a balance of
                        // 1050 with an Amount of 50 returns 1000.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@balance", transactionGULToWallet.Amount);
                        cmd.Parameters.AddWithValue("@Description", GULDescription);
                        cmd.Parameters.AddWithValue("@AccountNo", GULAccountNo);
                        cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                        
                        
                        // No returned row means that no SysAccounts row matched the GUL
                        // description and account number.
                        var reader = cmd.ExecuteReader();
                        if (!reader.HasRows)
                        {
                            failFlag = true;
                            reader.Close();
                        }
                        else
                        {
                            reader.Read();
                            // With the example above the fragment is "/GUL Account, Debit:50,
                            // Balance:1000".
                            InfoMessage += "/GUL Account, Debit:" + transactionGULToWallet.Amount + ", Balance:" + reader[0];
                            reader.Close();
                        }

                        // The wallet credit runs only after the GUL debit matched a row, which
                        // ties both legs to the same transaction outcome.
                        if (!failFlag)
                        {
                            //update wallet rec_balance
                            cmd.CommandText = "update User_Balance set Rec_CrBalance =Rec_CrBalance + @Rec_CrBalance, DateChanged=@DateChanged  output inserted.Rec_CrBalance where UserID=@UserID";
                            
                            // The credit goes to Rec_CrBalance of the User_Balance row for
                            // ReceiverID, and DateChanged is stamped in the same 15-digit text
                            // format.
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@userID", transactionGULToWallet.ReceiverID);
                            cmd.Parameters.AddWithValue("@Rec_CrBalance", transactionGULToWallet.Amount);
                            cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                            
                            // OUTPUT inserted.Rec_CrBalance returns the updated value; an empty
                            // result means the receiver has no User_Balance row.
                            var reader1 = cmd.ExecuteReader();
                            if (!reader1.HasRows)
                            {
                                failFlag = true;
                                reader1.Close();
                            }
                            else
                            {
                                reader1.Read();
                                // With ReceiverID 42, an Amount of 50 and a previous Rec_CrBalance
                                // of 100, the fragment is "/User 42, Credit: 50,
                                // Rec_CrBalance:150".
                                InfoMessage += "/User " + transactionGULToWallet.ReceiverID + ", Credit: " + transactionGULToWallet.Amount + ", Rec_CrBalance:" + reader1[0];
                                reader1.Close();
                            }
                        }
                    }

                    
                    // The commit runs only after the insert, the GUL debit and the wallet credit
                    // all passed their checks.
                    if (!failFlag)
                    {
                        //commit changes
                        trans.Commit();
                        conn.Close();

                        if (isTrace)
                        {
                            Log("approveGULToWalletSingleTransaction", "DBConnection", "Closed", DateTime.Now);
                            Log("approveGULToWalletSingleTransaction", "LOG BALANCE", InfoMessage, DateTime.Now);
                        }

                        QueryStatus = "success";

                    }

                    else
                    {
                        //roll back
                        trans.Rollback();

                        // As in the other method, a bad insert count and a missing account or user
                        // row are all reported as "Wrong Number Of RowsAffected"; the connection
                        // stays open until the finally block.
                        Log("approveGULToWalletSingleTransaction", "ERROR-Transaction RollBack. Reference Number : " + transactionGULToWallet.ReferenceNo, "Wrong Number Of RowsAffected", DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-Single GUL To Wallet";
                        notification.body = "Wrong Number Of RowsAffected during Single GUL To Wallet approval sql transaction. Reference Number : " + transactionGULToWallet.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationResult = pushBOModuleNotification(notification);
                        // The same test of the notification result: "false" or "error" means it
                        // was not delivered and anything else means it was; the return value is
                        // "error" in both cases.
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("approveGULToWalletSingleTransaction", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during Single GUL To Wallet approval sql transaction. Reference Number : " + transactionGULToWallet.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveGULToWalletSingleTransaction", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during Single GUL To Wallet approval sql transaction. Reference Number : " + transactionGULToWallet.ReferenceNo, DateTime.Now);
                        }

                        QueryStatus = "error";
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from any statement, the commit or the failure branch land here;
                    // the rollback is tried before the connection is closed and the failure
                    // reported.
                    try
                    {
                        //roll back
                        trans.Rollback();

                        //close Connection
                        conn.Close();


                        Log("approveGULToWalletSingleTransaction", "ERROR-Transaction RollBack. Reference Number : " + transactionGULToWallet.ReferenceNo, "Exception Message : " + ex.Message, DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-Single GUL To Wallet";
                        notification.body = "Exception occurred during Single GUL To Wallet approval sql transaction : " + ex.Message + ". Reference Number : " + transactionGULToWallet.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationResult = pushBOModuleNotification(notification);
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("approveGULToWalletSingleTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during Single GUL To Wallet approval sql transaction : " + ex.Message + ". Reference Number : " + transactionGULToWallet.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveGULToWalletSingleTransaction", "ERROR", "NOTIFIED => Exception occurred during Single GUL To Wallet approval sql transaction : " + ex.Message + ". Reference Number : " + transactionGULToWallet.ReferenceNo, DateTime.Now);
                        }

                        QueryStatus = "error";
                    }
                    catch (Exception ex1)
                    {
                        //close Connection
                        conn.Close();

                        // Reached if the rollback or anything after it in the block above throws;
                        // only ex1's message is reported.
                        Log("approveGULToWalletSingleTransaction", "ERROR-Could Not Roll Back Transaction, Reference Number : " + transactionGULToWallet.ReferenceNo, "Exception Message : " + ex1.Message, DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back";
                        notification.body = "Exception occurred during Single GUL To Wallet approval sql transaction-could not roll back transaction : " + ex1.Message + ". Reference Number : " + transactionGULToWallet.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationResult = pushBOModuleNotification(notification);
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("approveGULToWalletSingleTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during Single GUL To Wallet approval sql transaction-could not roll back transaction : " + ex1.Message + ". Reference Number : " + transactionGULToWallet.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveGULToWalletSingleTransaction", "ERROR", "NOTIFIED => Exception occurred during Single GUL To Wallet approval sql transaction-could not roll back transaction : " + ex1.Message + ". Reference Number : " + transactionGULToWallet.ReferenceNo, DateTime.Now);
                        }

                        QueryStatus = "error";
                    }
                }

                // Written for both outcomes of the inner block, with the status it chose.
                Log("approveGULToWalletSingleTransaction", "END", "Update Status : " + QueryStatus, DateTime.Now);
                return QueryStatus;
            }
            catch (Exception ex)
            {
                // Errors before the inner try, such as a failed Open or BeginTransaction, or
                // errors thrown from the ex1 handler, return "error" with a log entry only.
                Log("approveGULToWalletSingleTransaction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                
                // Closes the connection on exits that did not close it, such as the rollback
                // branch after a failed row check.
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
