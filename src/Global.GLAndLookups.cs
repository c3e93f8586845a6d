/*
 * Runs the database steps of the partial Global class for general-ledger balances, user lookups
 * and transaction checks. Each method opens its own SqlConnection from conString, runs
 * parameterized SQL and closes the connection again in a finally block. Failures are not thrown:
 * methods log through Log and return "error" (or an "error" key) instead. updateGLBalance is the
 * only method that writes more than one statement, and it does so inside a single SqlTransaction.
 * On rollback it pushes a back-office notification. isTrace only adds extra "DBConnection" and
 * balance log lines; it never changes what SQL runs or what is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ReconciliationService.Model;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using AESEncryptDecrypt;

namespace ReconciliationService
{
    public partial class Global 
    {
        #region updateGLBalance
        /// <summary>
        /// Adds amount to, or subtracts it from, one SysAccounts balance and writes a
        /// GL_TranHistory row in the same transaction. Returns "true" on commit and "error" on
        /// rollback or exception. The target row depends on the inputs. With an empty bankId,
        /// transferType "jccdebit" debits the JCC GL row, "credit" credits the GL row, and any
        /// other value debits the GL row. With a bankId, the row is matched by bankid. Example:
        /// amount 50, transferType " Credit ", bankId "" runs Balance = Balance + 50 on the row
        /// matching GLDescription and GLAccountNo.
        /// </summary>
        public string updateGLBalance(decimal amount, string transferType, string tranSimID, string tranType, string tranStatus, string bankId = "")
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            // Set when the update matches no account or the history insert does not affect exactly
            // one row. It decides between commit and rollback below.
            bool roll = false;
            SqlTransaction trans = null;
            // Built from the post-update balance only when the update returns a row, and written
            // to the log only under isTrace after a commit.
            string logBalance = "";
            try
            {
                string returned = "";
                Log("updateGLBalance", "START", "Parameters : amount = " + amount+"transferType : "+transferType+"transimID : "+tranSimID+",TRANSTATUS : "+tranStatus, DateTime.Now);
                con = new SqlConnection(conString);
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
                #region Open Connection
                // Both branches open the connection; the trace branch only logs first.
                if (isTrace)
                {
                    Log("updateGLBalance", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                #endregion
                cmd = con.CreateCommand();
                // The update and the history insert share this transaction, so a balance is never
                // left changed without its history row once the code reaches commit or rollback.
                trans = con.BeginTransaction("UpdateGLBalance");
                cmd.Connection = con;
                // SqlClient requires every command on a connection with a pending local
                // transaction to carry that transaction, or execution throws.
                cmd.Transaction = trans;
                try
                {

                    // The default "" selects the GL account path. A null bankId throws here, and
                    // the catch below rolls back and returns "error".
                    if (bankId.Equals(""))
                    {
                        // Only the exact text "jccdebit" (after lower-casing and trimming) reaches
                        // the JCC row. Any other JCC-looking value falls into the else branch,
                        // where anything other than "credit" debits the GL row.
                        if(transferType.ToLower().Trim().Equals("jccdebit"))
                        {
                            // OUTPUT inserted.balance returns the balance after the change as a
                            // result row. The reader below therefore sees a row only if both
                            // Description and AccountNo matched.
                            cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Balance", amount);
                            cmd.Parameters.AddWithValue("@Description", JCCGLDescription);
                            cmd.Parameters.AddWithValue("@AccountNo", JCCGLAccountNo);
                            // DateChanged is a 15-character text stamp, from two-digit year down
                            // to milliseconds. GL_TranHistory below uses a four-digit year
                            // instead.
                            cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff")); 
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
                            cmd.Parameters.AddWithValue("@Balance", amount);
                            cmd.Parameters.AddWithValue("@Description", GLDescription);
                            cmd.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                            cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                        }
                    }
                    else
                    {
                        // In the bank path, "credit" adds and every other transferType subtracts.
                        // The row is chosen by bankid alone, so every row with that bankid is
                        // updated, but only the first output row is read for the log.
                        if (transferType.ToLower().Trim().Equals("credit"))
                        {
                            cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance + @Balance output inserted.balance where bankid =@BankId";
                        }
                        else
                        {
                            cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance = Balance - @Balance output inserted.balance where bankid =@BankId";
                        }
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@Balance", amount);
                        // Upper-cased so lower-case bank ids still match the stored key, here
                        // and in the BankNamesDB lookup of the log line further down.
                        cmd.Parameters.AddWithValue("@BankId", bankId.ToUpper());
                        cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    }
                    // ExecuteReader is used instead of ExecuteNonQuery so the OUTPUT balance can
                    // be read. An empty result means no account matched, which leads to rollback.
                    var reader = cmd.ExecuteReader();
                    if (!reader.HasRows)
                    {
                        roll = true;
                        // Without MARS a connection allows only one open reader, so the reader is
                        // closed in both branches before the insert runs on the same connection.
                        reader.Close();
                    }
                    else
                    {
                        reader.Read();
                        // The label is "/JCC GL Account" when transferType contains "jcc",
                        // otherwise "/GL Account"; with a bankId it comes from BankNamesDB.
                        // Example: bankId "", transferType "jccdebit", amount 10 gives "/JCC GL
                        // Account, jccdebit: 10, Balance:" plus the new balance. A bankId missing
                        // from BankNamesDB throws KeyNotFoundException after the update, and the
                        // catch rolls the update back.
                        logBalance = logBalance + (bankId.Equals("") ? (transferType.ToLower().Contains("jcc") ? "/JCC GL Account" : "/GL Account" ) : BankNamesDB[bankId.ToUpper()])+", "+transferType+": "+amount+", Balance:" + reader[0];
                        reader.Close();
                    }
                    // The history row is written only when the balance update found its account.
                    if (!roll)
                    {
                        cmd.CommandText = "Insert Into GL_TranHistory (TranSimID,TranType,TranStatus,Amount,TransferType,DateCreated) values (@TranSimID,@TranType,@TranStatus,@Amount,@TransferType,@DateCreated)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@TranSimID", tranSimID);
                        cmd.Parameters.AddWithValue("@TranType", tranType);
                        cmd.Parameters.AddWithValue("@TranStatus", tranStatus);
                        cmd.Parameters.AddWithValue("@Amount", amount);
                        cmd.Parameters.AddWithValue("@TransferType", transferType);
                        // A four-digit-year, 17-character stamp, unlike the 15-character
                        // DateChanged above.
                        cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                        int insertedRows = cmd.ExecuteNonQuery();
                        // Any count other than exactly one marks the transaction for rollback.
                        if (insertedRows != 1)
                        {
                            roll = true;
                        }
                    }
                    if (!roll)
                    {
                        // Committing before closing matters. Closing a connection with a pending
                        // transaction rolls that transaction back.
                        trans.Commit();
                        con.Close();
                        #region Trace
                        if (isTrace)
                        {
                            Log("updateGLBalance", "DBConnection", "Closed", DateTime.Now);
                            Log("updateGLBalance", "LOG BALANCE", logBalance, DateTime.Now);
                        }
                        #endregion
                        returned = "true";
                    }
                    else
                    {
                        // Both rollback causes, a missing account row and a wrong insert count,
                        // end here and are reported with the same "Wrong Number Of RowsAffected"
                        // text.
                        trans.Rollback();
                        Log("updateGLBalance", "ERROR-Transaction RollBack. TranSimID : " + tranSimID, "Wrong Number Of RowsAffected", DateTime.Now);
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-External AccountToWallet";
                        notification.body = "Wrong Number Of RowsAffected during update GL Balance sql transaction. TranSimID : " + tranSimID;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        // A result of "false" or "error" (case-insensitive) is logged as not
                        // notified. Any other value counts as notified. The method returns "error"
                        // either way.
                        string result = pushBOModuleNotification(notification);
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            Log("updateGLBalance", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during update GL Balance sql transaction. TranSimID : " + tranSimID, DateTime.Now);
                        }
                        else
                        {
                            Log("updateGLBalance", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during update GL Balance sql transaction. TranSimID : " + tranSimID, DateTime.Now);
                        }
                        returned = "error";
                    }
                }
                catch (Exception ex)
                {
                    // Catches exceptions from the update, the reader, the BankNamesDB lookup or
                    // the insert. trans is always set here because this try starts after
                    // BeginTransaction.
                    try
                    {
                        // If Rollback or anything after it in this block throws, the nested catch
                        // below closes the connection and sends a notification with a different
                        // subject.
                        trans.Rollback();
                        con.Close();
                        Log("updateGLBalance", "ERROR-Transaction RollBack. TranSimID : " + tranSimID, "Exception Message : " + ex.Message, DateTime.Now);
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-Update GLBalance";
                        notification.body = "Exception occurred during Update GLBalance sql transaction : " + ex.Message + ". TranSimID : " + tranSimID;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string result = pushBOModuleNotification(notification);
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            Log("updateGLBalance", "ERROR", "NOT NOTIFIED => Exception occurred during Update GLBalance sql transaction : " + ex.Message + ". TranSimID : " + tranSimID, DateTime.Now);
                        }
                        else
                        {
                            Log("updateGLBalance", "ERROR", "NOTIFIED => Exception occurred during Update GLBalance sql transaction : " + ex.Message + ". TranSimID : " + tranSimID, DateTime.Now);
                        }
                        // Only the notification subject and body differ between this path and the
                        // non-exception rollback; both return "error".
                        returned = "error";
                    }
                    catch (Exception ex2)
                    {
                        // Whether the transaction was undone is not checked here. Closing the
                        // connection rolls back any transaction still pending on it.
                        con.Close();
                        Log("updateGLBalance", "ERROR-Could Not Roll Back Transaction, TranSimID : " + tranSimID, "Exception Message : " + ex2.Message, DateTime.Now);
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back";
                        notification.body = "Exception occurred during update GL balance sql transaction-could not roll back transaction : " + ex2.Message + ". TranSimID : " + tranSimID;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string result = pushBOModuleNotification(notification);
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            Log("updateGLBalance", "ERROR", "NOT NOTIFIED => Exception occurred during update GL balance sql transaction-could not roll back transaction : " + ex2.Message + ". TranSimID : " + tranSimID, DateTime.Now);
                        }
                        else
                        {
                            Log("updateGLBalance", "ERROR", "NOTIFIED => Exception occurred during update GL balance sql transaction-could not roll back transaction : " + ex2.Message + ". TranSimID : " + tranSimID, DateTime.Now);
                        }
                        returned = "error";
                    }
                }
                #region END
                // Reached after commit, rollback or a handled exception, so the END log shows
                // "true" or "error".
                Log("updateGLBalance", "END", "Update Status : " + returned, DateTime.Now);
                #endregion
                return returned;
            }
            catch (Exception ex)
            {
                Log("updateGLBalance", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                #region close connection
                // Runs on every path. If an exception left the connection open with an uncommitted
                // transaction, this close also rolls that transaction back.
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
            }
        }
        #endregion

        #region getUserDetailsByAccountNumber
        /// <summary>
        /// Looks up a user by userNumber. Returns "UserID@#$%Fname Lname@#$%MobileNo", "" when
        /// nothing matches, and "error" on exception. With withoutDecrypt false, the account number
        /// is upper-cased and encrypted so it can be compared with the stored column. With true, it
        /// is passed unchanged and must already be in stored form. Example: UserID 12, Fname "Ann",
        /// Lname NULL gives "12@#$%Ann @#$%" followed by the stored MobileNo.
        /// </summary>
        public string getUserDetailsByAccountNumber(string userAccount, bool withoutDecrypt = false)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            AESEncDecryption AesEncDec = new AESEncDecryption();
            try
            {
                string returned = "";
                Log("getUserDetailsByAccountNumber", "START", "Parameters : userAccount : " + userAccount, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";
                cmd.Connection = con;
                #region close connection
                // The connection was just constructed and is Closed, so this close branch does not
                // run here.
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
                #region Open Connection
                if (isTrace)
                {
                    Log("getUserDetailsByAccountNumber", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                #endregion
                // Joins user_balance to user_master. If several rows match, the loop below
                // overwrites returned, so the last row read wins.
                query = "select * from user_balance b inner join user_master u on u.userid=b.userid where userNumber=@userNumber " ;
                cmd.CommandText = query;
                cmd.Parameters.Clear();
                // A null userAccount with withoutDecrypt false throws at ToUpper, and the method
                // returns "error". Unlike the mobile lookup, the value is not trimmed first.
                cmd.Parameters.AddWithValue("@userNumber", withoutDecrypt ? userAccount : AesEncDec.AesEncryptString(userAccount.ToUpper(), "<ACCOUNT_NUMBER_AES_KEY>"));
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // A NULL UserID becomes 0, and NULL names become "", which leaves a lone
                        // space between the separators. MobileNo is returned exactly as stored,
                        // without decryption.
                        returned = (reader["UserID"] == DBNull.Value ? 0 : int.Parse(reader["UserID"].ToString())) + "@#$%" + (reader["Fname"] == DBNull.Value ? "" : reader["Fname"].ToString()) + " " + (reader["Lname"] == DBNull.Value ? "" : reader["Lname"].ToString()) + "@#$%" + (reader["MobileNo"] == DBNull.Value ? "" : reader["MobileNo"].ToString());
                    }
                }
                // Closing the connection here also ends the open reader. The finally block then
                // sees a closed connection and does nothing.
                con.Close();
                if(isTrace)
                {
                    Log("getUserDetailsByAccountNumber", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getUserDetailsByAccountNumber", "END", "Returned details : " + returned, DateTime.Now);
                return returned;
            }
            catch (Exception ex)
            {
                Log("getUserDetailsByAccountNumber", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
            }
        }
        #endregion

        #region getUserDetailsByMobileNumber
        /// <summary>
        /// Looks up a user by mobile number, with the same "@#$%" format as
        /// getUserDetailsByAccountNumber. The third field here is userNumber instead of MobileNo.
        /// Returns "" when nothing matches and "error" on exception.
        /// </summary>
        public string getUserDetailsByMobileNumber(string mobileNbr)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            AESEncDecryption AesEncDec = new AESEncDecryption();
            try
            {
                string returned = "";
                Log("getUserDetailsByMobileNumber", "START", "Parameters : mobileNbr : " + mobileNbr, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";
                cmd.Connection = con;
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
                #region Open Connection
                if (isTrace)
                {
                    Log("getUserDetailsByMobileNumber", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                #endregion
                query = "select * from user_balance b inner join user_master u on u.userid=b.userid where u.mobileNo=@mobileNo ";
                cmd.CommandText = query;
                cmd.Parameters.Clear();
                // The mobile number is trimmed and upper-cased before encryption, so the encrypted
                // value must match the stored one exactly. A null mobileNbr throws and yields
                // "error".
                cmd.Parameters.AddWithValue("@mobileNo", AesEncDec.AesEncryptString(mobileNbr.ToUpper().Trim(), "<MOBILE_NUMBER_AES_KEY>"));
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // userNumber is returned in its stored form. When several users match, the
                        // last row read is the one returned.
                        returned = (reader["UserID"] == DBNull.Value ? 0 : int.Parse(reader["UserID"].ToString())) + "@#$%" + (reader["Fname"] == DBNull.Value ? "" : reader["Fname"].ToString()) + " " + (reader["Lname"] == DBNull.Value ? "" : reader["Lname"].ToString()) + "@#$%" + (reader["userNumber"] == DBNull.Value ? "" : reader["userNumber"].ToString());
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getUserDetailsByMobileNumber", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getUserDetailsByMobileNumber", "END", "Returned details : " + returned, DateTime.Now);
                return returned;
            }
            catch (Exception ex)
            {
                Log("getUserDetailsByMobileNumber", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
            }
        }
        #endregion


        #region isAPITransactionAlreadyReversed
        /// <summary>
        /// Classifies the transactions rows sharing referenceNo. Exactly one APPROVED row gives
        /// ("reverse", that row). Exactly two rows, APPROVED then REVERSED, give ("already
        /// Reversed", null). No rows or any other pattern gives ("no reversal", null), and an
        /// exception gives ("error", null). Status is compared after upper-casing and trimming.
        /// </summary>
        public KeyValuePair<string, Transaction> isAPITransactionAlreadyReversed(string referenceNo)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try { 
                Log("isAPITransactionAlreadyReversed", "START", "Parameters : referenceNo : " + referenceNo, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";
                cmd.Connection = con;
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
                #region Open Connection

                if (isTrace)
                {
                    Log("isAPITransactionAlreadyReversed", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                #endregion
                // Ordering by status puts "APPROVED" before "REVERSED" alphabetically. The two-row
                // check below relies on that order. Example: rows stored as REVERSED, APPROVED
                // come back APPROVED, REVERSED and yield "already Reversed".
                query = "select * from transactions  where referenceNo=@referenceNo  order by status";
                cmd.CommandText = query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@referenceNo", referenceNo);
                List<Transaction> listOfTrans = null;
                Transaction resultTrans = null;
                reader = cmd.ExecuteReader();
                KeyValuePair<string, Transaction> returned;
                if (reader.HasRows)
                {
                    listOfTrans = new List<Transaction>();
                    while (reader.Read())
                    {
                        resultTrans = new Transaction();
                        resultTrans.ID = reader["ID"] == DBNull.Value ? 0 : int.Parse(reader["ID"].ToString());
                        resultTrans.TranID = reader["TranID"] == DBNull.Value ? 0 : int.Parse(reader["TranID"].ToString());
                        // TranSimID, ReceiverID, MerchantUserID and the decimal amount and rate
                        // columns are parsed without a DBNull check. A NULL there parses an empty
                        // string, throws FormatException, and turns the whole call into ("error",
                        // null).
                        resultTrans.TranSimID = long.Parse(reader["TranSimID"].ToString());
                        resultTrans.Type = reader["Type"] == DBNull.Value ? "" : reader["Type"].ToString();
                        resultTrans.Status = reader["Status"] == DBNull.Value ? "" : reader["Status"].ToString();
                        resultTrans.SenderID = reader["SenderID"] == DBNull.Value ? 0 : int.Parse(reader["SenderID"].ToString());
                        resultTrans.ReceiverID = long.Parse(reader["ReceiverID"].ToString());
                        resultTrans.MerchantUserID = long.Parse(reader["MerchantUserID"].ToString());
                        resultTrans.SenderName = reader["SenderName"] == DBNull.Value ? "" : reader["SenderName"].ToString();
                        resultTrans.ReceiverName = reader["ReceiverName"] == DBNull.Value ? "" : reader["ReceiverName"].ToString();
                        resultTrans.SenderAccount = reader["SenderAccount"] == DBNull.Value ? "" : reader["SenderAccount"].ToString();
                        resultTrans.ReceiverAccount = reader["ReceiverAccount"] == DBNull.Value ? "" : reader["ReceiverAccount"].ToString();
                        resultTrans.SenderPhone = reader["SenderPhone"] == DBNull.Value ? "" : reader["SenderPhone"].ToString();
                        resultTrans.ReceiverPhone = reader["ReceiverPhone"] == DBNull.Value ? "" : reader["ReceiverPhone"].ToString();
                        resultTrans.SenderLocation = reader["SenderLocation"] == DBNull.Value ? "" : reader["SenderLocation"].ToString();
                        resultTrans.ReceiverLocation = reader["ReceiverLocation"] == DBNull.Value ? "" : reader["ReceiverLocation"].ToString();
                        resultTrans.SenderBankID = reader["SenderBankID"] == DBNull.Value ? "" : reader["SenderBankID"].ToString();
                        resultTrans.ReceiverBankID = reader["ReceiverBankID"] == DBNull.Value ? "" : reader["ReceiverBankID"].ToString();
                        resultTrans.Amount = decimal.Parse(reader["Amount"].ToString());
                        resultTrans.Tips = decimal.Parse(reader["Tips"].ToString());
                        resultTrans.Currency = reader["Currency"] == DBNull.Value ? "" : reader["Currency"].ToString();
                        resultTrans.DrCurrency = reader["DrCurrency"] == DBNull.Value ? "" : reader["DrCurrency"].ToString();
                        resultTrans.CrCurrency = reader["CrCurrency"] == DBNull.Value ? "" : reader["CrCurrency"].ToString();
                        resultTrans.DrAmount = decimal.Parse(reader["DrAmount"].ToString());
                        resultTrans.CrAmount = decimal.Parse(reader["CrAmount"].ToString());
                        resultTrans.Rate = decimal.Parse(reader["Rate"].ToString());
                        resultTrans.CrossRate = decimal.Parse(reader["CrossRate"].ToString());
                        resultTrans.DrCharge = decimal.Parse(reader["DrCharge"].ToString());
                        resultTrans.CrCharge = decimal.Parse(reader["CrCharge"].ToString());
                        resultTrans.AuthenticationCode = reader["AuthenticationCode"] == DBNull.Value ? "" : reader["AuthenticationCode"].ToString();
                        resultTrans.ChannelID = reader["ChannelID"] == DBNull.Value ? 0 : int.Parse(reader["ChannelID"].ToString());
                        // A NULL or empty timestamp becomes DateTime.MinValue. Otherwise the text
                        // must match yyMMddHHmmssfff exactly, the same 15-character layout used
                        // for DateChanged in updateGLBalance, or ParseExact throws and the call
                        // returns "error".
                        resultTrans.TimeStampCreated = reader["TimeStampCreated"] == DBNull.Value ? DateTime.MinValue : reader["TimeStampCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(reader["TimeStampCreated"].ToString(), "yyMMddHHmmssfff", null);
                        resultTrans.TimeStampTreated = reader["TimeStampTreated"] == DBNull.Value ? DateTime.MinValue : reader["TimeStampTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(reader["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null);
                        resultTrans.ReferenceNo = reader["ReferenceNo"] == DBNull.Value ? "" : reader["ReferenceNo"].ToString();
                        resultTrans.ErrCode = reader["ErrCode"] == DBNull.Value ? 0 : int.Parse(reader["ErrCode"].ToString());
                        resultTrans.ErrDesc = reader["ErrDesc"] == DBNull.Value ? "" : reader["ErrDesc"].ToString();
                        resultTrans.Comments = reader["Comments"] == DBNull.Value ? "" : reader["Comments"].ToString();
                        resultTrans.isReconciled = reader["isReconciled"] == DBNull.Value ? 0 : int.Parse(reader["isReconciled"].ToString());

                        listOfTrans.Add(resultTrans);
                    }
                    // listOfTrans is always non-null in this branch because it was created before
                    // the loop. Example: one row with status "Approved " matches after
                    // upper-casing and trimming.
                    if (listOfTrans != null && listOfTrans.Count == 1 && listOfTrans[0].Status.ToUpper().Trim().Equals("APPROVED"))
                    {
                        returned = new KeyValuePair<string, Transaction>("reverse", listOfTrans[0]);
                    }
                    else if (listOfTrans != null && listOfTrans.Count == 2 && listOfTrans[0].Status.ToUpper().Trim().Equals("APPROVED") && listOfTrans[1].Status.ToUpper().Trim().Equals("REVERSED"))
                    {
                        returned = new KeyValuePair<string, Transaction>("already Reversed", null);
                    }
                    else
                    {
                        // Covers, for example, three rows, a single PENDING row, or two rows that
                        // are not APPROVED plus REVERSED. The key alone does not tell these apart
                        // from the empty case below.
                        returned = new KeyValuePair<string, Transaction>("no reversal", null);
                        if (isTrace)
                        {
                            // Under trace, the full list of rows that did not match a pattern is
                            // serialized to JSON for diagnosis.
                            Log("isAPITransactionAlreadyReversed", "No Reversal for " + referenceNo, serializeToJSON(listOfTrans), DateTime.Now);
                        }
                    }
                }
                else
                {
                    // With no rows, the key is the same "no reversal" as for unmatched patterns;
                    // only the trace log differs.
                    returned = new KeyValuePair<string, Transaction>("no reversal", null);
                    if (isTrace)
                    {
                        Log("isAPITransactionAlreadyReversed", "No Reversal for " + referenceNo, "There is no IXRIRIOToGUL leg-Should never Happen cz we're sending the email once the money is in GUL", DateTime.Now);
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("isAPITransactionAlreadyReversed", "DBConnection", "Closed", DateTime.Now);
                }
                Log("isAPITransactionAlreadyReversed", "END", "Returned : " + returned.Key, DateTime.Now);
                return returned;
            }
            catch (Exception ex)
            {
                Log("isAPITransactionAlreadyReversed", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return new KeyValuePair<string, Transaction>("error", null);
            }
            finally
            {
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
            }
        }
        #endregion

        #region isStandingOrderAlreadyExecuted
        /// <summary>
        /// Reads a standing order's execution state from so_history. Returns (isExecuted,
        /// MapToTrans), with defaults ("false", "") when no row exists or both columns are NULL,
        /// and ("error", "") on exception.
        /// </summary>
        public KeyValuePair<string, string> isStandingOrderAlreadyExecuted(string uniqueNumber)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {
                string returned = "false";
                string tranID = "";
                Log("isStandingOrderAlreadyExecuted", "START", "Parameters : uniqueNumber : " + uniqueNumber, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";
                cmd.Connection = con;
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
                #region Open Connection
                if (isTrace)
                {
                    Log("isStandingOrderAlreadyExecuted", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                #endregion
                query = "select MapToTrans,isExecuted from so_history  where SOUniqueNumber=@SOUniqueNumber ";
                cmd.CommandText = query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@SOUniqueNumber", uniqueNumber);
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // bool.Parse(...).ToString() yields "True" or "False" with a capital
                        // letter, while the no-row default is lower-case "false", so callers must
                        // compare without case. A value that is not "True" or "False" text makes
                        // bool.Parse throw and returns ("error", ""). With several rows, the last
                        // one read wins.
                        returned = reader["isExecuted"] == DBNull.Value ? "false" : bool.Parse(reader["isExecuted"].ToString()).ToString();
                        tranID = reader["MapToTrans"] == DBNull.Value ? "" : reader["MapToTrans"].ToString();
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("isStandingOrderAlreadyExecuted", "DBConnection", "Closed", DateTime.Now);
                }
                Log("isStandingOrderAlreadyExecuted", "END", "Returned isExecuted : " + returned+", MapToTrans : "+ tranID, DateTime.Now);
                return new KeyValuePair<string, string>(returned, tranID);
            }
            catch (Exception ex)
            {
                Log("isStandingOrderAlreadyExecuted", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return new KeyValuePair<string, string>("error", "");
            }
            finally
            {
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
            }
        }
        #endregion


        #region isAPITransactionAlreadyAdded
        /// <summary>
        /// Reports whether any transactions row has this referenceNo. Returns "True" or "False",
        /// from bool.ToString, or "error" on exception. No column values are read; only HasRows is
        /// used.
        /// </summary>
        public string isAPITransactionAlreadyAdded(string referenceNo)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {
                string returned = "";
                Log("isAPITransactionAlreadyAdded", "START", "Parameters : referenceNo : " + referenceNo, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";
                cmd.Connection = con;
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
                #region Open Connection
                if (isTrace)
                {
                    Log("isAPITransactionAlreadyAdded", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                #endregion
                query = "select * from transactions  where referenceNo=@referenceNo ";
                cmd.CommandText = query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@referenceNo", referenceNo);
                reader = cmd.ExecuteReader();
                // HasRows is checked before any Read, so the result depends only on whether the
                // query returned at least one row.
                returned = reader.HasRows.ToString();
                
                con.Close();
                if (isTrace)
                {
                    Log("isAPITransactionAlreadyAdded", "DBConnection", "Closed", DateTime.Now);
                }
                Log("isAPITransactionAlreadyAdded", "END", "Is Added : " + returned, DateTime.Now);
                return returned;
            }
            catch (Exception ex)
            {
                Log("isAPITransactionAlreadyAdded", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
            }
        }
        #endregion

        #region rejectGLToIXRIRIO
        /// <summary>
        /// Marks every Transactions row with this TranID as REJECTED and stores the error code and
        /// description. Returns "True" only when exactly one row changed, and "error" on exception.
        /// The update runs without a transaction, so with zero matches nothing changes and "False"
        /// is returned. With two matches, both rows are updated and "False" is still returned.
        /// </summary>
        public string rejectGLToIXRIRIO(int ErrCode, string ErrDesc, int TranID)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("rejectGLToIXRIRIO", "START", "Parameters : ErrCode= " + ErrCode + ", ErrDesc = " + ErrDesc + ", TranID : " + TranID, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string queryToUpdate = "update  Transactions set status='REJECTED', ErrCode=@ErrCode, ErrDesc=@ErrDesc where TranID=@TranID";
                cmd.Connection = con;
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
                #region Open Connection
                if (isTrace)
                {
                    Log("rejectGLToIXRIRIO", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                #endregion
                cmd.CommandText = queryToUpdate;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@ErrCode", ErrCode);
                cmd.Parameters.AddWithValue("@ErrDesc", ErrDesc);
                cmd.Parameters.AddWithValue("@TranID", TranID);
                int updatedRows = cmd.ExecuteNonQuery();
                // The connection is closed before the result is computed, since updatedRows is
                // already in hand.
                con.Close();

                // Example: one matching TranID gives updatedRows 1 and "True"; no match gives 0
                // and "False".
                string returned = (updatedRows == 1).ToString();
                if (isTrace)
                {
                    Log("rejectGLToIXRIRIO", "DBConnection", "Closed", DateTime.Now);
                }
                Log("rejectGLToIXRIRIO", "END", "TranID : " + TranID + " updated : " + returned, DateTime.Now);
                return returned;
            }
            catch (Exception ex)
            {
                Log("rejectGLToIXRIRIO", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                #region close connection
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                #endregion
            }
        }
        #endregion

    }
}
