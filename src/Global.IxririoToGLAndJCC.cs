/*
 * Posts one approved transfer and reads two date-ranged result sets from SQL Server, with each
 * method opening its own connection from conString and closing it in finally. The posting method
 * inserts a Transactions row, credits the bank's SysAccounts balance and debits the IXRIRIO pool
 * row. It commits only if the insert affects exactly one row and each update returns a balance;
 * otherwise it rolls back and pushes a back-office notification. The two readers call stored
 * procedures with the raw date strings and map every row to Transaction or JCCTempTransaction.
 * They turn NULL columns into "", 0 or DateTime.MinValue, and return null instead of a list on any
 * exception. Timestamps are stored as 15-character "yyMMddHHmmssfff" strings, and the Transactions
 * reader parses them back with that same format.
 */
using ReconciliationService.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Records an approved transfer as a IXRIRIOToGL row, credits the bank's SysAccounts row and
        /// debits the IXRIRIO pool row, all inside one SqlTransaction. It returns "success" or
        /// "error" and never throws, because the outer catch turns any failure into "error".
        /// </summary>
        public string approveIxririoToGLSingleLeg(Transaction transactionToApprove)
        {
            // Declared outside the try so the catch blocks and the finally can reach them;
            // connection stays null if anything fails before it is constructed, which the
            // finally's null check allows for.
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlTransaction SqlTran = null;
            // Set by any of the three database steps when it changes no row; once true, every
            // later step is skipped and the transaction is rolled back instead of committed.
            bool isError = false;
            string result = "";
            // Collects "/name, Credit: amount, Balance:new" and "/IXRIRIO Account, Debit: ..."
            // pieces from the two updates; it is written to the log only after a commit and only
            // when tracing is on.
            string balanceLog = "";

            try
            {
                Log("approveIxririoToGLSingleLeg", "START", "Parameters : " + serializeToJSON(transactionToApprove), DateTime.Now);
               
                string BankName = "";
                string BankAccount = "";

                // The bank name and account are looked up only for ACCOUNTTOWALLET; for any other
                // type both stay "", so the inserted row gets an empty receiver name and account.
                // A null Type or a failing lookup throws here, before any connection exists, and
                // ends in the outer catch with a log entry but no notification.
                if(transactionToApprove.Type.ToUpper().Equals("ACCOUNTTOWALLET"))
                {
                    BankName = BankNamesDB[transactionToApprove.SenderBankID];
                    BankAccount = BankAccountsDB[transactionToApprove.SenderBankID];                  
                }

                // A newly constructed SqlConnection starts closed, so the state check below finds
                // nothing to close.
                connection = new SqlConnection(conString);
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                // Both branches open the connection; tracing only adds a log entry written just
                // before the open.
                if (isTrace)
                {
                    Log("approveIxririoToGLSingleLeg", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                // One command object carries all three statements; its parameters are cleared
                // before each so names from the previous statement cannot leak into the next.
                command = connection.CreateCommand();
                // Every statement below must run under this transaction, because the command is
                // bound to it and SqlClient rejects a command on a connection with a pending
                // transaction unless the command carries it.
                SqlTran = connection.BeginTransaction("approveIxririoToGLSinLeg");
                command.Connection = connection;
                command.Transaction = SqlTran;



                // The inner try separates failures inside the transaction, which get a rollback
                // and a notification, from failures before it, which reach the outer catch.
                try
                {
                    // Each @name in VALUES needs a matching parameter added below; a missing one
                    // makes ExecuteNonQuery throw, which the inner catch turns into a rollback.
                    command.CommandText = @"INSERT INTO [dbo].[Transactions]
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

                    command.Parameters.Clear();
                    // TranID is produced by GetTranIDonSimulation rather than taken from the
                    // input, while TranSimID is copied from the input and is the value quoted in
                    // every error log and notification.
                    command.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    command.Parameters.AddWithValue("@TranSimID", transactionToApprove.TranSimID);
                    command.Parameters.AddWithValue("@Status", Global.transactionStatus.APPROVED.ToString());
                    command.Parameters.AddWithValue("@MerchantUserID", 0);
                    // The stored Type is always IXRIRIOToGL, whatever the input Type. The input Type
                    // is used only for the bank lookup and in notification texts.
                    command.Parameters.AddWithValue("@Type", Global.transactionTypes.IXRIRIOToGL.ToString());
                    // The row records a movement from the IXRIRIO account number to the bank found
                    // above; sender and receiver IDs are 0 and the phone, location and bank ID
                    // columns are NULL, so the bank appears here only by name and account.
                    command.Parameters.AddWithValue("@SenderName", "IXRIRIO Account");
                    command.Parameters.AddWithValue("@ReceiverName", BankName);
                    command.Parameters.AddWithValue("@SenderAccount", IXRIRIOAccountNo);
                    command.Parameters.AddWithValue("@ReceiverAccount", BankAccount);
                    command.Parameters.AddWithValue("@ReceiverID", 0);
                    command.Parameters.AddWithValue("@SenderID", 0);
                    command.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                    command.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                    // The row is written already reconciled, with status APPROVED and the SYSTEM
                    // channel, regardless of the input's own status or channel.
                    command.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);
                    command.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                    command.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                    command.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                    command.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                    // Amounts, currencies, rates and charges are copied unchanged from the input;
                    // no conversion or charge arithmetic happens here.
                    command.Parameters.AddWithValue("@Amount", transactionToApprove.Amount);
                    command.Parameters.AddWithValue("@Tips", transactionToApprove.Tips);
                    command.Parameters.AddWithValue("@Currency", transactionToApprove.Currency);
                    command.Parameters.AddWithValue("@DrAmount", transactionToApprove.DrAmount);
                    command.Parameters.AddWithValue("@CrAmount", transactionToApprove.CrAmount);
                    command.Parameters.AddWithValue("@DrCurrency", transactionToApprove.DrCurrency);
                    command.Parameters.AddWithValue("@CrCurrency", transactionToApprove.CrCurrency);
                    command.Parameters.AddWithValue("@Rate", transactionToApprove.Rate);
                    command.Parameters.AddWithValue("@CrossRate", transactionToApprove.CrossRate);
                    command.Parameters.AddWithValue("@DrCharge", transactionToApprove.DrCharge);
                    command.Parameters.AddWithValue("@CrCharge", transactionToApprove.CrCharge);
                    command.Parameters.AddWithValue("@AuthenticationCode", transactionToApprove.AuthenticationCode);
                    command.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                    // Each value is two-digit year, month, day, 24-hour hour, minutes, seconds and
                    // milliseconds, 15 characters in all; DateTime.Now is read twice, so the two
                    // stamps can differ by a tick.
                    string dateCreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                    string dateTreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                    command.Parameters.AddWithValue("@TimeStampCreated", dateCreated);
                    command.Parameters.AddWithValue("@TimeStampTreated", dateTreated);
                    command.Parameters.AddWithValue("@ReferenceNo", transactionToApprove.ReferenceNo);
                    command.Parameters.AddWithValue("@ErrCode", transactionToApprove.ErrCode);
                    // A null or empty ErrDesc, and likewise Comments, is stored as SQL NULL rather
                    // than as an empty string; ErrCode is passed as given.
                    if (string.IsNullOrEmpty(transactionToApprove.ErrDesc))
                    {
                        command.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                    }
                    else
                    {
                        command.Parameters.AddWithValue("@ErrDesc", transactionToApprove.ErrDesc);
                    }
                    if (string.IsNullOrEmpty(transactionToApprove.Comments))
                    {
                        command.Parameters.AddWithValue("@Comments", DBNull.Value);
                    }
                    else
                    {
                        command.Parameters.AddWithValue("@Comments", transactionToApprove.Comments);
                    }
               
                    // Exactly one inserted row counts as success; any other count sets isError, so
                    // neither balance update runs.
                    int numRowsAffected = command.ExecuteNonQuery();
                    if (numRowsAffected != 1)
                    {
                        isError = true;
                    }



                    if (!isError)
                    {
                        // Adds Amount to every SysAccounts row whose BankId equals SenderBankID,
                        // and the OUTPUT clause returns each new balance, so a reader is needed
                        // instead of ExecuteNonQuery. With a balance of 1000 and an Amount of 250,
                        // the reader returns 1250. No matching row means no result row, which sets
                        // isError.
                        command.CommandText = @"update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where BankId=@BankId";
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                        command.Parameters.AddWithValue("@BankId", transactionToApprove.SenderBankID);
                        // DateChanged uses the same 15-character timestamp format as the
                        // Transactions row.
                        command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                        // Each reader is closed in both branches before the command is reused,
                        // because by default a connection allows only one open reader at a time.
                        SqlDataReader myReader2 = command.ExecuteReader();

                        if (!myReader2.HasRows)
                        {
                            isError = true;
                            myReader2.Close();
                        }
                        else
                        {
                            // Only the first returned balance is read into the log line, even if
                            // several rows shared the BankId.
                            myReader2.Read();
                            balanceLog = balanceLog + "/" + BankName + ", Credit: " + transactionToApprove.Amount + ", Balance:" + myReader2[0];
                            myReader2.Close();
                        }
                    }



                    if (!isError)
                    {
                        // Subtracts Amount from the pool row matched by both IXRIRIODescription
                        // and IXRIRIOAccountNo; with a pool balance of 5000 and an Amount of 250,
                        // the returned and logged balance is 4750. If nothing matches, there is no
                        // result row and the transaction is rolled back.
                        command.CommandText = @"update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                        command.Parameters.AddWithValue("@Description", IXRIRIODescription);
                        command.Parameters.AddWithValue("@AccountNo", IXRIRIOAccountNo);
                        command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                        SqlDataReader myReader = command.ExecuteReader();

                        if (!myReader.HasRows)
                        {
                            isError = true;
                            myReader.Close();
                        }
                        else
                        {
                            myReader.Read();
                            balanceLog = balanceLog + "/" + "IXRIRIO Account" + ", Debit: " + transactionToApprove.Amount + ", Balance:" + myReader[0];
                            myReader.Close();
                        }
                    }


                    // The commit is reached only when the insert and both updates each changed a
                    // row; the connection is closed right after, so the finally finds it already
                    // closed.
                    if (!isError)
                    {
                        SqlTran.Commit();
                        connection.Close();
                        if (isTrace)
                        {
                            Log("approveIxririoToGLSingleLeg", "DBConnection", "Closed", DateTime.Now);
                            Log("approveIxririoToGLSingleLeg", "LOG BALANCE", balanceLog, DateTime.Now);
                        }
                        result = "success";
                    }
                    else
                    {
                        // Rollback undoes the insert and any balance update already applied. The
                        // "Wrong Number Of RowsAffected" text is used whichever of the three steps
                        // failed, including an update that matched no row.
                        SqlTran.Rollback();
                        Log("approveIxririoToGLSingleLeg", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToApprove.TranSimID, "Wrong Number Of RowsAffected", DateTime.Now);
                        //SEND NOTIFICATION
                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back during transaction approval";
                        mn.body = "Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type;
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;
                        string notificationResult = pushBOModuleNotification(mn);
                        // "false" is matched after lower-casing and trimming, "error" only after
                        // lower-casing; any other reply is logged as NOTIFIED.
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("approveIxririoToGLSingleLeg", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveIxririoToGLSingleLeg", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        result = "error";
                    }
                }
                catch (Exception ex2)
                {
                    // Any exception thrown inside the transaction lands here and is answered with
                    // a rollback and then a close; if the rollback or anything after it throws,
                    // the nested catch takes over.
                    try
                    {
                        SqlTran.Rollback();
                        connection.Close();
                        Log("approveIxririoToGLSingleLeg", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToApprove.TranSimID, "Exception Message : " + ex2.Message, DateTime.Now);
                        //SEND NOTIFICATION
                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back during transaction approval";
                        mn.body = "Exception occurred during transaction approval: " + ex2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type;
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;
                        string notificationResult = pushBOModuleNotification(mn);
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("approveIxririoToGLSingleLeg", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval: " + ex2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveIxririoToGLSingleLeg", "ERROR", "NOTIFIED => Exception occurred during transaction approval: " + ex2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        result = "error";
                    }
                    catch (Exception ex3)
                    {
                        // Reached when the recovery path itself fails; the connection is closed
                        // without another rollback attempt, and the notification carries that
                        // second exception's message.
                        connection.Close();
                        Log("approveIxririoToGLSingleLeg", "ERROR-Could Not Roll Back Transaction, TranSimID Number : " + transactionToApprove.TranSimID, "Exception Message : " + ex3.Message, DateTime.Now);
                        //SEND NOTIFICATION
                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Exception in Transaction Roll Back during transaction approval";
                        mn.body = "Exception occurred during transaction approval rollback : " + ex3.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type;
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;
                        string notificationResult = pushBOModuleNotification(mn);
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("approveIxririoToGLSingleLeg", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval rollback : " + ex3.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveIxririoToGLSingleLeg", "ERROR", "NOTIFIED => Exception occurred during transaction approval rollback : " + ex3.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        result = "error";
                    }
                }

                // Both inner outcomes, and both catch paths, arrive here with result set to
                // "success" or "error".
                Log("approveIxririoToGLSingleLeg", "END", "Update Status : " + result, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                // Handles failures before the inner try, such as a bad Type or bank lookup, a
                // failed Open or BeginTransaction; these are logged but send no notification.
                Log("approveIxririoToGLSingleLeg", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Closes the connection if an exception left it open, for example one thrown after
                // Open but before the inner try.
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Returns the rows from GetJCCTransactionsFL for the given date strings, passed unchanged.
        /// It returns an empty list when there are none and null on any exception, so callers must
        /// tell null apart from empty.
        /// </summary>
        public List<Transaction> getJCCTransactionsFL(string dateFrom, string dateTo)
        {
            Transaction item = null;
            List<Transaction> items = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                Log("getJCCTransactionsFL", "START", "dateFrom : " + dateFrom + ", dateTo : " + dateTo, DateTime.Now);
              
                connection = new SqlConnection(conString);
                // The command is created on its own and then bound to the connection, unlike the
                // approval method, which uses CreateCommand.
                command = new SqlCommand();
                 items = new List<Transaction>();
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getJCCTransactionsFL", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                // The parameter names @DateFrom and @DateTo must match the stored procedure's
                // declared parameters, or execution throws and the method returns null.
                command.CommandText = "GetJCCTransactionsFL";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Clear();
                command.Parameters.AddWithValue("@DateFrom", dateFrom);
                command.Parameters.AddWithValue("@DateTo", dateTo);
               
                rs = command.ExecuteReader();

                if (rs.HasRows)
                {
                    while (rs.Read())
                    {
                        item = new Transaction();
                        // Columns with a DBNull check map NULL to 0 or "". Those read without one,
                        // such as TranSimID, ReceiverID, MerchantUserID and the amount, rate and
                        // charge columns, throw on NULL because DBNull's string is "". One such
                        // row ends the whole call with null.
                        item.ID = (rs["ID"] == DBNull.Value ? 0 : int.Parse(rs["ID"].ToString()));
                        // ID, TranID and SenderID are parsed as int, so a stored value beyond the
                        // int range throws OverflowException and the method returns null.
                        item.TranID = (rs["TranID"] == DBNull.Value ? 0 : int.Parse(rs["TranID"].ToString()));
                        item.TranSimID = long.Parse(rs["TranSimID"].ToString());
                        item.Type = (rs["Type"] == DBNull.Value ? "" : rs["Type"].ToString());
                        item.Status = (rs["Status"] == DBNull.Value ? "" : rs["Status"].ToString());
                        item.SenderID = (rs["SenderID"] == DBNull.Value ? 0 : int.Parse(rs["SenderID"].ToString()));
                        item.ReceiverID = long.Parse(rs["ReceiverID"].ToString());
                        item.MerchantUserID = long.Parse(rs["MerchantUserID"].ToString());

                        item.SenderName = (rs["SenderName"] == DBNull.Value ? "" : rs["SenderName"].ToString());
                        item.ReceiverName = (rs["ReceiverName"] == DBNull.Value ? "" : rs["ReceiverName"].ToString());
                        item.SenderAccount = (rs["SenderAccount"] == DBNull.Value ? "" : rs["SenderAccount"].ToString());
                        item.ReceiverAccount = (rs["ReceiverAccount"] == DBNull.Value ? "" : rs["ReceiverAccount"].ToString());
                        item.SenderPhone = (rs["SenderPhone"] == DBNull.Value ? "" : rs["SenderPhone"].ToString());
                        item.ReceiverPhone = (rs["ReceiverPhone"] == DBNull.Value ? "" : rs["ReceiverPhone"].ToString());

                        item.SenderLocation = (rs["SenderLocation"] == DBNull.Value ? "" : rs["SenderLocation"].ToString());
                        item.ReceiverLocation = (rs["ReceiverLocation"] == DBNull.Value ? "" : rs["ReceiverLocation"].ToString());
                        // Bank IDs are kept as strings, which is the same form used to index the
                        // bank name and account lookups in the approval method.
                        item.SenderBankID = (rs["SenderBankID"] == DBNull.Value ? "" : rs["SenderBankID"].ToString());
                        item.ReceiverBankID = (rs["ReceiverBankID"] == DBNull.Value ? "" : rs["ReceiverBankID"].ToString());
                        item.Amount = decimal.Parse(rs["Amount"].ToString());
                        item.Tips = decimal.Parse(rs["Tips"].ToString());
                        item.Currency = (rs["Currency"] == DBNull.Value ? "" : rs["Currency"].ToString());
                        item.DrCurrency = (rs["DrCurrency"] == DBNull.Value ? "" : rs["DrCurrency"].ToString());
                        item.CrCurrency = (rs["CrCurrency"] == DBNull.Value ? "" : rs["CrCurrency"].ToString());
                        item.DrAmount = decimal.Parse(rs["DrAmount"].ToString());
                        item.CrAmount = decimal.Parse(rs["CrAmount"].ToString());
                        item.Rate = decimal.Parse(rs["Rate"].ToString());
                        item.CrossRate = decimal.Parse(rs["CrossRate"].ToString());
                        item.DrCharge = decimal.Parse(rs["DrCharge"].ToString());
                        item.CrCharge = decimal.Parse(rs["CrCharge"].ToString());
                        item.AuthenticationCode = (rs["AuthenticationCode"] == DBNull.Value ? "" : rs["AuthenticationCode"].ToString());

                        item.ChannelID = (rs["ChannelID"] == DBNull.Value ? 0 : int.Parse(rs["ChannelID"].ToString()));
                        // A NULL or empty timestamp becomes DateTime.MinValue. Any other value
                        // must be exactly the 15-character yyMMddHHmmssfff form written by the
                        // approval method; otherwise ParseExact throws and the whole list is lost.
                        item.TimeStampCreated = (rs["TimeStampCreated"] == DBNull.Value ? DateTime.MinValue : rs["TimeStampCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rs["TimeStampCreated"].ToString(), "yyMMddHHmmssfff", null));
                        item.TimeStampTreated = (rs["TimeStampTreated"] == DBNull.Value ? DateTime.MinValue : rs["TimeStampTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rs["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null));
                        item.ReferenceNo = (rs["ReferenceNo"] == DBNull.Value ? "" : rs["ReferenceNo"].ToString());

                        item.ErrCode = (rs["ErrCode"] == DBNull.Value ? 0 : int.Parse(rs["ErrCode"].ToString()));
                        item.ErrDesc = (rs["ErrDesc"] == DBNull.Value ? "" : rs["ErrDesc"].ToString());
                        item.Comments = (rs["Comments"] == DBNull.Value ? "" : rs["Comments"].ToString());
                        // Holds the integer written from the isReconciled enum, so rows inserted
                        // by the approval method read back as the value of isReconciled.YES.
                        item.isReconciled = (rs["isReconciled"] == DBNull.Value ? 0 : int.Parse(rs["isReconciled"].ToString()));
                        // The approval insert writes no such column, so this comes only from the
                        // procedure's result set; if the column is absent, the reader's name
                        // indexer throws and the method returns null.
                        item.ReasonForTransfer = (rs["ReasonForTransfer"] == DBNull.Value ? "" : rs["ReasonForTransfer"].ToString());
                        items.Add(item);
                    }
                }

                // Closed before the END log; the finally's close then finds nothing to do on this
                // path.
                connection.Close();
                if (isTrace)
                {
                    Log("getJCCTransactionsFL", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getJCCTransactionsFL", "END", "List size : " + items.Count, DateTime.Now);
                return items;
            }
            catch (Exception ex)
            {
                Log("getJCCTransactionsFL", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // Null here, as opposed to an empty list, is the only sign of a database, mapping
                // or parse failure.
                return null;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Same open, execute and map pattern as the method above, using GetJCCTempTransactions;
        /// here every column has a NULL check, so only a malformed numeric value, a missing column
        /// or a database error makes it return null.
        /// </summary>
        public List<JCCTempTransaction> getJCCTempTransactions(string dateFrom, string dateTo)
        {
            JCCTempTransaction item = null;
            List<JCCTempTransaction> items = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                Log("getJCCTempTransactions", "START", "dateFrom : " + dateFrom + ", dateTo : " + dateTo, DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();
                items = new List<JCCTempTransaction>();
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getJCCTempTransactions", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = "GetJCCTempTransactions";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Clear();
                command.Parameters.AddWithValue("@DateFrom", dateFrom);
                command.Parameters.AddWithValue("@DateTo", dateTo);

                rs = command.ExecuteReader();

                if (rs.HasRows)
                {
                    while (rs.Read())
                    {
                        item = new JCCTempTransaction();
                        item.ID = (rs["ID"] == DBNull.Value ? 0 : int.Parse(rs["ID"].ToString()));
                        item.CardNumber = (rs["CardNumber"] == DBNull.Value ? "" : rs["CardNumber"].ToString());
                        item.Mnemonic = (rs["Mnemonic"] == DBNull.Value ? "" : rs["Mnemonic"].ToString());
                        // MSC, NetAmount and TransAmount become 0 when NULL; non-null values must
                        // parse as decimals.
                        item.MSC = (rs["MSC"] == DBNull.Value ? 0 : decimal.Parse(rs["MSC"].ToString()));
                        item.NetAmount = (rs["NetAmount"] == DBNull.Value ? 0 : decimal.Parse(rs["NetAmount"].ToString()));
                        item.Status = (rs["Status"] == DBNull.Value ? "" : rs["Status"].ToString());
                        item.TransAmount = (rs["TransAmount"] == DBNull.Value ? 0 : decimal.Parse(rs["TransAmount"].ToString()));
                        // TransDate is kept as the raw string from the procedure, with no date
                        // parsing, so its format is whatever the database returns.
                        item.TransDate = (rs["TransDate"] == DBNull.Value ? "" : rs["TransDate"].ToString());
                        items.Add(item);
                    }
                }

                connection.Close();
                if (isTrace)
                {
                    Log("getJCCTempTransactions", "DBConnection", "Closed", DateTime.Now);
                }
                // The logged size is 0 when the procedure returned no rows, and the empty list is
                // still returned.
                Log("getJCCTempTransactions", "END", "List size : " + items.Count, DateTime.Now);
                return items;
            }
            catch (Exception ex)
            {
                Log("getJCCTempTransactions", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }
    }
}
