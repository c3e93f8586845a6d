/*
 * Runs the reconciliation service's SQL Server reads and writes: a standing-order reconciliation
 * stored procedure inside a transaction, an allow-list lookup by mobile number, payment status and
 * id lookups and status updates against one of two payment tables picked by name, two maps keyed
 * by bank id, and a reversibility check for transactions. Each method builds its own SqlConnection
 * from conString, writes START and END entries through Log, and closes the connection again in its
 * finally block. Failures do not propagate to the caller: they are logged and turned into the
 * string "error", or null for the dictionary methods. Callers therefore must tell "error" apart
 * from normal string results such as "", "true", "True" or "success".
 */
using System;
using System.Web;
using System.Collections.Generic;
using ReconciliationService.Model;
using System.Data.SqlClient;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Web.Script.Serialization;


namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Executes the reconcileSO stored procedure for the given id list inside a named local
        /// transaction and commits only when the procedure returns at least one row. Returns
        /// "success" after a commit and "error" after a rollback or any exception. A null
        /// tranSimIDs throws at Trim inside the inner try, so it ends in a rollback, a back-office
        /// notification and "error".
        /// </summary>
        public string reconcileStandingOrder(string tranSimIDs)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlTransaction trxn = null;
            // Set when the procedure returns no rows; it decides between commit and rollback
            // below.
            bool isEmptyTran = false;

            try
            {
                string status = "";
                Log("reconcileStandingOrder", "START", "Parameters : tranSimIDs:" + tranSimIDs, DateTime.Now);
                conn = new SqlConnection(conString);

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                // Both branches open the connection; tracing only adds a log entry, and that entry
                // is written just before Open is called.
                if (isTrace)
                {
                    Log("reconcileStandingOrder", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                cmd = conn.CreateCommand();
                // The command must carry the transaction, because SqlClient rejects a command on a
                // connection that has a pending local transaction unless that transaction is
                // assigned to it.
                trxn = conn.BeginTransaction("reconcileStandingOrder");
                cmd.Connection = conn;
                cmd.Transaction = trxn;
                string balance = "";

                try
                {
                    cmd.CommandText = "reconcileSO";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Clear();
                    // The id list goes to the procedure trimmed and as a single parameter. How it
                    // is split into ids is left to the procedure.
                    cmd.Parameters.AddWithValue("@TranSimIDS", tranSimIDs.Trim());

                    SqlDataReader dr = cmd.ExecuteReader();

                    // The reader is closed on both paths before Commit or Rollback runs, so the
                    // connection is free for the transaction call.
                    if (!dr.HasRows)
                    {
                        isEmptyTran = true;
                        dr.Close();
                    }
                    else
                    {
                        dr.Read();
                        // Only the first column of the first row is read. A database NULL becomes
                        // "", and the value is used only for the trace log.
                        balance = dr[0] == DBNull.Value ? "" : dr[0].ToString();
                        dr.Close();
                    }

                    if (!isEmptyTran)
                    {
                        // The connection is closed right after the commit, so the check in the
                        // finally block finds it already closed.
                        trxn.Commit();
                        conn.Close();

                        if (isTrace)
                        {
                            Log("reconcileStandingOrder", "DBConnection", "Closed", DateTime.Now);
                            Log("reconcileStandingOrder", "LOG BALANCE", balance, DateTime.Now);
                        }

                        status = "success";
                    }
                    else
                    {
                        // An empty result set counts as a failed reconciliation: the work is
                        // undone and the back office is alerted with priority 1.
                        trxn.Rollback();
                        Log("reconcileStandingOrder", "ERROR-Transaction RollBack. TransimIDS : " + tranSimIDs, "No rows returned", DateTime.Now);
                        ModuleNotification notifyBO = new ModuleNotification();
                        notifyBO.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        notifyBO.body = "No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + tranSimIDs;
                        notifyBO.date = DateTime.Now;
                        notifyBO.module_name = "RECONCILIATION";
                        notifyBO.priority = 1;

                        string result = pushBOModuleNotification(notifyBO);

                        // "false" is matched after trimming, but "error" only without trimming.
                        // Any other reply, including an empty string, is logged as notified.
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + tranSimIDs, DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + tranSimIDs, DateTime.Now);
                        }

                        status = "error";
                    }

                }
                catch (Exception ex)
                {
                    // The first handler tries to roll back and notify. If the rollback or anything
                    // after it throws, the nested handler below closes the connection and sends
                    // the notification without a rollback.
                    try
                    {
                        trxn.Rollback();
                        conn.Close();
                        Log("reconcileStandingOrder", "ERROR-Transaction RollBack. TranSimIDs Number : " + tranSimIDs, "Exception Message : " + ex.Message, DateTime.Now);
                        ModuleNotification notifyBO = new ModuleNotification();
                        notifyBO.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        notifyBO.body = "Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs;
                        notifyBO.date = DateTime.Now;
                        notifyBO.module_name = "RECONCILIATION";
                        notifyBO.priority = 1;

                        string result = pushBOModuleNotification(notifyBO);

                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs, DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs, DateTime.Now);
                        }

                        status = "error";
                    }
                    catch (Exception ex1)
                    {
                        // If this fallback also throws, for example inside the notification call,
                        // the outer catch logs the message and returns "error".
                        conn.Close();

                        Log("reconcileStandingOrder", "ERROR-Could Not Roll Back Transaction, TranSimIDs Number : " + tranSimIDs, "Exception Message : " + ex1.Message, DateTime.Now);
                        ModuleNotification notifyBO = new ModuleNotification();
                        notifyBO.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        // The notification body reports the original exception ex; the rollback
                        // failure ex1 appears only in the log entry above.
                        notifyBO.body = "Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs;
                        notifyBO.date = DateTime.Now;
                        notifyBO.module_name = "RECONCILIATION";
                        notifyBO.priority = 1;

                        string result = pushBOModuleNotification(notifyBO);

                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs, DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => Exception occurred during Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs, DateTime.Now);
                        }

                        status = "error";
                    }
                }

                // Reached after commit, no-row rollback or a handled exception, so status is
                // always "success" or "error" here.
                Log("reconcileStandingOrder", "END", "Update Status : " + status, DateTime.Now);


                return status;
            }
            catch (Exception ex)
            {
                // Catches failures that happen before the inner try, such as opening the
                // connection or starting the transaction. No rollback is attempted for these.
                Log("reconcileStandingOrder", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

                // Closes a connection left open by any early exit. The transaction itself is not
                // committed here.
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
        /// Looks up an exact MobileNo in User_AllowList and returns "true" if any row matches,
        /// "false" if none does, and "error" on an exception. With a null MobileNo the parameter
        /// value is null, which SqlClient treats as an unsupplied parameter, so the query fails and
        /// "error" is returned.
        /// </summary>
        public string isUserAllowed(string MobileNo)
        {
            // Stays "false" unless the reader reports at least one row.
            string result = "false";
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                Log("isUserAllowed", "START", "Parameters : mobileNbr = " + MobileNo, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // The number is passed as a parameter rather than concatenated into the SQL text.
                string query = "select MobileNo from User_AllowList where MobileNo=@MobileNo";
                cmd.Connection = conn;

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("isUserAllowed", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                cmd.CommandText = query;

                cmd.Parameters.AddWithValue("@MobileNo", MobileNo);
                dr = cmd.ExecuteReader();

                // Only the presence of a row matters. No row values are read, so duplicate
                // allow-list entries still yield "true".
                if (dr.HasRows)
                {
                    result = "true";
                }

                conn.Close();

                if (isTrace)
                {
                    Log("isUserAllowed", "DBConnection", "Closed", DateTime.Now);
                }

                Log("isUserAllowed", "END", "Returned result : " + result, DateTime.Now);


                return result;
            }
            catch (Exception ex)
            {
                Log("isUserAllowed", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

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
        /// Returns the status column of the payment linked to TranSimID in the named table: "" when
        /// no row matches or the value is NULL, and "error" on an exception.
        /// </summary>
        public string getPaymentStatusByTranSimID(string TranSimID, string tableName)
        {
            string paymentStatus = "";
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                Log("getPaymentStatusByTranSimID", "START", "Parameters : tranSimID = " + TranSimID +", tableName = " + tableName  , DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";

                // The name is compared case-insensitively, so "External_Payments" and
                // "EXTERNAL_PAYMENTS" both match. Any other name leaves the query empty, so
                // ExecuteReader throws and the method returns "error". A null name throws at
                // ToLower with the same result.
                if (tableName.ToLower().Equals("external_payments"))
                {
                    // In External_Payments the transaction link is the MapToTrans column. In
                    // api_payment_requests it is TranSimID, and the status column is named Status.
                    query = "select PaymentStatus from External_Payments where MapToTrans=@TranSimID";
                }
                else if (tableName.ToLower().Equals("api_payment_requests"))
                {
                    query = "select Status from api_payment_requests where TranSimID=@TranSimID";
                }
                cmd.Connection = conn;

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getPaymentStatusByTranSimID", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                cmd.CommandText = query;

                cmd.Parameters.AddWithValue("@TranSimID", TranSimID);
                dr = cmd.ExecuteReader();

                // If several rows match, each one overwrites paymentStatus, so the last row read
                // wins. For example, rows read as PENDING then APPROVED return APPROVED.
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        // The column name must follow the same table choice as the query. The else
                        // branch only runs for api_payment_requests, since any other name has
                        // already failed at ExecuteReader.
                        if (tableName.ToLower().Equals("external_payments"))
                        {
                            paymentStatus = dr["PaymentStatus"].ToString();
                        }
                        else
                        {
                            paymentStatus = dr["Status"].ToString();
                        }
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    Log("getPaymentStatusByTranSimID", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getPaymentStatusByTranSimID", "END", "Returned PaymentStatus : " + paymentStatus, DateTime.Now);


                // An empty string means no matching payment, which the caller can tell apart from
                // "error".
                return paymentStatus;
            }
            catch (Exception ex)
            {
                Log("getPaymentStatusByTranSimID", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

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
        /// Returns the PaymentId of the payment linked to TranSimID in the named table, using the
        /// same table rules and empty-string and "error" results as the status lookup above.
        /// </summary>
        public string getPaymentIdByTranSimID(string TranSimID, string tableName)
        {
            string paymentID = "";
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                Log("getPaymentIdByTranSimID", "START", "Parameters : tranSimID = " + TranSimID + ", tableName = " + tableName, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";

                if (tableName.ToLower().Equals("external_payments"))
                {
                    query = "select PaymentId from External_Payments where MapToTrans=@TranSimID";
                }
                else if (tableName.ToLower().Equals("api_payment_requests"))
                {
                    query = "select PaymentId from api_payment_requests where TranSimID=@TranSimID";
                }
                cmd.Connection = conn;

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getPaymentIdByTranSimID", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                cmd.CommandText = query;

                cmd.Parameters.AddWithValue("@TranSimID", TranSimID);
                dr = cmd.ExecuteReader();

                // With several matching rows the last PaymentId read is returned. A NULL PaymentId
                // becomes "".
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        paymentID = dr["PaymentId"].ToString();
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    Log("getPaymentIdByTranSimID", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getPaymentIdByTranSimID", "END", "Returned PaymentID : " + paymentID, DateTime.Now);


                return paymentID;
            }
            catch (Exception ex)
            {
                Log("getPaymentIdByTranSimID", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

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
        /// Sets the status of one payment by PaymentId in the named table. Returns "True" only when
        /// exactly one row changed, "False" otherwise, and "error" on an exception. The capitalised
        /// bool strings differ from the lower-case "true"/"false" that isUserAllowed returns.
        /// </summary>
        public string updatePaymentStatus(string paymentId, string paymentStatus, string tableName)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("updatePaymentStatus", "START", "Parameters : paymentId= " + paymentId + ", paymentStatus = " + paymentStatus + ", tableName = " + tableName, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";
                // The table name is matched case-insensitively. Any other name leaves the command
                // text empty, so ExecuteNonQuery throws and "error" is returned.
                if (tableName.ToLower().Equals("external_payments"))
                {
                    // External_Payments also gets DateModified stamped from the server clock as a
                    // yyyyMMddHHmmssfff string. The api_payment_requests update changes only
                    // status.
                    query = "update  External_Payments set PaymentStatus=@PaymentStatus, DateModified=format(getDate(),'yyyyMMddHHmmssfff') where PaymentId=@PaymentId";
                }
                else if (tableName.ToLower().Equals("api_payment_requests"))
                {
                    query = "update  api_payment_requests set status=@PaymentStatus where PaymentId=@PaymentId";
                }
                cmd.Connection = conn;

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("updatePaymentStatus", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                cmd.CommandText = query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@PaymentStatus", paymentStatus);
                cmd.Parameters.AddWithValue("@PaymentId", paymentId);

                // r is the count of rows the UPDATE touched.
                int r = cmd.ExecuteNonQuery();

                conn.Close();

                // For example, no matching PaymentId gives r = 0 and "False", and two rows sharing
                // a PaymentId give r = 2, which also yields "False" although both rows were
                // updated.
                string result = (r == 1).ToString();

                if (isTrace)
                {
                    Log("updatePaymentStatus", "DBConnection", "Closed", DateTime.Now);
                }

                Log("updatePaymentStatus", "END", "Payment ID : " + paymentId + ", updated? : " + result, DateTime.Now);

                return result;
            }
            catch (Exception ex)
            {
                Log("updatePaymentStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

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
        /// Maps each BankId to its Description for accounts whose bank is flagged ispsd2 = 1.
        /// Returns an empty dictionary when no rows match and null on any exception.
        /// </summary>
        public Dictionary<String, String> getBankNamesDB()//get bank names from database
        {
            Dictionary<String, String> banksDictionary = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                Log("getBankNamesDB", "START", "No Parameters are available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                banksDictionary = new Dictionary<string, string>();
                // The select * result must expose columns named BankId and Description, which the
                // reader indexes by name.
                string query = "select * from sysAccounts s inner join psd2_banks p on p.id =s.BankId where p.ispsd2=1";
                cmd.Connection = conn;

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getBankNamesDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                cmd.CommandText = query;

                cmd.Parameters.Clear();
                dr = cmd.ExecuteReader();

                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        // Dictionary.Add throws on a repeated key. If two sysAccounts rows share a
                        // BankId, the exception is caught and the whole method returns null rather
                        // than a partial map.
                        banksDictionary.Add(dr["BankId"].ToString(), dr["Description"].ToString());
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    Log("getBankNamesDB", "DBConnection", "Closed", DateTime.Now);
                }

                // The full dictionary is serialised into the END log entry.
                Log("getBankNamesDB", "END", "Returned BankNamesDB : " + serializeToJSON(banksDictionary), DateTime.Now);


                return banksDictionary;
            }
            catch (Exception ex)
            {
                Log("getBankNamesDB", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {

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
        /// Uses the same join and filter as getBankNamesDB but maps BankId to AccountNo. The
        /// empty-result, duplicate-key and null-on-error behaviour is the same.
        /// </summary>
        public Dictionary<String, String> getBankAccountsDB()//get bank accounts from database
        {
            Dictionary<String, String> bankAccountsDictionary = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                Log("getBankAccountsDB", "START", "No Parameters are available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                bankAccountsDictionary = new Dictionary<string, string>();
                string query = "select * from sysAccounts s inner join psd2_banks p on p.id =s.BankId where p.ispsd2=1";
                cmd.Connection = conn;

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getBankAccountsDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                cmd.CommandText = query;

                cmd.Parameters.Clear();
                dr = cmd.ExecuteReader();

                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        // Only one account number per bank can be held. A second row for the same
                        // BankId throws, and the method returns null.
                        bankAccountsDictionary.Add(dr["BankId"].ToString(), dr["AccountNo"].ToString());
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    Log("getBankAccountsDB", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getBankAccountsDB", "END", "Returned BankAccountsDB : " + serializeToJSON(bankAccountsDictionary), DateTime.Now);


                return bankAccountsDictionary;
            }
            catch (Exception ex)
            {
                Log("getBankAccountsDB", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {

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
        /// Reports whether a transaction may be reversed: "True" when no blocking row exists for
        /// tranSimID, "False" when one does, and "error" on an exception. Only the WalletToPhone
        /// type is checked.
        /// </summary>
        public string canReverseTransaction(long tranSimID, string type)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;
            try
            {
                string result = "";
                Log("canReverseTransaction", "START", "Parameters : tranSimID : " + tranSimID + ", type = " + type, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";
                cmd.Connection = conn;

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("canReverseTransaction", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // The type is compared upper-cased, so "WalletToPhone" matches. Any other type
                // leaves CommandText empty, so ExecuteReader throws and "error" is returned. A
                // null type throws at ToUpper and also gives "error".
                if (type.ToUpper().Equals("WALLETTOPHONE"))
                {
                    // A row blocks reversal in three cases: a GL-side transaction still SIMULATING
                    // inside its simulation window, a GL-side transaction already APPROVED,
                    // REVERSED or PENDING, or a WalletToPhone transaction already REVERSED. For
                    // the window, TimeStampCreated has separators inserted to form a yy-MM-dd
                    // HH:mm:ss.fff string and is given a "20" century prefix.
                    // TranSimulationTimeMinutely minutes from the first SysConfig row are then
                    // added. With a setting of 5, a SIMULATING row created 3 minutes ago blocks
                    // reversal, while one created 6 minutes ago does not.
                    query = @"select tranid from transactions
                                where transimid=@transimid  
                                and ( 
		                                (
			                                type in ('GLToIXRIRIO', 'GLToWallet') 
			                                and status in ('SIMULATING') 
			                                and DATEADD(minute, (select top 1 TranSimulationTimeMinutely from SysConfig),convert(datetime,   '20'+stuff(stuff( stuff(stuff(stuff(stuff(TimeStampCreated, 3, 0, '-'),6,0,'-'),9,0,' '), 12, 0, ':'), 15, 0, ':'),18,0,'.')))>GETDATE()
		                                )
		                                or 
		                                (
			                                type in ('GLToIXRIRIO', 'GLToWallet') 
			                                and status in ('APPROVED','REVERSED','PENDING')
		                                )  
		                                or 
		                                (
			                                type in ('WalletToPhone') 
			                                and status in ('REVERSED')
		                                )
	                                )";

                    cmd.CommandText = query;
                    cmd.Parameters.Clear();

                   // The id is a long, so the parameter is typed from that value.
                   cmd.Parameters.AddWithValue("@transimid", tranSimID);
                }

                dr = cmd.ExecuteReader();
                // The result is inverted: no blocking row gives "True" (reversal allowed), and any
                // matching row gives "False".
                result = (!dr.HasRows).ToString();

                conn.Close();

                if (isTrace)
                {
                    Log("canReverseTransaction", "DBConnection", "Closed", DateTime.Now);
                }

                Log("canReverseTransaction", "END", "canReverse : " + result, DateTime.Now);


                return result;
            }
            catch (Exception ex)
            {
                Log("canReverseTransaction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
    }//end of class

}
