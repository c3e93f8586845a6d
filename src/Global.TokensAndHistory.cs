/*
 * Reads reconciliation data and lookup tables from SQL Server and manages the bearer token used to
 * call the bank API. Each method opens its own SqlConnection from conString, logs START/END/ERROR
 * through Log, and closes the connection again in finally or catch; failures are caught and turned
 * into null, "error" or 0 depending on the method. getDBTransactionHistory stores the highest
 * TranID it read in lastTransactionIDRead, which bounds the multi-leg update in
 * updateTransactionReconciliationStatus, so the history read has to come first. Tokens are shared
 * through APIToken: getExistingToken tries the cached token, then the newest unexpired row in
 * REC_API_Tokens, then createAPIToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Web;
using System.Data;
using System.Web.Script.Serialization;
using System.Data.SqlClient;
using ReconciliationService.Model;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Runs the stored procedure GetReconciliationTranHistory, maps every row to a Transaction,
        /// sorts the list and records its highest TranID in lastTransactionIDRead. Returns null
        /// instead of a list on any exception. That includes a procedure that returns no rows,
        /// because Max() over an empty sequence throws InvalidOperationException.
        /// </summary>
        public List<Transaction> getDBTransactionHistory()
        {
            Transaction transaction = null;
            List<Transaction> list = null; SqlCommand command = null; SqlConnection con = null; SqlDataReader dr = null;

            try
            {
                Log("getDBTransactionHistory", "START", "No Parameters are available", DateTime.Now);

                con = new SqlConnection(conString);
                command = new SqlCommand();
                list = new List<Transaction>();


                command.Connection = con;
                if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                // Both branches open the connection; the trace flag only adds a log entry before
                // the open.
                if (isTrace) { Log("getDBTransactionHistory", "DBConnection", "Opened", DateTime.Now); con.Open(); } else { con.Open(); }
                command.CommandText = "GetReconciliationTranHistory";
                command.CommandType = System.Data.CommandType.StoredProcedure;

                // The command has no parameters, so the procedure's own logic decides which
                // transactions count as history.
                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        // Columns with a DBNull check fall back to 0, "" or DateTime.MinValue.
                        // TranSimID, ReceiverID, MerchantUserID and the decimal columns are parsed
                        // directly; DBNull.ToString() gives "", which long.Parse and decimal.Parse
                        // reject, so one NULL in those columns sends the whole call to the catch.
                        // Timestamps are 15-digit strings in "yyMMddHHmmssfff" (two-digit year,
                        // milliseconds last), and an empty string also maps to MinValue.
                        transaction = new Transaction()
                        {
                            ID = dr["ID"] == DBNull.Value ? 0 : int.Parse(dr["ID"].ToString()),
                            TranID = dr["TranID"] == DBNull.Value ? 0 : int.Parse(dr["TranID"].ToString()),
                            TranSimID = long.Parse(dr["TranSimID"].ToString()),
                            Type = dr["Type"] == DBNull.Value ? "" : dr["Type"].ToString(),
                            Status = dr["Status"] == DBNull.Value ? "" : dr["Status"].ToString(),
                            SenderID = dr["SenderID"] == DBNull.Value ? 0 : int.Parse(dr["SenderID"].ToString()),
                            ReceiverID = long.Parse(dr["ReceiverID"].ToString()),
                            MerchantUserID = long.Parse(dr["MerchantUserID"].ToString()),
                            SenderName = dr["SenderName"] == DBNull.Value ? "" : dr["SenderName"].ToString(),
                            ReceiverName = dr["ReceiverName"] == DBNull.Value ? "" : dr["ReceiverName"].ToString(),
                            SenderAccount = dr["SenderAccount"] == DBNull.Value ? "" : dr["SenderAccount"].ToString(),
                            ReceiverAccount = dr["ReceiverAccount"] == DBNull.Value ? "" : dr["ReceiverAccount"].ToString(),
                            SenderPhone = dr["SenderPhone"] == DBNull.Value ? "" : dr["SenderPhone"].ToString(),
                            ReceiverPhone = dr["ReceiverPhone"] == DBNull.Value ? "" : dr["ReceiverPhone"].ToString(),
                            SenderLocation = dr["SenderLocation"] == DBNull.Value ? "" : dr["SenderLocation"].ToString(),
                            ReceiverLocation = dr["ReceiverLocation"] == DBNull.Value ? "" : dr["ReceiverLocation"].ToString(),
                            SenderBankID = dr["SenderBankID"] == DBNull.Value ? "" : dr["SenderBankID"].ToString(),
                            ReceiverBankID = dr["ReceiverBankID"] == DBNull.Value ? "" : dr["ReceiverBankID"].ToString(),
                            Amount = decimal.Parse(dr["Amount"].ToString()),
                            Tips = decimal.Parse(dr["Tips"].ToString()),
                            Currency = dr["Currency"] == DBNull.Value ? "" : dr["Currency"].ToString(),
                            DrCurrency = dr["DrCurrency"] == DBNull.Value ? "" : dr["DrCurrency"].ToString(),
                            CrCurrency = dr["CrCurrency"] == DBNull.Value ? "" : dr["CrCurrency"].ToString(),
                            DrAmount = decimal.Parse(dr["DrAmount"].ToString()),
                            CrAmount = decimal.Parse(dr["CrAmount"].ToString()),
                            Rate = decimal.Parse(dr["Rate"].ToString()),
                            CrossRate = decimal.Parse(dr["CrossRate"].ToString()),
                            DrCharge = decimal.Parse(dr["DrCharge"].ToString()),
                            CrCharge = decimal.Parse(dr["CrCharge"].ToString()),
                            AuthenticationCode = dr["AuthenticationCode"] == DBNull.Value ? "" : dr["AuthenticationCode"].ToString(),
                            ChannelID = dr["ChannelID"] == DBNull.Value ? 0 : int.Parse(dr["ChannelID"].ToString()),

                            TimeStampCreated = (dr["TimeStampCreated"] == DBNull.Value ? DateTime.MinValue : (dr["TimeStampCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["TimeStampCreated"].ToString(), "yyMMddHHmmssfff", null))),
                            TimeStampTreated = dr["TimeStampTreated"] == DBNull.Value ? DateTime.MinValue : (dr["TimeStampTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null)),
                            ReferenceNo = dr["ReferenceNo"] == DBNull.Value ? "" : dr["ReferenceNo"].ToString(),
                            ErrCode = dr["ErrCode"] == DBNull.Value ? 0 : int.Parse(dr["ErrCode"].ToString()),
                            ErrDesc = dr["ErrDesc"] == DBNull.Value ? "" : dr["ErrDesc"].ToString(),
                            Comments = dr["Comments"] == DBNull.Value ? "" : dr["Comments"].ToString(),
                            isReconciled = dr["isReconciled"] == DBNull.Value ? 0 : int.Parse(dr["isReconciled"].ToString()),
                            ReasonForTransfer = dr["ReasonForTransfer"] == DBNull.Value ? "" : dr["ReasonForTransfer"].ToString(),

                        };
                        // A new Transaction is built for each row, so the list holds separate
                        // objects.
                        list.Add(transaction);
                    }
                }
                // The connection is closed here on success, and the finally block closes it again
                // only if it is still open, so closing twice is avoided.
                con.Close();
                if (isTrace) { Log("getDBTransactionHistory", "DBConnection", "Closed", DateTime.Now); }

                // The order comes from Transaction's own comparison, not from the row order the
                // procedure returned.
                list.Sort();

                // Rows whose TranID was NULL count as 0 here. For example, TranIDs 12, 15 and 0
                // give lastTransactionIDRead = 15. The multi-leg reconciliation update later
                // touches no TranID above that value.
                lastTransactionIDRead = list.Select(t => t.TranID).Max();

                Log("getDBTransactionHistory", "END", "List size : " + list.Count, DateTime.Now);
                return list;

            }
            catch (Exception ex)
            {
                Log("getDBTransactionHistory", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally { if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } } }
        }
        /// <summary>
        /// Builds a form-urlencoded body such as "a=1&amp;b=2" by dropping the trailing '&amp;'.
        /// Keys and values are URL-encoded, and an empty dictionary makes Substring(0, -1) throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string convertBodyToString(Dictionary<String, String> body)
        {
            string bodyString = "";
            foreach (KeyValuePair<String, String> o in body)
            {
                // UrlEncode escapes both sides, turning spaces into '+'. For example, {"a": "x y",
                // "b": "1"} builds "a=x+y&b=1&" before the last character is cut off.
                bodyString += HttpUtility.UrlEncode(o.Key) + "=" + HttpUtility.UrlEncode(o.Value) + "&";
            }
            return bodyString.Substring(0, bodyString.Length - 1);
        }
        

        /// <summary>
        /// Loads the SysAccounts rows whose status equals "active" and maps them to SysAccount
        /// objects. The status is passed as a SQL parameter, not concatenated. Returns an empty
        /// list when no account matches and null on any exception.
        /// </summary>
        public List<SysAccount> getSysAccounts()
        {
            List<SysAccount> list = null; SysAccount sysAccount = null; SqlCommand command = null; SqlConnection con = null; SqlDataReader dr = null;
            try
            {
                Log("getSysAccounts", "START", "No Parameters are available", DateTime.Now);

                con = new SqlConnection(conString);
                command = new SqlCommand();
                list = new List<SysAccount>();

                string sql = "select * from SysAccounts where status = @status";


                command.Connection = con;
                if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                if (isTrace) { Log("getSysAccounts", "DBConnection", "Opened", DateTime.Now); con.Open(); } else { con.Open(); }
                command.CommandText = sql;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@status", "active");

                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        sysAccount = new SysAccount();
                        // NULL ID and Balance become 0, and NULL text columns become "".
                        // DateChanged uses the same 15-digit "yyMMddHHmmssfff" format as the
                        // transaction timestamps.
                        sysAccount.id = dr["ID"] == DBNull.Value ? 0 : int.Parse(dr["ID"].ToString());
                        sysAccount.Description = dr["Description"] == DBNull.Value ? "" : dr["Description"].ToString();
                        sysAccount.AccountNo = dr["AccountNo"] == DBNull.Value ? "" : dr["AccountNo"].ToString();
                        sysAccount.Balance = dr["Balance"] == DBNull.Value ? 0 : decimal.Parse(dr["Balance"].ToString());
                        sysAccount.Status = dr["Status"] == DBNull.Value ? "" : dr["Status"].ToString();
                        sysAccount.DateChanged = (dr["DateChanged"] == DBNull.Value ? DateTime.MinValue : (dr["DateChanged"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["DateChanged"].ToString(), "yyMMddHHmmssfff", null)));
                        list.Add(sysAccount);
                    }
                }
                con.Close();
                if (isTrace) { Log("getSysAccounts", "DBConnection", "Closed", DateTime.Now); }

                // Unlike the other readers, this logs the entire list serialized to JSON, so every
                // account number and balance goes into the log.
                Log("getSysAccounts", "END", "Returned list : " + serializeToJSON(list), DateTime.Now);
                return list;

            }
            catch (Exception ex)
            {
                Log("getSysAccounts", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally { if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } } }
        }


        /// <summary>
        /// Loads every row of Utilities with no filter and returns them as Utility key/value
        /// entries with their isProduction flag. Returns null on any exception. Callers pick
        /// entries by utilityKey themselves.
        /// </summary>
        public List<Utility> getAppUtilities()
        {
            List<Utility> list = null; Utility utility = null; SqlCommand command = null; SqlConnection con = null; SqlDataReader dr = null;
            try
            {
                Log("getAppUtilities", "START", "No Parameters are available", DateTime.Now);

                con = new SqlConnection(conString);
                command = new SqlCommand();
                list = new List<Utility>();

                string sql = "select * from Utilities";


                command.Connection = con;
                if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                if (isTrace) { Log("getAppUtilities", "DBConnection", "Opened", DateTime.Now); con.Open(); } else { con.Open(); }
                command.CommandText = sql;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@status", "active");

                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        utility = new Utility();
                        utility.id = dr["id"] == DBNull.Value ? 0 : int.Parse(dr["id"].ToString());
                        utility.utilityKey = dr["utilityKey"] == DBNull.Value ? "" : dr["utilityKey"].ToString();
                        utility.utilityValue = dr["utilityValue"] == DBNull.Value ? "" : dr["utilityValue"].ToString();
                        // bool.Parse accepts the "True"/"False" text that a SQL bit value produces
                        // through ToString(). A NULL value becomes false.
                        utility.isProduction = (dr["isProduction"] == DBNull.Value ? false : bool.Parse(dr["isProduction"].ToString()));
                        list.Add(utility);
                    }
                }
                con.Close();
                if (isTrace) { Log("getAppUtilities", "DBConnection", "Closed", DateTime.Now); }

                // Only the keys are logged: the values hold the bank API's credentials.
                Log("getAppUtilities", "END", "Returned Utilities : " + string.Join(", ", list.Select(u => u.utilityKey)), DateTime.Now);
                return list;

            }
            catch (Exception ex)
            {
                Log("getAppUtilities", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally { if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } } }
        }
        /// <summary>
        /// Create api token
        /// </summary>
        public void createAPIToken()
        {

            SqlCommand command = null; SqlConnection con = null;
            try
            {
                Log("createAPIToken", "START", "No Parameters are available", DateTime.Now);
                RestAPIRequest request = new RestAPIRequest();
                request.contentType = URLEncodedContent;
                request.methodType = "POST";
                // requireAuthorization is false because this request is the one that obtains the
                // token, so no token exists yet to send.
                request.requireAuthorization = false;
                request.URL = (isProduction ? PRODUCTION_POSTToken : POSTToken);
                Dictionary<String, String> body = new Dictionary<String, String>();
                body.Add("client_id", (isProduction ? PRODUCTION_client_id : client_id));
                body.Add("client_secret", (isProduction ? PRODUCTION_client_secret : client_secret));
                body.Add("grant_type", (isProduction ? PRODUCTION_grant_type : grant_type));
                body.Add("scope", (isProduction ? PRODUCTION_scope : scope));
                body.Add("username", (isProduction ? PRODUCTION_username : username));
                body.Add("password", (isProduction ? PRODUCTION_password : password));

                request.body = convertBodyToString(body);
                // The request goes by ref; the reply is read back from request.response.
                callWebService(ref request);
                var errored = false;
                Token token = null;
                try
                {
                    // A reply that cannot be deserialized into Token only sets errored. The else
                    // branch below then clears APIToken, so no half-parsed token is kept.
                    token = deserializeJSON<Token>(request.response);
                    errored = false;
                }
                catch (Exception)
                {
                    Log("createAPIToken", "ERROR", "Post token response not parsable", DateTime.Now);
                    errored = true;
                }
                if (!errored)
                {
                    // The API reports expires_in as a count of seconds. Here it is replaced by an
                    // absolute local time in "yyyyMMddHHmmssfff". For example, "3600" received at
                    // 10:00:00.000 becomes the stamp for 11:00:00.000 on the same day. The
                    // 17-digit fixed-width form sorts in time order even as text, which
                    // getExistingToken relies on.
                    token.expires_in = DateTime.Now.AddSeconds(double.Parse(token.expires_in)).ToString("yyyyMMddHHmmssfff");
                    // APIToken is set before the insert, but any insert failure reaches the outer
                    // catch, which sets it to null again. So a new token stays cached only after
                    // the insert succeeds.
                    APIToken = token;
                    con = new SqlConnection(conString);
                    command = new SqlCommand();
                    if (isTrace)
                    {
                        // Only token_type and the computed expiry are traced, not access_token or
                        // refresh_Token.
                        Log("createAPIToken", "AddReturnedTokenFrom Api to DB", "token_type = " + token.token_type + ", expires_in = " + token.expires_in, DateTime.Now);
                    }
                    // "output inserted.id" makes ExecuteScalar return the identity of the new row
                    // instead of a row count.
                    String sql = "insert into REC_API_Tokens " +
                    "( " +                        
                    "token_type" +
                    ",access_token" +
                    ",expires_in" +
                    ",scope" +
                    ",refresh_Token" +
                    ",DateCreated" +
                    ",refresh_token_expires_in" +
                    ",consented_on" +
                    ") " +
                    " output inserted.id values ( " +                    
                    "@token_type" +
                    ",@access_token" +
                    ",@expires_in" +
                    ",@scope" +
                    ",@refresh_Token" +
                    ",@DateCreated" +
                    ",@refresh_token_expires_in" +
                    ",@consented_on" +
                    ") ";
                    command.Connection = con;
                    if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                    if (isTrace) { Log("createAPIToken", "DBConnection", "Opened", DateTime.Now); con.Open(); } else { con.Open(); }
                    command.CommandText = sql;
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@refresh_token_expires_in", token.refresh_token_expires_in);
                    command.Parameters.AddWithValue("@consented_on", token.consented_on);
                    command.Parameters.AddWithValue("@token_type", token.token_type);
                    command.Parameters.AddWithValue("@access_token", token.access_token);
                    command.Parameters.AddWithValue("@expires_in", token.expires_in);
                    command.Parameters.AddWithValue("@scope", token.scope);
                    command.Parameters.AddWithValue("@refresh_Token", token.refresh_Token);
                    
                    // DateCreated is stored as text in the same 17-digit format as expires_in, not
                    // as a SQL datetime.
                    command.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    // The (int) cast needs the id column to come back as an int; any other type
                    // throws InvalidCastException into the outer catch. An id of 1 or more is
                    // logged as "True".
                    int ret = (int)command.ExecuteScalar();
                    con.Close();
                    string retStatus = (ret >= 1 ? "True" : "False");
                    if (isTrace) { Log("createAPIToken", "DBConnection", "Closed", DateTime.Now); }
                    Log("createAPIToken", "END", "Token added : " + retStatus, DateTime.Now);
                }
                else
                {
                    APIToken = null;
                    Log("createAPIToken", "END", "Token instance null", DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                Log("createAPIToken", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                APIToken = null;
            }
            finally { if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } } }
        }
        /// <summary>
        /// GetToken
        /// </summary>
        /// <returns></returns>
        public Token getExistingToken()
        {
            Token token = null; SqlCommand command = null; SqlConnection con = null; SqlDataReader dr = null;

            con = new SqlConnection(conString);
            command = new SqlCommand();
            try
            {
                Log("getExistingToken", "START", "No Parameters are available", DateTime.Now);
                if (APIToken != null)
                {
                    Log("getExistingToken", "END", "Token instance already available", DateTime.Now);
                    // The cached expiry is parsed with the same "yyyyMMddHHmmssfff" pattern that
                    // createAPIToken writes. A token expiring exactly now counts as expired.
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                    {
                        // APIToken is cleared first so that, if createAPIToken fails before
                        // setting it, the expired token is not returned.
                        APIToken = null;
                        createAPIToken();
                        Log("getExistingToken", "END", "Token instance already available and expired -Token renewed = "+ (APIToken!= null).ToString(), DateTime.Now);
                    }
                    else
                    {
                        Log("getExistingToken", "END", "Token instance already available", DateTime.Now);
                    }
                    return APIToken;
                }


                // @date is the current time as a 17-digit string. "EXPIRES_IN > @date" keeps only
                // unexpired tokens, and "order by expires_in desc" with "top 1" picks the one that
                // lasts longest.
                String sql = "select top 1 * from REC_API_Tokens where EXPIRES_IN > @date order by expires_in desc ";

                command.Connection = con;
                if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                if (isTrace) { Log("getExistingToken", "DBConnection", "Opened", DateTime.Now); con.Open(); } else { con.Open(); }
                command.CommandText = sql;
                command.Parameters.Clear();
                // The comparison matches only if the column holds the same fixed-width text format
                // that createAPIToken writes.
                command.Parameters.AddWithValue("@date", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        token = new Token();
                        token.access_token = dr["access_token"] == DBNull.Value ? "" : dr["access_token"].ToString();
                        token.expires_in = dr["expires_in"] == DBNull.Value ? "" : dr["expires_in"].ToString();
                        token.refresh_Token = dr["refresh_Token"] == DBNull.Value ? "" : dr["refresh_Token"].ToString();
                        token.scope = dr["scope"] == DBNull.Value ? "" : dr["scope"].ToString();
                        token.token_type = dr["token_type"] == DBNull.Value ? "" : dr["token_type"].ToString();
                        token.consented_on = dr["consented_on"] == DBNull.Value ? "" : dr["consented_on"].ToString();
                        token.refresh_token_expires_in = dr["refresh_token_expires_in"] == DBNull.Value ? "" : dr["refresh_token_expires_in"].ToString();
                       
                        // The query returns at most one row, so this loop runs no more than once.
                        // A token loaded from the database becomes the cached APIToken for later
                        // calls.
                        APIToken = token;
                    }
                }
                con.Close();
                if (isTrace) { Log("getExistingToken", "DBConnection", "Closed", DateTime.Now); }
                // token stays null when no unexpired row exists; that is the only case in which a
                // database lookup ends in a new request to the API.
                if (token == null)
                {
                    createAPIToken();
                    Log("getExistingToken", "END", "DB Token expired- Token Renewed = " + (APIToken != null).ToString(), DateTime.Now);
                }
                else
                {
                    Log("getExistingToken", "END", "DB Token", DateTime.Now);
                }
                return APIToken;
            }
            catch (Exception ex)
            {
                Log("getExistingToken", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }  
            finally { if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } } }
        }
        /// <summary>
        /// Looks up the InstantCashID recorded for a TranSimID in API_Cashout_Payment_Requests. It
        /// returns null when no row matches, "" when the column is NULL (DBNull.ToString() is
        /// empty), and the literal "error" on an exception. Callers must tell these three cases
        /// apart.
        /// </summary>
        public string getInstaCashIDByTranSimID(string tranSimID)
        {
            string instantCashID = null; SqlCommand command = null; SqlConnection con = null; SqlDataReader dr = null;

            try
            {
                Log("getInstaCashIDByTranSimID", "START", "Parameters : tranSimID = "+ tranSimID, DateTime.Now);
                con = new SqlConnection(conString);
                command = new SqlCommand();
                String sql = "select InstantCashID from API_Cashout_Payment_Requests where TranSimID=@TranSimID";

                command.Connection = con;
                if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                if (isTrace) { Log("getInstaCashIDByTranSimID", "DBConnection", "Opened", DateTime.Now); con.Open(); } else { con.Open(); }
                command.CommandText = sql;
           
                // The id stays a string parameter, so TranSimID is compared as whatever type the
                // column has.
                command.Parameters.AddWithValue("@TranSimID", tranSimID);
                
                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        // If several requests share the TranSimID, each row overwrites the value,
                        // and the last row read wins.
                        instantCashID= dr["InstantCashID"].ToString();
                       
                    }
                }
                con.Close();
                if (isTrace) { Log("getInstaCashIDByTranSimID", "DBConnection", "Closed", DateTime.Now); }
                Log("getInstaCashIDByTranSimID", "END", "Returned InstantCashID : "+ instantCashID, DateTime.Now);
                return instantCashID;

            }
            catch (Exception ex)
            {
                Log("getInstaCashIDByTranSimID", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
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
        /// <summary>
        /// Returns InstantCashStatus and WithdrawalWithin of the matching request joined by a
        /// comma. For example, status 0 and WithdrawalWithin 48 give "0,48", and a NULL status
        /// gives ",48". Returns null when no row matches and "error" on an exception; only the last
        /// row counts when several match.
        /// </summary>
        public string getInstantCashStatusByTranSimID(string tranSimID)
        {
            string instantCashStatus = null; SqlCommand command = null; SqlConnection con = null; SqlDataReader dr = null;

            try
            {
                Log("getInstantCashStatusByTranSimID", "START", "Parameters : tranSimID = " + tranSimID, DateTime.Now);
                con = new SqlConnection(conString);
                command = new SqlCommand();
                String sql = "select InstantCashStatus, WithdrawalWithin from API_Cashout_Payment_Requests where TranSimID=@TranSimID";

                command.Connection = con;
                if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                if (isTrace) { Log("getInstantCashStatusByTranSimID", "DBConnection", "Opened", DateTime.Now); con.Open(); } else { con.Open(); }
                command.CommandText = sql;

                command.Parameters.AddWithValue("@TranSimID", tranSimID);

                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        instantCashStatus = dr["InstantCashStatus"].ToString();
                        // Callers split on ',' to get the two parts back.
                        instantCashStatus += "," + dr["WithdrawalWithin"].ToString();
                    }
                }
                con.Close();
                if (isTrace) { Log("getInstantCashStatusByTranSimID", "DBConnection", "Closed", DateTime.Now); }
                Log("getInstantCashStatusByTranSimID", "END", "Returned InstantCashID : " + instantCashStatus, DateTime.Now);
                return instantCashStatus;

            }
            catch (Exception ex)
            {
                Log("getInstantCashStatusByTranSimID", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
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

        /// <summary>
        /// Sample sql
        /// update API_Cashout_Payment_Requests set InstantCashStatus ='0' where TranSimID='1515555785596440'
        /// </summary>
        /// <param name="tranSimID"></param>
        /// <param name="instantCashStatus"></param>
        /// <returns></returns>
        public string updateInstantCashStatus(string tranSimID, int instantCashStatus)
        {
            SqlCommand command = null; SqlConnection con = null;
            try
            {

                Log("updateInstantCashStatus", "START", "Parameters : tranSimID = " + tranSimID + ", instantCashStatus = " + instantCashStatus, DateTime.Now);

                con = new SqlConnection(conString);
                command = new SqlCommand();
                string sql = "update API_Cashout_Payment_Requests set InstantCashStatus =@InstantCashStatus where TranSimID=@TranSimID";

                command.Connection = con;
                if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                if (isTrace) { Log("updateInstantCashStatus", "DBConnection", "Opened", DateTime.Now); con.Open(); } else { con.Open(); }
                command.CommandText = sql;
                command.Parameters.Clear();
                
                command.Parameters.AddWithValue("@InstantCashStatus", instantCashStatus);
                command.Parameters.AddWithValue("@TranSimID", tranSimID);
                int ret = command.ExecuteNonQuery();
                con.Close();
                string retStatus = (ret == 1 ? "True" : "False");
                if (isTrace) { Log("updateInstantCashStatus", "DBConnection", "Closed", DateTime.Now); }
                Log("updateInstantCashStatus", "END", "Update Status : " + retStatus, DateTime.Now);

                return retStatus;
            }
            catch (Exception ex)
            {
                Log("updateInstantCashStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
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

        /// <summary>
        /// Writes reconciliationStatus into transactions.isReconciled. It returns "True" when at
        /// least one row changed, "False" when none did, and "error" on an exception. With
        /// isSingleLeg the tranSimID argument is matched against tranID, not transimID.
        /// </summary>
        public string updateTransactionReconciliationStatus(string tranSimID, int reconciliationStatus,bool isSingleLeg =false)
        {
            SqlCommand command = null; SqlConnection con = null;
            try
            {

                Log("updateTransactionReconciliationStatus", "START", "Parameters : tranSimID = " + tranSimID , DateTime.Now);

                con = new SqlConnection(conString);
                command = new SqlCommand();
                string sql = "";
                command.Connection = con;
                if (con != null) { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                if (isTrace) { Log("updateTransactionReconciliationStatus", "DBConnection", "Opened", DateTime.Now); con.Open(); } else { con.Open(); }
                if (isSingleLeg)
                {
                    // The single-leg path ignores lastTransactionIDRead and every status and time
                    // condition, so it updates the row whatever its state.
                    sql = "Update transactions set isReconciled=@isReconciled where tranID=@TranID ";
                    command.CommandText = sql;
                    command.Parameters.Clear();

                    command.Parameters.AddWithValue("@isReconciled", reconciliationStatus);                    
                    command.Parameters.AddWithValue("@TranID", tranSimID);                  
                }
                else
                {
                    // The multi-leg path matches transimID and TranID <= @LastTransactionIDRead. A
                    // row must then either be neither SIMULATING nor PENDING, or be PENDING with a
                    // simulation window that has passed. The window is TimeStampTreated plus
                    // SysConfig's TranSimulationTimeMinutely. TimeStampTreated is rebuilt from
                    // "yyMMddHHmmssfff" into "20yy-MM-dd HH:mm:ss.fff" by the nested stuff calls
                    // before convert. Example: with a 5-minute window and a treated time of 10:00,
                    // a PENDING row is left alone at 10:03 and updated at 10:06.
                    sql = "Update transactions set isReconciled=@isReconciled where transimID=@tranSimID and TranID<= @LastTransactionIDRead and ((status not in ('SIMULATING') and DATEADD(minute, (select top 1 TranSimulationTimeMinutely from SysConfig),\tconvert(datetime,   '20'+stuff(stuff( stuff(stuff(stuff(stuff(TimeStampTreated, 3, 0, '-'),6,0,'-'),9,0,' '), 12, 0, ':'), 15, 0, ':'),18,0,'.')))<GETDATE()) or (status not in ('PENDING')))"; // conversion of timestamptreated
                    command.CommandText = sql;
                    command.Parameters.Clear();

                    command.Parameters.AddWithValue("@isReconciled", reconciliationStatus);
                    command.Parameters.AddWithValue("@tranSimID", tranSimID);
                    // lastTransactionIDRead is set by getDBTransactionHistory. Rows that arrived
                    // after that read are therefore not reconciled until the next history read.
                    command.Parameters.AddWithValue("@LastTransactionIDRead", lastTransactionIDRead);
                }
                int ret = command.ExecuteNonQuery();
                con.Close();
                string retStatus = (ret >= 1 ? "True" : "False");
                if (isTrace) { Log("updateTransactionReconciliationStatus", "DBConnection", "Closed", DateTime.Now); }
                Log("updateTransactionReconciliationStatus", "END", "Rows Affected : " + ret , DateTime.Now);

                return retStatus;
            }
            catch (Exception ex)
            {
                Log("updateTransactionReconciliationStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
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
        /// <summary>
        /// Generates a random string of digits
        /// </summary>
        /// <param name="intDigits"></param>
        /// <returns></returns>
        public string GenRandomSerialNum(int intDigits)
        {
            
            Random random = new Random();
            return new String(Enumerable.Repeat("0123456789", intDigits).Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Reserves the next transaction id by adding 1 to SystemIDs.LastTransactionID and reading
        /// the new value back through OUTPUT INSERTED in the same statement. Because the increment
        /// and the read happen in one UPDATE, two callers never get the same value from SQL Server.
        /// Returns 0 when the id is not positive or when anything fails, so 0 means "no id".
        /// </summary>
        private int GetTranIDonSimulation()
        {
            Log("GetTranIDonSimulation", "START", "No Parameters available", DateTime.Now);
            SqlConnection con = new SqlConnection(conString);
            try
            {
                if (con.State == System.Data.ConnectionState.Open)
                    con.Close();
                con.Open();
                if (con.State == System.Data.ConnectionState.Open)
                {
                    // Without a WHERE clause every row of SystemIDs is incremented, and only the
                    // first value read is returned.
                    string sqlforTranIDGeneration = "UPDATE SystemIDs SET LastTransactionID = LastTransactionID + 1 OUTPUT INSERTED.LastTransactionID";
                    SqlCommand cmd = new SqlCommand(sqlforTranIDGeneration, con);
                    SqlDataReader reader = cmd.ExecuteReader();
                    if (reader != null)
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                int lastID = Convert.ToInt32(reader["LastTransactionID"]);
                                // The connection is closed here because the method returns
                                // straight from inside the read loop.
                                con.Close();
                                if (lastID > 0)
                                {
                                    Log("GetTranIDonSimulation", "END", "TranIDonSimulation : "+ lastID, DateTime.Now);
                                    return lastID;
                                }
                                else
                                {
                                    return 0;
                                }
                            }
                            // Reached only if HasRows was true but Read returned no row.
                            return 0;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }

            }
            catch (Exception ex)
            {
                // Closing in the catch releases the connection that the successful path closes
                // inside the loop; this method has no finally block.
                con.Close();
                Log("GetTranIDonSimulation", "ERROR", "Exception Message : "+ ex.Message, DateTime.Now);
                return 0;
            }
        }

      
    }
}
