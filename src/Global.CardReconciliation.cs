/*
 * Posts card-payment settlements to a SQL Server ledger and keeps related bookkeeping tables
 * current. reconcileJCCTransaction does the most work. Inside one database transaction it marks a
 * staging row reconciled, writes a second-leg Transactions row linked to the first leg by
 * TranSimID, and moves balances across three SysAccounts rows. It commits only when every
 * statement touched the expected rows; otherwise it rolls back and pushes a back-office
 * notification. The other methods each open their own connection for one statement: a batch status
 * update on the staging table, a payment-summary insert, advancing the reconciliation window in
 * JCCPay_Config, and summing earlier cash-outs against a wallet limit. Each method logs START at
 * entry, catches exceptions and returns "error", and closes the connection in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Data;
using ReconciliationService.Model;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Returns "success" only after all five statements (staging update, insert and three
        /// balance updates) succeed and the transaction commits, and "error" otherwise.
        /// jccTempTransaction.ID must match exactly one staging row. jccTempTransaction.MSC is the
        /// charge split off the first-leg amount.
        /// </summary>
        public string reconcileJCCTransaction(Transaction jccFirstLegTransaction, JCCTempTransaction jccTempTransaction)
        {
            // These are declared outside the try blocks so the catch handlers and the finally
            // block can reach them, including the null check on conn.
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlTransaction cmdTrans = null;
            // Set when a statement reports an unexpected row count. Each later step is skipped
            // once this is true, and its final value decides between commit and rollback.
            bool isError = false;
            string status = "";
            // Gathers one "/Account, Credit|Debit: amount, Balance: new balance" segment per
            // account update. It is written to the log only after a commit with tracing on.
            string balanceLog = "";
            try
            {
                this.Log("reconcileJCCTransaction", "START", "Parameters jccFirstLegTransaction: " + this.serializeToJSON(jccFirstLegTransaction) + ", jccTempTransaction :" + this.serializeToJSON(jccTempTransaction), DateTime.Now);
                conn = new SqlConnection(this.conString);
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (this.isTrace)
                {
                    this.Log("reconcileJCCTransaction", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd = conn.CreateCommand();
                // Every statement below runs through the single cmd bound to this transaction.
                // ADO.NET requires cmd.Transaction to be set while a local transaction is pending
                // on the connection; without it, executing the command throws
                // InvalidOperationException.
                cmdTrans = conn.BeginTransaction("reconcileJCCTransaction");
                cmd.Connection = conn;
                cmd.Transaction = cmdTrans;
                try
                {
                    //update jcc temp recon status to Reconciled                   
                    cmd.CommandText = "update JCC_Temp_Reconciliation set Status =@Status, DateModified=@DateModified where id =@id";
                    // The same command object is reused for each statement, so parameters are
                    // cleared each time; otherwise parameters from the previous statement would be
                    // sent again.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@Status", "RECONCILED");
                    // DateModified uses a four-digit year (17 characters). The Transactions
                    // timestamps and SysAccounts.DateChanged below use a two-digit year (15
                    // characters), so keep each column's own format when editing.
                    cmd.Parameters.AddWithValue("@DateModified", (DateTime.Now.ToString("yyyyMMddHHmmssfff")));
                    cmd.Parameters.AddWithValue("@id", jccTempTransaction.ID);

                    // Exactly one row must change. Zero means the id was not found and more than
                    // one means the id is duplicated; either case rolls back the whole
                    // reconciliation.
                    int updatedRows = cmd.ExecuteNonQuery();
                    if (updatedRows != 1)
                    {
                        isError = true;
                    }
                    if (isError == false)
                    {
                        // Records the second leg (IXRIRIOToGL) under the same TranSimID as the
                        // first-leg transaction, so both legs can be matched later.
                        cmd.CommandText = "INSERT INTO [dbo].[Transactions]\r\n           ([TranID]\r\n           ,[TranSimID]\r\n           ,[Type]\r\n           ,[Status]\r\n           ,[SenderID]\r\n           ,[ReceiverID]\r\n           ,[MerchantUserID]\r\n           ,[SenderName]\r\n           ,[ReceiverName]\r\n           ,[SenderAccount]\r\n           ,[ReceiverAccount]\r\n           ,[SenderPhone]\r\n           ,[ReceiverPhone]\r\n\r\n           ,[SenderLocation]\r\n           ,[ReceiverLocation]\r\n           ,[SenderBankID]\r\n           ,[ReceiverBankID]\r\n           ,[Amount]\r\n           ,[Tips]\r\n           ,[Currency]\r\n           ,[DrAmount]\r\n           ,[CrAmount]\r\n           ,[DrCurrency]\r\n           ,[CrCurrency]\r\n           ,[Rate]\r\n           ,[CrossRate]\r\n           ,[DrCharge]\r\n           ,[CrCharge]\r\n     \r\n           ,[AuthenticationCode]\r\n           ,[ChannelID]\r\n           ,[TimeStampCreated]\r\n           ,[TimeStampTreated]\r\n           ,[ReferenceNo]\r\n           ,[ErrCode]\r\n           ,[ErrDesc]\r\n           ,[Comments]\r\n     \r\n           ,[isReconciled]) \r\n\r\n     VALUES\r\n           (@TranID, \r\n           @TranSimID, \r\n           @Type, \r\n           @Status, \r\n           @SenderID, \r\n           @ReceiverID, \r\n           @MerchantUserID,\r\n           @SenderName, \r\n           @ReceiverName, \r\n           @SenderAccount, \r\n           @ReceiverAccount, \r\n           @SenderPhone, \r\n           @ReceiverPhone, \r\n\r\n           @SenderLocation, \r\n           @ReceiverLocation, \r\n           @SenderBankID, \r\n           @ReceiverBankID,\r\n           @Amount, \r\n           @Tips, \r\n           @Currency, \r\n           @DrAmount, \r\n           @CrAmount, \r\n           @DrCurrency,\r\n           @CrCurrency, \r\n           @Rate, \r\n           @CrossRate, \r\n           @DrCharge, \r\n           @CrCharge, \r\n   \r\n           @AuthenticationCode, \r\n           @ChannelID, \r\n           @TimeStampCreated, \r\n           @TimeStampTreated,\r\n           @ReferenceNo, \r\n           @ErrCode, \r\n           @ErrDesc, \r\n           @Comments, \r\n\r\n           @isReconciled) ";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@TranID", this.GetTranIDonSimulation());
                        cmd.Parameters.AddWithValue("@TranSimID", jccFirstLegTransaction.TranSimID);
                        cmd.Parameters.AddWithValue("@Status", transactionStatus.APPROVED.ToString());
                        // MerchantUserID, SenderID and ReceiverID are 0 here because both sides
                        // are system accounts, identified instead by the account numbers set just
                        // below.
                        cmd.Parameters.AddWithValue("@MerchantUserID", 0);
                        cmd.Parameters.AddWithValue("@Type", transactionTypes.IXRIRIOToGL.ToString());
                        string senderPayerName = "IXRIRIO Account";
                        string receiverPayerName = "JCC GL Account";

                        cmd.Parameters.AddWithValue("@SenderName", senderPayerName);
                        cmd.Parameters.AddWithValue("@ReceiverName", receiverPayerName);

                        cmd.Parameters.AddWithValue("@SenderAccount", this.IXRIRIOAccountNo);
                        cmd.Parameters.AddWithValue("@ReceiverAccount", this.JCCGLAccountNo);
                        cmd.Parameters.AddWithValue("@ReceiverID", 0);
                        cmd.Parameters.AddWithValue("@SenderID", 0);

                        cmd.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                        // The second leg is stored already flagged as reconciled.
                        cmd.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);


                        cmd.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                        cmd.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);

                        cmd.Parameters.AddWithValue("@Amount", jccFirstLegTransaction.Amount);
                        cmd.Parameters.AddWithValue("@Tips", jccFirstLegTransaction.Tips);
                        cmd.Parameters.AddWithValue("@Currency", jccFirstLegTransaction.Currency);
                        // DrAmount is the first-leg DrAmount less MSC, and DrCharge carries the
                        // MSC, so the two add back to the first-leg DrAmount. For example,
                        // first-leg DrAmount 100 and MSC 2 give DrAmount 98 and DrCharge 2. Amount
                        // and CrAmount are copied unchanged.
                        cmd.Parameters.AddWithValue("@DrAmount", jccFirstLegTransaction.DrAmount - jccTempTransaction.MSC);
                        cmd.Parameters.AddWithValue("@CrAmount", jccFirstLegTransaction.CrAmount);
                        cmd.Parameters.AddWithValue("@DrCurrency", jccFirstLegTransaction.DrCurrency);
                        cmd.Parameters.AddWithValue("@CrCurrency", jccFirstLegTransaction.CrCurrency);
                        cmd.Parameters.AddWithValue("@Rate", jccFirstLegTransaction.Rate);
                        cmd.Parameters.AddWithValue("@CrossRate", jccFirstLegTransaction.CrossRate);
                        cmd.Parameters.AddWithValue("@DrCharge", jccTempTransaction.MSC);
                        cmd.Parameters.AddWithValue("@CrCharge", jccFirstLegTransaction.CrCharge);
                        cmd.Parameters.AddWithValue("@AuthenticationCode", jccFirstLegTransaction.AuthenticationCode);
                        cmd.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                        // These are two separate DateTime.Now reads in the same 15-character
                        // format, so the created and treated stamps can differ by a few
                        // milliseconds.
                        string timestamp = DateTime.Now.ToString("yyMMddHHmmssfff");
                        string timestampTreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                        cmd.Parameters.AddWithValue("@TimeStampCreated", timestamp);
                        cmd.Parameters.AddWithValue("@TimeStampTreated", timestampTreated);
                        cmd.Parameters.AddWithValue("@ReferenceNo", jccFirstLegTransaction.ReferenceNo);
                        cmd.Parameters.AddWithValue("@ErrCode", jccFirstLegTransaction.ErrCode);
                        // An empty ErrDesc or Comments is stored as NULL rather than as an empty
                        // string; ErrCode is passed through as it is.
                        if (String.IsNullOrEmpty(jccFirstLegTransaction.ErrDesc))
                        {
                            cmd.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@ErrDesc", jccFirstLegTransaction.ErrDesc);
                        }
                        if (String.IsNullOrEmpty(jccFirstLegTransaction.Comments))
                        {
                            cmd.Parameters.AddWithValue("@Comments", DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@Comments", jccFirstLegTransaction.Comments);
                        }
                        // The insert must report exactly one row before any balance moves;
                        // otherwise the steps below are skipped and everything is rolled back.
                        int insertedRows = cmd.ExecuteNonQuery();
                        if (insertedRows != 1)
                        {
                            isError = true;
                        }
                        if (isError == false)
                        {
                            // OUTPUT inserted.balance returns the new balance of each updated row,
                            // so the reader also serves as the row check: no row means no account
                            // matched both the description and the account number.
                            cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                            cmd.Parameters.Clear();
                            // The JCC GL account is credited with the full first-leg Amount; MSC
                            // is not subtracted.
                            cmd.Parameters.AddWithValue("@Balance", jccFirstLegTransaction.Amount);
                            cmd.Parameters.AddWithValue("@Description", this.JCCGLDescription);
                            cmd.Parameters.AddWithValue("@AccountNo", this.JCCGLAccountNo);
                            cmd.Parameters.AddWithValue("@DateChanged", (DateTime.Now.ToString("yyMMddHHmmssfff")));
                            // The reader is closed in both branches before cmd runs again. A
                            // connection without multiple active result sets allows only one open
                            // reader, so the next ExecuteReader would otherwise fail.
                            SqlDataReader jccGLReader = cmd.ExecuteReader();
                            if (!jccGLReader.HasRows)
                            {
                                isError = true;
                                jccGLReader.Close();
                            }
                            else
                            {
                                // Only the first returned row is read. If several rows matched,
                                // all of them were updated, but only the first new balance goes
                                // into balanceLog.
                                jccGLReader.Read();
                                balanceLog += "/JCC GL Account, Credit: " + jccFirstLegTransaction.Amount + ", Balance:" + jccGLReader[0];
                                jccGLReader.Close();
                            }
                            if (isError == false)
                            {
                                // IXRIRIO is debited with the net amount and Charges with the MSC,
                                // so the three postings sum to zero. For example, Amount 100 and
                                // MSC 2 give +100 on JCC GL, -98 on IXRIRIO and -2 on Charges.
                                cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                cmd.Parameters.Clear();
                                // The debit is Amount minus MSC. If MSC exceeds Amount, for
                                // example Amount 1 and MSC 2, the value is -1 and the subtraction
                                // raises the balance by 1.
                                cmd.Parameters.AddWithValue("@Balance", jccFirstLegTransaction.Amount - jccTempTransaction.MSC);
                                cmd.Parameters.AddWithValue("@Description", this.IXRIRIODescription);
                                cmd.Parameters.AddWithValue("@AccountNo", this.IXRIRIOAccountNo);
                                cmd.Parameters.AddWithValue("@DateChanged", (DateTime.Now.ToString("yyMMddHHmmssfff")));
                                SqlDataReader ixririoReader = cmd.ExecuteReader();
                                if (!ixririoReader.HasRows)
                                {
                                    isError = true;
                                    ixririoReader.Close();
                                }
                                else
                                {
                                    ixririoReader.Read();
                                    balanceLog += "/IXRIRIO Account, Debit: " + (jccFirstLegTransaction.Amount - jccTempTransaction.MSC) + ", Balance:" + ixririoReader[0];
                                    ixririoReader.Close();
                                }
                                if (isError == false)
                                {
                                    cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                    cmd.Parameters.Clear();
                                    // The Charges update runs even when MSC is 0. The account row
                                    // must still match, and DateChanged still changes while the
                                    // balance stays the same.
                                    cmd.Parameters.AddWithValue("@Balance", jccTempTransaction.MSC);
                                    cmd.Parameters.AddWithValue("@Description", this.ChargesDescription);
                                    cmd.Parameters.AddWithValue("@AccountNo", this.ChargesAccountNo);
                                    cmd.Parameters.AddWithValue("@DateChanged", (DateTime.Now.ToString("yyMMddHHmmssfff")));
                                    SqlDataReader sysCharges = cmd.ExecuteReader();
                                    if (!sysCharges.HasRows)
                                    {
                                        isError = true;
                                        sysCharges.Close();
                                    }
                                    else
                                    {
                                        sysCharges.Read();
                                        balanceLog += "/Charges Account, Debit: " + jccTempTransaction.MSC + ", Balance:" + sysCharges[0];
                                        sysCharges.Close();
                                    }
                                }
                            }
                        }
                    }
                    if (isError == false)
                    {
                        // Commit makes the staging status, the new Transactions row and all three
                        // balance changes durable together.
                        cmdTrans.Commit();
                        // The connection is closed before the trace entries are written, so the
                        // finally block finds it already closed on this path.
                        conn.Close();
                        if (this.isTrace)
                        {
                            this.Log("reconcileJCCTransaction", "DBConnection", "Closed", DateTime.Now);
                            this.Log("reconcileJCCTransaction", "LOG BALANCE", balanceLog, DateTime.Now);
                        }
                        status = "success";
                    }
                    else
                    {
                        // Rollback undoes every statement that ran, including the staging-row
                        // status change, so the staging row keeps its previous status. This path
                        // leaves the connection open for finally to close.
                        cmdTrans.Rollback();
                        this.Log("reconcileJCCTransaction", "ERROR-Transaction RollBack. TranSimID Number : " + jccFirstLegTransaction.TranSimID, "Wrong Number Of RowsAffected", DateTime.Now);
                        ModuleNotification modNotif = new ModuleNotification();
                        modNotif.subject = "Transaction Roll Back during jcc transaction approval";
                        modNotif.body = "Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + jccFirstLegTransaction.TranSimID + ", Transaction Type : " + jccFirstLegTransaction.Type;
                        modNotif.date = DateTime.Now;
                        modNotif.module_name = "RECONCILIATION";
                        modNotif.priority = 1;

                        // A failed notification is only logged; the method still returns "error".
                        string notifResp = this.pushBOModuleNotification(modNotif);

                        // The push counts as undelivered when the response, trimmed and
                        // lowercased, is "false", or when the lowercased response is "error". Any
                        // other text is logged as notified.
                        if (notifResp.ToLower().Trim().Equals("false") || notifResp.ToLower().Equals("error"))
                        {
                            this.Log("reconcileJCCTransaction", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + jccFirstLegTransaction.TranSimID + ", Transaction Type : " + jccFirstLegTransaction.Type, DateTime.Now);
                        }
                        else
                        {
                            this.Log("reconcileJCCTransaction", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + jccFirstLegTransaction.TranSimID + ", Transaction Type : " + jccFirstLegTransaction.Type, DateTime.Now);
                        }
                        status = "error";
                    }
                }
                catch (Exception ex)
                {
                    // The rollback is wrapped in its own try because it can throw, for example
                    // when the connection is already broken. That case goes to the inner handler
                    // below.
                    try
                    {
                        // Any exception thrown by the five statements or their readers lands here.
                        // Rolling back discards whatever parts had already run.
                        cmdTrans.Rollback();
                        conn.Close();
                        this.Log("reconcileJCCTransaction", "ERROR-Transaction RollBack. TranSimID Number : " + jccFirstLegTransaction.TranSimID, "Exception Message : " + ex.Message, DateTime.Now);
                        ModuleNotification modNotif = new ModuleNotification();
                        modNotif.subject = "Transaction Roll Back during transaction approval";
                        modNotif.body = "Exception occurred during transaction approval: " + ex.Message + ". TranSimID Number : " + jccFirstLegTransaction.TranSimID + ", Transaction Type : " + jccFirstLegTransaction.Type;
                        modNotif.date = DateTime.Now;
                        modNotif.module_name = "RECONCILIATION";
                        modNotif.priority = 1;
                        string notifResp = this.pushBOModuleNotification(modNotif);
                        if (notifResp.ToLower().Trim().Equals("false") || notifResp.ToLower().Equals("error"))
                        {
                            this.Log("reconcileJCCTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval: " + ex.Message + ". TranSimID Number : " + jccFirstLegTransaction.TranSimID + ", Transaction Type : " + jccFirstLegTransaction.Type, DateTime.Now);
                        }
                        else
                        {
                            this.Log("reconcileJCCTransaction", "ERROR", "NOTIFIED => Exception occurred during transaction approval: " + ex.Message + ". TranSimID Number : " + jccFirstLegTransaction.TranSimID + ", Transaction Type : " + jccFirstLegTransaction.Type, DateTime.Now);
                        }
                        status = "error";
                    }
                    catch (Exception ex2)
                    {
                        // The transaction state is unknown here. Closing a SqlConnection that has
                        // a pending local transaction makes the server roll that transaction back.
                        conn.Close();
                        this.Log("reconcileJCCTransaction", "ERROR-Could Not Roll Back Transaction, TranSimID Number : " + jccFirstLegTransaction.TranSimID, "Exception Message : " + ex2.Message, DateTime.Now);
                        ModuleNotification modNotif = new ModuleNotification();
                        modNotif.subject = "Exception in Transaction Roll Back during transaction approval";
                        modNotif.body = "Exception occurred during transaction approval rollback : " + ex2.Message + ". TranSimID Number : " + jccFirstLegTransaction.TranSimID + ", Transation Type : " + jccFirstLegTransaction.Type;
                        modNotif.date = DateTime.Now;
                        modNotif.module_name = "RECONCILIATION";
                        modNotif.priority = 1;
                        string notifResp = this.pushBOModuleNotification(modNotif);
                        if (notifResp.ToLower().Trim().Equals("false") || notifResp.ToLower().Equals("error"))
                        {
                            this.Log("reconcileJCCTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval rollback : " + ex2.Message + ". TranSimID Number : " + jccFirstLegTransaction.TranSimID + ", Transation Type : " + jccFirstLegTransaction.Type, DateTime.Now);
                        }
                        else
                        {
                            this.Log("reconcileJCCTransaction", "ERROR", "NOTIFIED => Exception occurred during transaction approval rollback : " + ex2.Message + ". TranSimID Number : " + jccFirstLegTransaction.TranSimID + ", Transation Type : " + jccFirstLegTransaction.Type, DateTime.Now);
                        }
                        status = "error";
                    }
                }
                // The END entry records "success" or "error" for both the row-count path and the
                // exception path.
                this.Log("reconcileJCCTransaction", "END", "Update Status : " + status, DateTime.Now);
                return status;
            }
            catch (Exception ex3)
            {
                // This catch takes failures before the transaction exists, such as Open or
                // BeginTransaction throwing, and anything thrown from inside the handlers above.
                this.Log("reconcileJCCTransaction", "ERROR", "Exception message : " + ex3.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Closes the connection on any path that left it open, such as the row-count
                // rollback path.
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sets one status on every staging row whose id appears in the comma-separated
        /// mismatchedIDs. Returns "True", "False" or "error".
        /// </summary>
        public string UpdateTempJCCStatus(string mismatchedIDs, string status)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                this.Log("UpdateTempJCCStatus", "START", "Parameters : mismatchedIDs :" + mismatchedIDs + ", status :" + status, DateTime.Now);
                conn = new SqlConnection(this.conString);
                cmd = new SqlCommand();
                // A null list is treated as empty. RemoveEmptyEntries drops blanks between commas,
                // so "4,,7," becomes ["4","7"]. Entries made only of spaces are kept and trimmed
                // later.
                string[] ids = (mismatchedIDs ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> idParams = new List<string>();
                for (int k = 0; k < ids.Length; k++)
                {
                    // Each id gets its own placeholder (@id0, @id1, ...), so the values go to SQL
                    // Server as parameters and are never joined into the SQL text.
                    idParams.Add("@id" + k);
                }
                string sql_command = "update JCC_Temp_Reconciliation set Status =@Status, DateModified=@DateModified where id in(" + string.Join(",", idParams) + ")";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (this.isTrace)
                {
                    this.Log("UpdateTempJCCStatus", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = sql_command;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Status", status);
                cmd.Parameters.AddWithValue("@DateModified", (DateTime.Now.ToString("yyyyMMddHHmmssfff")));
                for (int k = 0; k < ids.Length; k++)
                {
                    // Each id is passed as a trimmed string, for example " 7" as "7", and SQL
                    // Server converts it to the id column's type.
                    cmd.Parameters.AddWithValue("@id" + k, ids[k].Trim());
                }
                // When an id is listed twice, its row is updated only once. For example, "4,4"
                // changes 1 row while ids.Length is 2, so the result is "False".
                int ret = cmd.ExecuteNonQuery();
                conn.Close();
                // "True" only when every listed id changed a row; an id that does not exist
                // returns "False".
                string retVal = (ret == ids.Length).ToString();
                if (this.isTrace)
                {
                    this.Log("UpdateTempJCCStatus", "DBConnection", "Closed", DateTime.Now);
                }
                this.Log("UpdateTempJCCStatus", "END", "Update Status : " + retVal, DateTime.Now);
                return retVal;
            }
            catch (Exception ex)
            {
                this.Log("UpdateTempJCCStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Inserts one SysPayments row built from the caller's object and returns the new row id as
        /// a string, or "error".
        /// </summary>
        public string PushSysPayment(SysPayment sysPayment)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                this.Log("PushSysPayment", "START", this.serializeToJSON(sysPayment), DateTime.Now);
                conn = new SqlConnection(this.conString);
                cmd = new SqlCommand();
                // OUTPUT inserted.id returns the generated id as a one-column result, which
                // ExecuteScalar reads.
                string sql_command = "insert into SysPayments( CreditAccountName,CreditAccountNbr,DateCreated,DebitAccountName,DebitAccountNbr,Interval_From,Interval_To,MapToTrans,PaymentDate,PaymentDetails,Status,TotalAmount,TotalCharges,TranCharges_JSON,Type)  output inserted.id values ( @CreditAccountName,@CreditAccountNbr,@DateCreated,@DebitAccountName,@DebitAccountNbr,@Interval_From,@Interval_To,@MapToTrans,@PaymentDate,@PaymentDetails,@Status,@TotalAmount,@TotalCharges,@TranCharges_JSON,@Type)";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (this.isTrace)
                {
                    this.Log("PushSysPayment", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = sql_command;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@CreditAccountName", sysPayment.CreditAccountName);
                cmd.Parameters.AddWithValue("@CreditAccountNbr", sysPayment.CreditAccountNbr);
                // DateCreated is set here with a four-digit year; all other columns come from
                // sysPayment unchanged.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@DebitAccountName", sysPayment.DebitAccountName);
                cmd.Parameters.AddWithValue("@DebitAccountNbr", sysPayment.DebitAccountNbr);
                cmd.Parameters.AddWithValue("@Interval_From", sysPayment.Interval_From);
                cmd.Parameters.AddWithValue("@Interval_To", sysPayment.Interval_To);
                cmd.Parameters.AddWithValue("@MapToTrans", sysPayment.MapToTrans);
                cmd.Parameters.AddWithValue("@PaymentDate", sysPayment.PaymentDate);
                cmd.Parameters.AddWithValue("@PaymentDetails", sysPayment.PaymentDetails);
                cmd.Parameters.AddWithValue("@Status", sysPayment.Status);
                cmd.Parameters.AddWithValue("@TotalAmount", sysPayment.TotalAmount);
                cmd.Parameters.AddWithValue("@TotalCharges", sysPayment.TotalCharges);
                cmd.Parameters.AddWithValue("@TranCharges_JSON", sysPayment.TranCharges_JSON);
                cmd.Parameters.AddWithValue("@Type", sysPayment.Type);
                // The unboxing cast needs the returned id to be an Int32. Any other type throws
                // InvalidCastException, and no returned row gives a null that throws
                // NullReferenceException; both end in "error".
                int ret = (int)cmd.ExecuteScalar();
                conn.Close();
                // retVal goes only into the END log line; the caller receives the generated id
                // itself.
                string retVal = (ret >= 1).ToString();
                if (this.isTrace)
                {
                    this.Log("PushSysPayment", "DBConnection", "Closed", DateTime.Now);
                }
                this.Log("PushSysPayment", "END", "Payment added : " + retVal + ", GeneratedID : " + ret, DateTime.Now);
                return ret.ToString();
            }
            catch (Exception ex)
            {
                this.Log("PushSysPayment", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the reconciliation window forward for one acquirer, starting from the end of its
        /// previous window. Returns "True", "False" or "error".
        /// </summary>
        public string UpdateJCCConfig(JCCConfig jccConfig)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                this.Log("UpdateJCCConfig", "START", "Parameters : " + this.serializeToJSON(jccConfig), DateTime.Now);
                conn = new SqlConnection(this.conString);
                cmd = new SqlCommand();
                string sql_command = "update JCCPay_Config set LastRecDateFrom =@LastRecDateFrom, LastRecDateTo=@LastRecDateTo where AcquiererId=@AcquiererId";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (this.isTrace)
                {
                    this.Log("UpdateJCCConfig", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = sql_command;
                cmd.Parameters.Clear();
                // The new LastRecDateFrom is the day after the old LastRecDateTo, and the incoming
                // LastRecDateFrom is not read. LastRecDateTo must be exactly eight digits in
                // yyyyMMdd form; otherwise ParseExact throws FormatException and the method
                // returns "error".
                cmd.Parameters.AddWithValue("@LastRecDateFrom", DateTime.ParseExact(jccConfig.LastRecDateTo, "yyyyMMdd", null).AddDays(1.0).ToString("yyyyMMdd"));
                // The new LastRecDateTo is the old LastRecDateTo plus 1 + PaymentInterval days.
                // For example, with PaymentInterval 7, From lands 1 day and To lands 8 days after
                // the old To, so To is 7 days after From.
                cmd.Parameters.AddWithValue("@LastRecDateTo", DateTime.ParseExact(jccConfig.LastRecDateTo, "yyyyMMdd", null).AddDays(1 + jccConfig.PaymentInterval).ToString("yyyyMMdd"));
                cmd.Parameters.AddWithValue("@AcquiererId", jccConfig.AcquiererId);
                int ret = cmd.ExecuteNonQuery();
                conn.Close();
                // "True" only when exactly one config row matched AcquiererId.
                string retVal = (ret == 1).ToString();
                if (this.isTrace)
                {
                    this.Log("UpdateJCCConfig", "DBConnection", "Closed", DateTime.Now);
                }
                this.Log("UpdateJCCConfig", "END", "Update Config : " + retVal, DateTime.Now);
                return retVal;
            }
            catch (Exception ex)
            {
                this.Log("UpdateJCCConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Checks the wallet's approved cash-out total plus the new amount against
        /// MaxCashoutAmount. Returns an empty string when within the limit, a message when the
        /// limit is exceeded, and "error" on an exception.
        /// </summary>
        public string validateCashOut(Wallet wallet, decimal transactionAmount, long TranSimID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                // An empty string is the passing result; any non-empty text, including "error",
                // means the cash-out should not go ahead.
                string exceedingError = "";
                this.Log("validateCashOut", "START", "Parameters : wallet : " + this.serializeToJSON(wallet), DateTime.Now);
                conn = new SqlConnection(this.conString);
                cmd = new SqlCommand();
                string sql_command = "";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (this.isTrace)
                {
                    this.Log("validateCashOut", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // The wallet type is trimmed and lowercased before the check, so " Lite " takes
                // this branch. Every other type is checked against a rolling window instead, and a
                // null Type throws, giving "error".
                if (wallet.Type.Trim().ToLower().Equals("lite"))
                {
                    // A WalletToCash row counts if it has no partner row with the same TranSimID,
                    // or if its partner is an approved GLToIXRIRIO row. Both the row and any partner
                    // must be APPROVED.
                    sql_command = "select coalesce(sum(t1.amount),0) as sum from transactions t1 \r\n                            left join transactions t2 on t1.transimid=t2.transimid and t1.id<>t2.id\r\n                            where t1.type='WalletToCash' and (t2.type='GLToIXRIRIO'  or t2.type is null)\r\n                            and t1.status='APPROVED' and (t2.status='APPROVED' or t2.status is null)\r\n                            and t1.SenderID=@UserID";
                }
                else
                {
                    // This query applies the same join and status filters as the lite query, plus
                    // a time floor derived from TranSimID. The id is cast to text, and substring
                    // from 0 with length len-2 keeps its first len-3 characters. Separators are
                    // inserted at positions 7, 10, 13 and 16, the result is converted to datetime,
                    // one day is subtracted, and it is formatted back as yyMMddHHmmssfff.
                    // TimeStampCreated is then compared as text, which sorts by time because both
                    // sides are 15 characters wide. If the prefix does not convert, the query
                    // throws and the method returns "error".
                    sql_command = "select coalesce(sum(t1.amount),0)  as sum from transactions t1 \r\n                            left join transactions t2 on t1.transimid=t2.transimid and t1.id<>t2.id\r\n                            where t1.type='WalletToCash' and (t2.type='GLToIXRIRIO'  or t2.type is null)\r\n                            and t1.status='APPROVED' and (t2.status='APPROVED' or t2.status is null)\r\n                            and t1.SenderID=@UserID\r\n                            and t1.TimeStampCreated >  format(dateadd(day, -1,(convert(datetime,stuff(stuff(stuff(stuff(substring(cast(@TransimID1 as nvarchar(50)),0,len(cast(@TransimID2 as nvarchar(50)))-2),7,0,' '),10,0,':'),13,0,':'),16,0,'.')))),'yyMMddHHmmssfff') ";
                }
                cmd.CommandText = sql_command;
                cmd.Parameters.Clear();
                // TranSimID is bound twice because the window expression casts it twice: once for
                // the substring and once for its length.
                cmd.Parameters.AddWithValue("@UserID", wallet.UserID);
                cmd.Parameters.AddWithValue("@TranSimID1", TranSimID);
                cmd.Parameters.AddWithValue("@TranSimID2", TranSimID);
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // coalesce already turns "no matching rows" into 0; the DBNull test is a
                        // second guard before the sum is parsed to decimal.
                        decimal totalAmount = reader["sum"] == DBNull.Value ? decimal.Zero : decimal.Parse(reader["sum"].ToString());
                        if (wallet.Type.Trim().ToLower().Equals("lite"))
                        {
                            // The limit is inclusive: a total equal to MaxCashoutAmount passes.
                            // The amount of the pending transaction is added to the total
                            // before the comparison.
                            exceedingError = ((totalAmount + transactionAmount <= wallet.MaxCashoutAmount) ? "" : ("Lite Wallet-TotalCashoutAmounts : " + transactionAmount));
                        }
                        else
                        {
                            // Same inclusive check as the lite branch, against the rolling window.
                            // For example, with a prior total of 400 and MaxCashoutAmount 500, an
                            // amount of 100 passes (exactly 500), while 150 gives 550 and returns
                            // the message.
                            exceedingError = ((totalAmount + transactionAmount <= wallet.MaxCashoutAmount) ? "" : ("Upgraded Wallet-TotalCashoutAmounts since 24 hours: " + transactionAmount));
                        }
                    }
                }
                else
                {
                    exceedingError = "no records found, error";
                }
                conn.Close();
                if (this.isTrace)
                {
                    this.Log("validateCashOut", "DBConnection", "Closed", DateTime.Now);
                }
                this.Log("validateCashOut", "END", "Returned validity : " + exceedingError, DateTime.Now);
                return exceedingError;
            }
            catch (Exception ex)
            {
                this.Log("validateCashOut", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
    }
}
