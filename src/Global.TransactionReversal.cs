using ReconciliationService.Model;
using System;
using System.Data.SqlClient;
namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Returns "success" or "error". Callers get no exception, because every failure is logged
        /// and turned into "error".
        /// </summary>
        public string reverseTransaction(Transaction transactionToReverse)
        {
            SqlCommand con_Command = null;
            SqlConnection con = null;
            SqlTransaction T_action_D = null;

            bool newTransErr = false;
            string responseStatus = "";
            string logBalanceMsg = "";

            try
            {
                // The full transaction is serialized into the START log before any database work,
                // so the input is on record even if opening the connection fails.
                Log("reverseTransaction", "START", "Parameters : " + serializeToJSON(transactionToReverse), DateTime.Now);

                con = new SqlConnection(conString);

                // The connection is new here, so the state check cannot find it open. Opening
                // always happens in both branches below; tracing only adds the log line.
                if (con != null)
                {
                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                if (isTrace)
                {
                    Log("reverseTransaction", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                con_Command = con.CreateCommand();

                /* Start a local transaction. */
                T_action_D = con.BeginTransaction("ReverseTransaction");

                /* Must assign both transaction object and connection  to Command object for a pending 
                local transaction.*/
                con_Command.Connection = con;
                // Every command run on a connection with a pending local transaction must carry
                // that transaction, or ADO.NET throws.
                con_Command.Transaction = T_action_D;

                try
                {
                    //Insert new transaction
                    con_Command.CommandText = "INSERT INTO [dbo].[Transactions]\r\n           ([TranID]\r\n           ,[TranSimID]\r\n           ,[Type]\r\n           ,[Status]\r\n           ,[SenderID]\r\n           ,[ReceiverID]\r\n           ,[MerchantUserID]\r\n           ,[SenderName]\r\n           ,[ReceiverName]\r\n           ,[SenderAccount]\r\n           ,[ReceiverAccount]\r\n           ,[SenderPhone]\r\n           ,[ReceiverPhone]\r\n\r\n           ,[SenderLocation]\r\n           ,[ReceiverLocation]\r\n           ,[SenderBankID]\r\n           ,[ReceiverBankID]\r\n           ,[Amount]\r\n           ,[Tips]\r\n           ,[Currency]\r\n           ,[DrAmount]\r\n           ,[CrAmount]\r\n           ,[DrCurrency]\r\n           ,[CrCurrency]\r\n           ,[Rate]\r\n           ,[CrossRate]\r\n           ,[DrCharge]\r\n           ,[CrCharge]\r\n         \r\n           ,[AuthenticationCode]\r\n           ,[ChannelID]\r\n           ,[TimeStampCreated]\r\n           ,[TimeStampTreated]\r\n           ,[ReferenceNo]\r\n           ,[ErrCode]\r\n           ,[ErrDesc]\r\n           ,[Comments]\r\n\r\n           ,[isReconciled]) \r\n\r\n     VALUES\r\n           (@TranID, \r\n           @TranSimID, \r\n           @Type, \r\n           @Status, \r\n           @SenderID, \r\n           @ReceiverID, \r\n           @MerchantUserID,\r\n           @SenderName, \r\n           @ReceiverName, \r\n           @SenderAccount, \r\n           @ReceiverAccount, \r\n           @SenderPhone, \r\n           @ReceiverPhone, \r\n\r\n           @SenderLocation, \r\n           @ReceiverLocation, \r\n           @SenderBankID, \r\n           @ReceiverBankID,\r\n           @Amount, \r\n           @Tips, \r\n           @Currency, \r\n           @DrAmount, \r\n           @CrAmount, \r\n           @DrCurrency,\r\n           @CrCurrency, \r\n           @Rate, \r\n           @CrossRate, \r\n           @DrCharge, \r\n           @CrCharge, \r\n      \r\n           @AuthenticationCode, \r\n           @ChannelID, \r\n           @TimeStampCreated, \r\n           @TimeStampTreated,\r\n           @ReferenceNo, \r\n           @ErrCode, \r\n           @ErrDesc, \r\n           @Comments, \r\n     \r\n           @isReconciled) ";

                    //Clear collection of parameters
                    con_Command.Parameters.Clear();

                    // The reversal gets a fresh TranID but keeps the original TranSimID, which is
                    // how the reversed copy is tied to the source transaction in logs and
                    // notifications.
                    con_Command.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    con_Command.Parameters.AddWithValue("@TranSimID", transactionToReverse.TranSimID);
                    con_Command.Parameters.AddWithValue("@Type", transactionToReverse.Type);
                    // The type is copied unchanged and only the status marks the row as a
                    // reversal, so the switch below must still pick the ledger direction from the
                    // original type.
                    con_Command.Parameters.AddWithValue("@Status", Global.transactionStatus.REVERSED.ToString());
                    con_Command.Parameters.AddWithValue("@SenderID", transactionToReverse.SenderID);
                    con_Command.Parameters.AddWithValue("@ReceiverID", transactionToReverse.ReceiverID);
                    con_Command.Parameters.AddWithValue("@MerchantUserID", transactionToReverse.MerchantUserID);

                    con_Command.Parameters.AddWithValue("@SenderName", transactionToReverse.SenderName);
                    con_Command.Parameters.AddWithValue("@ReceiverName", transactionToReverse.ReceiverName);
                    con_Command.Parameters.AddWithValue("@SenderAccount", transactionToReverse.SenderAccount);
                    con_Command.Parameters.AddWithValue("@ReceiverAccount", transactionToReverse.ReceiverAccount);
                    con_Command.Parameters.AddWithValue("@SenderPhone", transactionToReverse.SenderPhone);
                    con_Command.Parameters.AddWithValue("@ReceiverPhone", transactionToReverse.ReceiverPhone);

                    con_Command.Parameters.AddWithValue("@SenderLocation", transactionToReverse.SenderLocation);
                    con_Command.Parameters.AddWithValue("@ReceiverLocation", transactionToReverse.ReceiverLocation);
                    con_Command.Parameters.AddWithValue("@SenderBankID", transactionToReverse.SenderBankID);
                    con_Command.Parameters.AddWithValue("@ReceiverBankID", transactionToReverse.ReceiverBankID);
                    con_Command.Parameters.AddWithValue("@Amount", transactionToReverse.Amount);
                    con_Command.Parameters.AddWithValue("@Tips", transactionToReverse.Tips);
                    con_Command.Parameters.AddWithValue("@Currency", transactionToReverse.Currency);
                    con_Command.Parameters.AddWithValue("@DrAmount", transactionToReverse.DrAmount);
                    con_Command.Parameters.AddWithValue("@CrAmount", transactionToReverse.CrAmount);
                    con_Command.Parameters.AddWithValue("@DrCurrency", transactionToReverse.DrCurrency);
                    con_Command.Parameters.AddWithValue("@CrCurrency", transactionToReverse.CrCurrency);
                    con_Command.Parameters.AddWithValue("@Rate", transactionToReverse.Rate);
                    con_Command.Parameters.AddWithValue("@CrossRate", transactionToReverse.CrossRate);
                    con_Command.Parameters.AddWithValue("@DrCharge", transactionToReverse.DrCharge);
                    con_Command.Parameters.AddWithValue("@CrCharge", transactionToReverse.CrCharge);

                    con_Command.Parameters.AddWithValue("@AuthenticationCode", transactionToReverse.AuthenticationCode);
                    // The channel is fixed for every reversal, whatever channel the source
                    // transaction came from.
                    con_Command.Parameters.AddWithValue("@ChannelID", 6);

                    // The format yyMMddHHmmssfff gives 15 digits: two each for year, month, day,
                    // hour, minute and second, then three for milliseconds. Both stamps are read
                    // separately and can differ by a millisecond.
                    string dtCreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                    string dtTreated = DateTime.Now.ToString("yyMMddHHmmssfff");

                    con_Command.Parameters.AddWithValue("@TimeStampCreated", dtCreated);
                    con_Command.Parameters.AddWithValue("@TimeStampTreated", dtTreated);
                    // The reference is the 15-digit treated stamp followed by the value from
                    // GenRandomSerialNum(3), so two reversals in the same millisecond are told
                    // apart only by that suffix.
                    con_Command.Parameters.AddWithValue("@ReferenceNo", dtTreated + GenRandomSerialNum(3));
                    con_Command.Parameters.AddWithValue("@ErrCode", transactionToReverse.ErrCode);
                    con_Command.Parameters.AddWithValue("@ErrDesc", transactionToReverse.ErrDesc);

                    // An empty comment is stored as NULL rather than as an empty string.
                    if (string.IsNullOrEmpty(transactionToReverse.Comments))
                    {
                        con_Command.Parameters.AddWithValue("@Comments", DBNull.Value);
                    }
                    else
                    {
                        con_Command.Parameters.AddWithValue("@Comments", transactionToReverse.Comments);
                    }

                    // The copy is written already reconciled, so reconciliation does not pick it
                    // up again.
                    con_Command.Parameters.AddWithValue("@isReconciled", 1);

                    int rowsAffected = con_Command.ExecuteNonQuery();

                    // Exactly one inserted row is the only accepted result. Anything else skips
                    // the ledger updates and goes to rollback.
                    if (rowsAffected != 1)
                    {
                        newTransErr = true;
                    }

                    if (!newTransErr)
                    {

                        // Only these four type names get ledger postings, compared after trimming
                        // and upper-casing. Any other type falls through with newTransErr still
                        // false, so the reversed copy alone is committed and reported as success.
                        switch (transactionToReverse.Type.Trim().ToUpper())
                        {
                            case "WALLETTOCASH":
                            case "WALLETTOEXTERNAL":
                            case "WALLETTOPHONE":

                                //Debit gl account
                                con_Command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                con_Command.Parameters.Clear();
                                con_Command.Parameters.AddWithValue("@Balance", transactionToReverse.Amount);
                                con_Command.Parameters.AddWithValue("@Description", GLDescription);
                                con_Command.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                                con_Command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                // The OUTPUT clause returns the updated balance, so a missing row
                                // shows up as an empty reader rather than as a rows-affected
                                // count. No rows means the description and account number matched
                                // nothing, and the whole reversal is rolled back.
                                SqlDataReader rdr = con_Command.ExecuteReader();

                                if (!rdr.HasRows)
                                {
                                    newTransErr = true;
                                    rdr.Close();
                                }
                                else
                                {
                                    rdr.Read();
                                    logBalanceMsg += "/GL Account, Debit: " + transactionToReverse.Amount + ", Balance:" + rdr[0];
                                    // The reader must be closed before the command runs again,
                                    // because the connection allows only one open reader and the
                                    // next ExecuteReader would throw.
                                    rdr.Close();
                                }

                                if (!newTransErr)
                                {
                                    //Credit user account
                                    con_Command.CommandText = "update User_Balance set Rec_CrBalance =Rec_CrBalance + @Rec_CrBalance, DateChanged=@DateChanged output inserted.Rec_CrBalance where UserID=@UserID";
                                    con_Command.Parameters.Clear();
                                    con_Command.Parameters.AddWithValue("@userID", transactionToReverse.SenderID);
                                    con_Command.Parameters.AddWithValue("@Rec_CrBalance", transactionToReverse.Amount);
                                    con_Command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    // If no User_Balance row exists for the sender, the GL update
                                    // above is undone by the rollback, because both statements
                                    // share the transaction.
                                    SqlDataReader rdr2 = con_Command.ExecuteReader();

                                    if (!rdr2.HasRows)
                                    {
                                        newTransErr = true;
                                        rdr2.Close();
                                    }
                                    else
                                    {
                                        rdr2.Read();
                                        logBalanceMsg += "/User " + transactionToReverse.SenderID + ", Credit: " + transactionToReverse.Amount + ", Rec_CrBalance:" + rdr2[0];
                                        rdr2.Close();
                                    }
                                }

                                break;

                            case "ACCOUNTTOWALLET":

                                //Credit gl account
                                con_Command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                con_Command.Parameters.Clear();
                                con_Command.Parameters.AddWithValue("@Balance", transactionToReverse.Amount);
                                con_Command.Parameters.AddWithValue("@Description", GLDescription);
                                con_Command.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                                con_Command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                SqlDataReader rdr3 = con_Command.ExecuteReader();

                                if (!rdr3.HasRows)
                                {
                                    newTransErr = true;
                                    rdr3.Close();
                                }
                                else
                                {
                                    rdr3.Read();
                                    logBalanceMsg += "/GL Account, Credit: " + transactionToReverse.Amount + ", Balance:" + rdr3[0];
                                    rdr3.Close();
                                }
                                if (!newTransErr)
                                {

                                    //Debit user account
                                    con_Command.CommandText = "update User_Balance set Rec_DrBalance =Rec_DrBalance + @Rec_DrBalance, DateChanged=@DateChanged output inserted.Rec_DrBalance where UserID=@UserID";
                                    con_Command.Parameters.Clear();
                                    con_Command.Parameters.AddWithValue("@userID", transactionToReverse.ReceiverID);
                                    con_Command.Parameters.AddWithValue("@Rec_DrBalance", transactionToReverse.Amount);
                                    con_Command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    SqlDataReader rdr4 = con_Command.ExecuteReader();

                                    if (!rdr4.HasRows)
                                    {
                                        newTransErr = true;
                                        rdr4.Close();
                                    }
                                    else
                                    {
                                        rdr4.Read();
                                        logBalanceMsg += "/User " + transactionToReverse.ReceiverID + ", Debit: " + transactionToReverse.Amount + ", Rec_DrBalance:" + rdr4[0];
                                        rdr4.Close();
                                    }
                                }
                                break;
                        }
                    }

                    //If all is well, commit new transaction
                    if (!newTransErr)
                    {
                        T_action_D.Commit();
                        con.Close();
                        if (isTrace)
                        {
                            Log("reverseTransaction", "DBConnection", "Closed", DateTime.Now);
                            Log("reverseTransaction", "LOG BALANCE", logBalanceMsg, DateTime.Now);
                        }
                        responseStatus = "success";
                    }
                    else
                    {
                        //Handle errors by rollback new transaction
                        T_action_D.Rollback();
                        Log("reverseTransaction", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToReverse.TranSimID, "Wrong Number Of RowsAffected", DateTime.Now);

                        //Send notification to Back Office Service
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back during transaction reversal";
                        notification.body = "Wrong Number Of RowsAffected during transaction reversal . TransimId Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;

                        string respString_ = pushBOModuleNotification(notification);
                        // The trimmed form is compared with "false", but "error" is compared
                        // untrimmed. Any other reply counts as notified.
                        if (respString_.ToLower().Trim().Equals("false") || respString_.ToLower().Equals("error"))
                        {
                            Log("reverseTransaction", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during transaction reversal . TransimId Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseTransaction", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during transaction reversal . TransimId Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type, DateTime.Now);
                        }

                        responseStatus = "error";
                    }
                }
                catch (Exception ex1)
                {
                    // Rollback can itself throw, for example when the connection has already
                    // dropped. The nested handler still closes the connection, logs the error and
                    // alerts back office, so the method returns "error" instead of throwing.
                    try
                    {
                        /* Rollback Transaction process on any type of error */
                        T_action_D.Rollback();
                        con.Close();
                        Log("reverseTransaction", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToReverse.TranSimID, "Exception Message : " + ex1.Message, DateTime.Now);

                        //Send notification to Back Office Service
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back during transaction reversal";
                        notification.body = "Exception occurred during transaction reversal: " + ex1.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;

                        string respString_ = pushBOModuleNotification(notification);
                        if (respString_.ToLower().Trim().Equals("false") || respString_.ToLower().Equals("error"))
                        {
                            Log("reverseTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during transaction reversal: " + ex1.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseTransaction", "ERROR", "NOTIFIED => Exception occurred during transaction reversal: " + ex1.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transaction Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        responseStatus = "error";
                    }
                    catch (Exception ex2)
                    {
                        // Closing an open connection with a pending transaction rolls it back on
                        // the server side, which covers the case where the explicit rollback
                        // failed.
                        con.Close();
                        Log("reverseTransaction", "ERROR-Could Not Roll Back Transaction, TranSimID Number : " + transactionToReverse.TranSimID, "Exception Message : " + ex2.Message, DateTime.Now);
                        //Send notification to Back Office Service
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Exception in Transaction Roll Back during transaction reversal";
                        notification.body = "Exception occurred during transaction reversal rollback : " + ex2.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transation Type : " + transactionToReverse.Type;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;

                        string respString_ = pushBOModuleNotification(notification);
                        if (respString_.ToLower().Trim().Equals("false") || respString_.ToLower().Equals("error"))
                        {
                            Log("reverseTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during transaction reversal rollback : " + ex2.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transation Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseTransaction", "ERROR", "NOTIFIED => Exception occurred during transaction reversal rollback : " + ex2.Message + ". TranSimID Number : " + transactionToReverse.TranSimID + ", Transation Type : " + transactionToReverse.Type, DateTime.Now);
                        }
                        responseStatus = "error";
                    }
                }

                // The END line is written only on the inner paths. Failures while opening the
                // connection or starting the transaction skip it and are logged by the outer
                // handler instead.
                Log("reverseTransaction", "END", "Update Status : " + responseStatus, DateTime.Now);
                return responseStatus;
            }
            catch (Exception ex)
            {
                Log("reverseTransaction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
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
