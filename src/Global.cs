/*
 * Holds the reconciliation service's shared configuration, together with its helpers for logging,
 * recording requests and calling the bank API, in one lazily created object. getInstance builds it
 * once from the application config and decrypts both connection strings. The set* methods then
 * copy values from dictionaries the callers supply, so each field they fill stays null, zero or
 * false until the matching setter has run. callWebService sends a request to the base URI chosen
 * by isProduction, records it with pushAPIRequestToDB and stores the reply with
 * updateAPIRequestResponse. Log writes to the log database and falls back to a dated text file
 * through logTextFile, and hideSecrets masks credentials before text is logged or stored.
 */
using ReconciliationService.Model;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

using AESEncryptDecrypt;

namespace ReconciliationService
{
    public partial class Global
    {

        //******************************************************


        //Talvirio Online Banking API settings
        public String talvirioBankApiURI;
        /// <summary>
        /// Credentials for the non-production environment, filled by setUtilities.
        /// getMemberVariables prints them with client_secret and password passed through
        /// maskSecret.
        /// </summary>
        public String client_id;
        public String client_secret;
        public String grant_type;
        public String scope;
        public String username;
        public String password;

        /// <summary>
        /// Production counterparts of the fields above, filled by setUtilities from keys that carry
        /// the PRODUCTION_ prefix. isProduction decides which of the two base URIs callWebService
        /// puts in front of each request's URL.
        /// </summary>
        public String PRODUCTION_talvirioBankApiURI;
        public String PRODUCTION_client_id;
        public String PRODUCTION_client_secret;
        public String PRODUCTION_grant_type;
        public String PRODUCTION_scope;
        public String PRODUCTION_username;
        public String PRODUCTION_password;

        /// <summary>
        /// Endpoint settings for the token, account, transaction, instant-cash and payment calls,
        /// filled by setUtilities. The test and production sets are kept side by side, and
        /// getMemberVariables prints all of them except the two payment entries.
        /// </summary>
        public String POSTToken;
        public String GETAccountDetails;
        public String GETAccountTransactions;
        public String GETPayment;
        public String GETInstantCashDetails;

        public String PRODUCTION_POSTToken;
        public String PRODUCTION_GETAccountTransactions;
        public String PRODUCTION_GETAccountDetails;
        public String PRODUCTION_GETInstantCashDetails;
        public String PRODUCTION_GETPayment;

        public String PushNotificationURL;

        //JCC ACS Query Service URL
        public String JCCQueryServiceURL;
        public String PRODUCTION_JCCQueryServiceURL;

        //Sending SMS
        public String SMSUsername;
        /// <summary>
        /// Filled by setSMSConfigUtilities, one dictionary key per field.
        /// </summary>
        public String SMSPassword;
        public String SMSSender;
        public String SMSSenderID;



        //Sending Cards Payments Configuration
        //--jcc
        public String JCCMerchantID;
        /// <summary>
        /// Filled by setJCCConfig. Every value is kept as a string except the payment interval,
        /// which is parsed to an int.
        /// </summary>
        public String JCCPassword;
        public String JCCAcquiererID;
        public String JCCLastRecDateFrom;
        public String JCCLastRecDateTo;
        public String JCCRecDay;
        public String JCCRecTime;
        public int JCCPaymentInterval;

        //Wallet instant transactions simulation time
        public Double TranSimulationTimeMinutely;
        /// <summary>
        /// Filled together with the two simulation times by setSysConfigUtilities.
        /// </summary>
        public String mobileNbrsToAlert;
        public Double MaxInwardTranSimulationTimeMinutely;

        //******************************************************

        public double extCashInLimitExceeded_DaysToExpiry;
        public double cashIN_HoursToExpiry;
        public double extTrsf_HoursToExpiry;
        public double walletToExit_DaysToExpiry;
        public Double srv_TimerDelay;
        public Double srv_minutesToNotifyMaintenance;
        public Boolean srv_autoSwitch;
        public Boolean sendSMSToReceiver;
        public Double limitExceeded_HoursToRemind;

        //Debit/Credit Accounts
        public String GLDescription;
        /// <summary>
        /// This number and description pair, and each pair below, is filled by setAccounts from
        /// keys named exactly like the fields.
        /// </summary>
        public String GLAccountNo;

        //Debit/Credit Accounts
        public String JCCGLDescription;
        public String JCCGLAccountNo;

        public String IXRIRIODescription;
        public String IXRIRIOAccountNo;

        public String GULDescription;
        public String GULAccountNo;

        public String VeltavelDescription;
        public String VeltavelAccountNo;

        public String CashBackDescription;
        public String CashBackAccountNo;

        public String InvitationDescription;
        public String InvitationAccountNo;
        public String OnlineIXRIRIODescription;
        public String LoyaltyPointsDescription;
        public String LoyaltyPointsAccountNo;
        public String ChargesDescription;
        public String ChargesAccountNo;

        //Dictionary<String, String> with bank id as key and bank description as value
        public Dictionary<String, String> BankNamesDB;
        public Dictionary<String, String> BankAccountsDB;

        //API tokens values
        public bool isProduction;
        public ReconciliationService.Model.Token APIToken;

        //SQL DB
        public String conString;
        /// <summary>
        /// conString reaches the database that holds SysAccounts, which updateIXRIRIOBalance uses.
        /// LogConString reaches the database holding REC_Logs and REC_API_Requests.
        /// </summary>
        public String LogConString;

        //******************************************************
        //SINGLETON Instance
        private static Global selfInstance = null;
        //Json Serializer
        private System.Web.Script.Serialization.JavaScriptSerializer JSONserializer;
        /// <summary>
        /// Read from appSettings in the constructor rather than from a setter dictionary.
        /// </summary>
        public Double defaultTimerDelay;
        public string JSONContent;
        public string URLEncodedContent;
        public string srvName;
        public Boolean isTrace;
        public int lastTransactionIDRead;         //Last processed TransactionID
        public int AccountTransactionsAPI_DaysBack;



        /// <summary>
        /// Runs once, from getInstance. Both connection strings are stored encrypted in the config
        /// and are decrypted with a fixed key. Convert gives 0 or false for a missing app setting,
        /// so an absent isTrace turns trace logging off and an absent defaultTimerDelay becomes 0.
        /// </summary>
        private Global()
        {
            AESEncDecryption aes = new AESEncDecryption();
            conString = aes.AesDecryptString(ConfigurationManager.ConnectionStrings["ReconciliationConnectionString"].ConnectionString, "<AES_KEY>");
            LogConString = aes.AesDecryptString(ConfigurationManager.ConnectionStrings["LogsConnectionString"].ConnectionString, "<AES_KEY>");

            defaultTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultTimerDelay"]);
            AccountTransactionsAPI_DaysBack = Convert.ToInt32(ConfigurationManager.AppSettings["AccountTransactionsAPI_DaysBack"]);
            srvName = ConfigurationManager.AppSettings["srvName"];
            isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
            JSONContent = ConfigurationManager.AppSettings["JSONContent"];
            URLEncodedContent = ConfigurationManager.AppSettings["URLEncodedContent"];
            JSONserializer = new JavaScriptSerializer();
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object afterwards, so every
        /// caller shares one set of fields. If the constructor throws, the exception reaches the
        /// first caller and selfInstance stays null, so the next call tries again.
        /// </summary>
        public static Global getInstance()
        {
            if (selfInstance == null)
            {
                selfInstance = new Global();
            }
            return selfInstance;
        }

        /// <summary>
        /// Keeps the caller's dictionaries by reference rather than copying them, so later changes
        /// the caller makes to them show up here and in getMemberVariables.
        /// </summary>
        public void setBanksDB(Dictionary<String, String> bankNamesDB, Dictionary<String, String> bankAccountsDB)
        {
            this.BankNamesDB = bankNamesDB;
            this.BankAccountsDB = bankAccountsDB;
        }

        /// <summary>
        /// Each key is read with the dictionary indexer. A missing key throws KeyNotFoundException,
        /// which leaves the fields before it assigned and the ones after it unchanged.
        /// </summary>
        public void setAccounts(Dictionary<String, String> accounts)
        {
            this.GLDescription = accounts["GLDescription"];
            this.GLAccountNo = accounts["GLAccountNo"];

            this.JCCGLDescription = accounts["JCCGLDescription"];
            this.JCCGLAccountNo = accounts["JCCGLAccountNo"];

            this.IXRIRIODescription = accounts["IXRIRIODescription"];
            this.IXRIRIOAccountNo = accounts["IXRIRIOAccountNo"];

            this.GULDescription = accounts["GULDescription"];
            this.GULAccountNo = accounts["GULAccountNo"];

            this.VeltavelDescription = accounts["VeltavelDescription"];
            this.VeltavelAccountNo = accounts["VeltavelAccountNo"];

            this.InvitationDescription = accounts["InvitationDescription"];
            this.InvitationAccountNo = accounts["InvitationAccountNo"];

            // Only the description is read for the online wallet account; updateIXRIRIOBalance pairs
            // it with IXRIRIOAccountNo.
            this.OnlineIXRIRIODescription = accounts["OnlineIXRIRIODescription"];


            this.LoyaltyPointsDescription = accounts["LoyaltyPointsDescription"];
            this.LoyaltyPointsAccountNo = accounts["LoyaltyPointsAccountNo"];

            this.ChargesDescription = accounts["ChargesDescription"];
            this.ChargesAccountNo = accounts["ChargesAccountNo"];


            this.CashBackAccountNo = accounts["CashBackAccountNo"];
            this.CashBackDescription = accounts["CashBackDescription"];

        }
        /// <summary>
        /// Each value is turned into a string and parsed. double.Parse follows the current culture,
        /// so "1.5" reads as 1.5 where the dot is the decimal sign but fails where the comma is.
        /// bool.Parse accepts "True" or "false" in any case but throws on "1".
        /// </summary>
        public void setRecConfigUtilities(Dictionary<String, object> recConfigUtilities)
        {
            //String srv_TimerDelay
            this.srv_TimerDelay = double.Parse(recConfigUtilities["srv_TimerDelay"].ToString());
            //String cashIN_HoursToExpiry
            this.cashIN_HoursToExpiry = double.Parse(recConfigUtilities["cashIN_HoursToExpiry"].ToString());
            //String walletToExit_DaysToExpiry
            this.walletToExit_DaysToExpiry = double.Parse(recConfigUtilities["walletToExit_DaysToExpiry"].ToString());
            //String extTrsf_HoursToExpiry
            this.extTrsf_HoursToExpiry = double.Parse(recConfigUtilities["extTrsf_HoursToExpiry"].ToString());
            //String srv_autoSwitch
            this.srv_autoSwitch = bool.Parse(recConfigUtilities["srv_autoSwitch"].ToString());
            //String srv_minutesToNotifyMaintenance
            this.srv_minutesToNotifyMaintenance = double.Parse(recConfigUtilities["srv_minutesToNotifyMaintenance"].ToString());
            //String extCashInLimitExceeded_DaysToExpiry
            this.extCashInLimitExceeded_DaysToExpiry = double.Parse(recConfigUtilities["extCashInLimitExceeded_DaysToExpiry"].ToString());
            //String limitExceeded_HoursToRemind
            this.limitExceeded_HoursToRemind = double.Parse(recConfigUtilities["limitExceeded_HoursToRemind"].ToString());
            //String sendSMSToReceiver
            this.sendSMSToReceiver = bool.Parse(recConfigUtilities["sendSMSToReceiver"].ToString());
        }

        /// <summary>
        /// The source key for the acquirer field ends in a lowercase "Id", unlike the field name.
        /// int.Parse throws on a value such as "5.0" or an empty one, and this leaves the string
        /// fields above it already set.
        /// </summary>
        public void setJCCConfig(Dictionary<String, object> jccConfig)
        {
            this.JCCMerchantID = jccConfig["JCCMerchantID"].ToString();
            this.JCCPassword = jccConfig["JCCPassword"].ToString();
            this.JCCAcquiererID = jccConfig["JCCAcquiererId"].ToString();
            this.JCCLastRecDateFrom = jccConfig["JCCLastRecDateFrom"].ToString();
            this.JCCLastRecDateTo = jccConfig["JCCLastRecDateTo"].ToString();
            this.JCCRecDay = jccConfig["JCCRecDay"].ToString();
            this.JCCRecTime = jccConfig["JCCRecTime"].ToString();
            this.JCCPaymentInterval = int.Parse(jccConfig["JCCPaymentInterval"].ToString());
        }
        /// <summary>
        /// The two simulation times are parsed as doubles. mobileNbrsToAlert is stored as the
        /// single string it arrives as.
        /// </summary>
        public void setSysConfigUtilities(Dictionary<String, Object> sysConfigUtilities)
        {
            //TranSimulationTimeMinutely
            this.TranSimulationTimeMinutely = double.Parse(sysConfigUtilities["TranSimulationTimeMinutely"].ToString());
            this.mobileNbrsToAlert = sysConfigUtilities["mobileNbrsToAlert"].ToString();
            this.MaxInwardTranSimulationTimeMinutely = double.Parse(sysConfigUtilities["MaxInwardTranSimulationTimeMinutely"].ToString());
        }
        /// <summary>
        /// Copies the four SMS values as given. A missing key throws before the remaining fields
        /// are set.
        /// </summary>
        public void setSMSConfigUtilities(Dictionary<String, String> smsConfigUtilities)
        {
            this.SMSSender = smsConfigUtilities["SMSSender"];
            this.SMSSenderID = smsConfigUtilities["SMSSenderID"];
            this.SMSUsername = smsConfigUtilities["SMSUsername"];
            this.SMSPassword = smsConfigUtilities["SMSPassword"];
        }
        public void setServiceUtilities(Dictionary<String, Object> serviceutilities)
        {
            // callWebService reads this flag to choose its base URI. bool.Parse throws on anything
            // other than a true or false string, and a failing call leaves the previous value,
            // which is false before any call.
            this.isProduction = bool.Parse(serviceutilities["isProduction"].ToString());
        }
        public void setUtilities(Dictionary<String, String> utilities)
        {
            // Copies both the test and the production values without choosing between them. A
            // missing key throws KeyNotFoundException partway through the list.
            this.JCCQueryServiceURL = utilities["JCCQueryServiceURL"];
            this.PRODUCTION_JCCQueryServiceURL = utilities["PRODUCTION_JCCQueryServiceURL"];


            this.talvirioBankApiURI = utilities["talvirioBankApiURI"];
            this.client_id = utilities["client_id"];
            this.client_secret = utilities["client_secret"];
            this.grant_type = utilities["grant_type"];
            this.scope = utilities["scope"];
            this.username = utilities["username"];
            this.password = utilities["password"];

            this.PRODUCTION_talvirioBankApiURI = utilities["PRODUCTION_talvirioBankApiURI"];
            this.PRODUCTION_client_id = utilities["PRODUCTION_client_id"];
            this.PRODUCTION_client_secret = utilities["PRODUCTION_client_secret"];
            this.PRODUCTION_grant_type = utilities["PRODUCTION_grant_type"];
            this.PRODUCTION_scope = utilities["PRODUCTION_scope"];
            this.PRODUCTION_username = utilities["PRODUCTION_username"];
            this.PRODUCTION_password = utilities["PRODUCTION_password"];

            this.POSTToken = utilities["POSTToken"];
            this.GETAccountDetails = utilities["GETAccountDetails"];
            this.GETAccountTransactions = utilities["GETAccountTransactions"];
            this.GETInstantCashDetails = utilities["GETInstantCashDetails"];

            this.PRODUCTION_POSTToken = utilities["PRODUCTION_POSTToken"];
            this.PRODUCTION_GETAccountTransactions = utilities["PRODUCTION_GETAccountTransactions"];
            this.PRODUCTION_GETAccountDetails = utilities["PRODUCTION_GETAccountDetails"];
            this.PRODUCTION_GETInstantCashDetails = utilities["PRODUCTION_GETInstantCashDetails"];


            this.PushNotificationURL = utilities["PushNotificationURL"];
            this.GETPayment = utilities["GETPayment"];
            this.PRODUCTION_GETPayment = utilities["PRODUCTION_GETPayment"];
        }

        /// <summary>
        /// Builds a multi-line text of the current settings for logging, each entry starting after
        /// a comma and a CRLF. The two bank dictionaries are serialized as JSON, and the four API
        /// credentials pass through maskSecret. Null fields print as empty text, and numbers follow
        /// the current culture, so 1.5 prints as 1.5 or 1,5.
        /// </summary>
        public string getMemberVariables()
        {
            String message =
                "\r\nbankNamesDB:" + serializeToJSON(BankNamesDB) +
                ",\r\nBankAccountsDB:" + serializeToJSON(BankAccountsDB) +

                ",\r\nlimitExceeded_HoursToRemind:" + limitExceeded_HoursToRemind +
                ",\r\nmobileNbrsToAlert:" + mobileNbrsToAlert +


                ",\r\nVeltavelDescription:" + VeltavelDescription +
                ",\r\nVeltavelAccountNo:" + VeltavelAccountNo +

                ",\r\nChargesDescription:" + ChargesDescription +
                ",\r\nChargesAccountNo:" + ChargesAccountNo +

                ",\r\n InvitationDescription:" + InvitationDescription +
                ",\r\nInvitationAccountNo:" + InvitationAccountNo +

                ",\r\n GLDescription:" + GLDescription +
                ",\r\nGLAccountNo:" + GLAccountNo +

                ",\r\nJCCGLDescription:" + JCCGLDescription +
                ",\r\nJCCGLAccountNo:" + JCCGLAccountNo +

                ",\r\nIXRIRIODescription:" + IXRIRIODescription +
                ",\r\nIXRIRIOAccountNo:" + IXRIRIOAccountNo +

                ",\r\nGULDescription:" + GULDescription +
                ",\r\nGULAccountNo:" + GULAccountNo +

                ",\r\nsrv_TimerDelay:" + srv_TimerDelay +
                ",\r\ncashIN_HoursToExpiry:" + cashIN_HoursToExpiry +
                ",\r\nwalletToExit_DaysToExpiry:" + walletToExit_DaysToExpiry +
                ",\r\nextTrsf_HoursToExpiry:" + extTrsf_HoursToExpiry +
                ",\r\nsrv_minutesToNotifyMaintenance:" + srv_minutesToNotifyMaintenance +

                ",\r\nTranSimulationTimeMinutely:" + TranSimulationTimeMinutely +
                ",\r\nMaxInwardTranSimulationTimeMinutely:" + MaxInwardTranSimulationTimeMinutely +


                ",\r\nisProduction:" + isProduction.ToString() +
                ",\r\ntalvirioBankApiURI:" + talvirioBankApiURI +
                ",\r\nclient_id:" + client_id +
                ",\r\nclient_secret:" + maskSecret(client_secret) +
                ",\r\nscope:" + scope +
                ",\r\ngrant_type:" + grant_type +
                ",\r\nusername:" + username +
                ",\r\npassword:" + maskSecret(password) +

                ",\r\nPRODUCTION_talvirioBankApiURI:" + PRODUCTION_talvirioBankApiURI +
                ",\r\nPRODUCTION_client_id:" + PRODUCTION_client_id +
                ",\r\nPRODUCTION_client_secret:" + maskSecret(PRODUCTION_client_secret) +
                ",\r\nPRODUCTION_scope:" + PRODUCTION_scope +
                ",\r\nPRODUCTION_grant_type:" + PRODUCTION_grant_type +
                ",\r\nPRODUCTION_username:" + PRODUCTION_username +
                ",\r\nPRODUCTION_password:" + maskSecret(PRODUCTION_password) +

                ",\r\nPOSTToken:" + POSTToken +
                ",\r\nGETAccountDetails:" + GETAccountDetails +
                ",\r\nGETAccountTransactions:" + GETAccountTransactions +
                ",\r\nGETInstantCashDetails:" + GETInstantCashDetails +

                ",\r\nPRODUCTION_POSTToken:" + PRODUCTION_POSTToken +
                ",\r\nPRODUCTION_GETAccountDetails:" + PRODUCTION_GETAccountDetails +
                ",\r\nPRODUCTION_GETAccountTransactions:" + PRODUCTION_GETAccountTransactions +
                ",\r\nPRODUCTION_GETInstantCashDetails:" + PRODUCTION_GETInstantCashDetails +

                ",\r\nPushNotificationURL:" + PushNotificationURL +
                ",\r\nextCashInLimitExceeded_DaysToExpiry:" + extCashInLimitExceeded_DaysToExpiry;




            return message;
        }

        /// <summary>
        /// Null or empty values come back unchanged, so a dump still shows that a secret is
        /// missing. Any other value, whatever its length, becomes four asterisks, so "abc" gives
        /// "****".
        /// </summary>
        private static string maskSecret(String secret)
        {
            return string.IsNullOrEmpty(secret) ? secret : "****";
        }

        /// <summary>
        /// Inserts one REC_Logs row on the log database, tagged with srvName. Exceptions raised
        /// inside the try are caught here and the event goes to the text file instead.
        /// </summary>
        public void Log(String eventName, String eventType, String description, DateTime date)
        {
            SqlCommand cmd = null; SqlConnection con = null;
            try
            {


                // Each call builds its own connection, so the methods below can call Log while
                // they hold their own open connection.
                con = new SqlConnection(this.LogConString);
                cmd = new System.Data.SqlClient.SqlCommand();
                String sql = "insert into REC_Logs (srv_Name,eventName,eventType,description,date) " +
                    "values (@srv_Name,@eventName,@eventType,@description,@date) ";

                cmd.CommandText = sql;
                cmd.Connection = con;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@srv_Name", this.srvName);
                cmd.Parameters.AddWithValue("@eventName", eventName);
                cmd.Parameters.AddWithValue("@eventType", eventType);
                cmd.Parameters.AddWithValue("@description", description);
                // The date is stored as a 17-digit yyyyMMddHHmmssfff string, so a time of
                // 09:05:03.120 gives 090503120 as its last nine digits.
                cmd.Parameters.AddWithValue("@date", date.ToString("yyyyMMddHHmmssfff"));


                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                con.Open();
                // ExecuteNonQuery returns the number of inserted rows. Any count other than one
                // also sends the event to the text file.
                int res = cmd.ExecuteNonQuery();
                con.Close();


                if (res != 1)
                {
                    // logTextFile returns false once the line is written and true when writing
                    // throws, so this loop retries the file write up to three times.
                    for (int retry = 0; retry < 3 && logTextFile(eventName, eventType, description, date); retry++) { }
                }

            }
            catch (Exception ex)
            {
                logTextFile("ERROR", "Exception in LogService Function", ex.Message, DateTime.Now);
                // The exception text is written to the file first, then the original event is
                // tried up to three times, so the event survives when the log database cannot be
                // reached, and a file that cannot be written does not hold the caller.
                for (int retry = 0; retry < 3 && logTextFile(eventName, eventType, description, date); retry++) { }
            }
            finally
            {
                // Closes the connection when an exception left it open between Open and Close.
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true on failure and false on success, the reverse of the usual convention,
        /// because Log uses the result as a "retry again" flag in its loops.
        /// </summary>
        public bool logTextFile(String eventName, String eventType, String description, DateTime date)
        {
            try
            {
                // The folder comes from the current time, not from the event's date. The path is
                // the exe folder, then ReconciliationLogs/yyyy/MM/dd, then dd.txt, so day 07
                // writes to .../07/07.txt.
                String exeFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                String logFolder = exeFolder + "/ReconciliationLogs/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd");
                // CreateDirectory creates every missing level and does nothing when the folder
                // already exists.
                System.IO.Directory.CreateDirectory(logFolder);

                String fileName = logFolder + "/" + DateTime.Now.ToString("dd") + ".txt";
                // Append mode creates the file when it is absent and writes at its end, so the
                // lines of one day build up in one file.
                System.IO.FileStream file = new System.IO.FileStream(fileName, System.IO.FileMode.Append, System.IO.FileAccess.Write);

                System.Text.StringBuilder messageToWrite = new System.Text.StringBuilder();
                // The date is appended in DateTime's default current-culture form, unlike the
                // 17-digit database form. The description is wrapped in quotes without escaping.
                messageToWrite.Append("eventName : ").Append(eventName).
                    Append(", eventType : ").Append(eventType).
                    Append(", description : \"").Append(description).
                    Append("\", date : ").Append(date);

                // Closing the writer closes the file, also when writing throws.
                using (StreamWriter sw = new StreamWriter(file))
                {
                    sw.WriteLine(messageToWrite.ToString());
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }

        }

        /// <summary>
        /// Inserts one REC_API_Requests row and returns its new id as a string. OUTPUT inserted.id
        /// makes ExecuteScalar return that id, and the (int) cast needs the column to be an int.
        /// Any failure, the cast included, yields the string "error", which callWebService checks
        /// before it updates the row.
        /// </summary>
        public string pushAPIRequestToDB(Model.RestAPIRequest APIrequest)
        {
            SqlCommand cmd = null; SqlConnection con = null;
            try
            {
                // The whole request, body and headers included, is written to the log as JSON
                // before the insert, with its credentials and tokens masked.
                Log("pushAPIRequestToDB", "START", hideSecrets(serializeToJSON(APIrequest)), DateTime.Now);

                con = new SqlConnection(this.LogConString);
                cmd = new System.Data.SqlClient.SqlCommand();

                String sql = "insert into REC_API_Requests( methodType,URL,contentType,body,headers,response,requireAuthorization,DateCreated,httpStatus) " +
               " output inserted.id values ( @methodType,@URL,@contentType,@body,@headers,@response,@requireAuthorization,@DateCreated,@httpStatus) ";

                cmd.Connection = con;

                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                // With isTrace on, the opening and closing of the connection are logged too, and
                // each such Log call opens its own connection to the same log database.
                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = sql;
                cmd.Parameters.Clear();

                // Null or empty text fields are stored as "". Body and headers are masked, while
                // the response is stored as it is.
                cmd.Parameters.AddWithValue("@methodType", string.IsNullOrEmpty(APIrequest.methodType) ? "" : APIrequest.methodType);
                cmd.Parameters.AddWithValue("@URL", string.IsNullOrEmpty(APIrequest.URL) ? "" : APIrequest.URL);
                cmd.Parameters.AddWithValue("@contentType", string.IsNullOrEmpty(APIrequest.contentType) ? "" : APIrequest.contentType);
                cmd.Parameters.AddWithValue("@body", string.IsNullOrEmpty(APIrequest.body) ? "" : hideSecrets(APIrequest.body));
                // The headers are serialized to JSON, so {"Authorization":"Bearer x"} reaches
                // hideSecrets and is stored as {"Authorization":"***"}.
                cmd.Parameters.AddWithValue("@headers", string.IsNullOrEmpty(serializeToJSON(APIrequest.headers)) ? "" : hideSecrets(serializeToJSON(APIrequest.headers)));
                cmd.Parameters.AddWithValue("@response", string.IsNullOrEmpty(APIrequest.response) ? "" : APIrequest.response);
                cmd.Parameters.AddWithValue("@requireAuthorization", APIrequest.requireAuthorization);
                // Uses the same 17-digit timestamp format as Log.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@httpStatus", string.IsNullOrEmpty(APIrequest.httpStatus) ? "" : APIrequest.httpStatus);
               


                int generatedId = (int)cmd.ExecuteScalar();
                con.Close();


                // An id of 1 or more prints as True in the END entry.
                string userAdded = (generatedId >= 1).ToString();

                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Closed", DateTime.Now);
                } 

                Log("pushAPIRequestToDB", "END", "API added : " + userAdded + ", GeneratedID : " + generatedId, DateTime.Now);

                return generatedId.ToString();
            }
            catch (Exception ex)
            {
                Log("pushAPIRequestToDB", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // Callers have to compare the result with "error" before they parse it as an id.
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the response text and HTTP status onto the row with the given id. An id that
        /// matches no row changes nothing and logs "updated : False". Errors are logged, not
        /// thrown, and the START entry carries the response exactly as passed in.
        /// </summary>
        public void updateAPIRequestResponse(String response, int apiId, String httpStatus)
        {

            SqlCommand cmd = null; SqlConnection con = null;
            try
            {
                Log("updateAPIRequestResponse", "START", "Parameters : APIid= " + apiId + ", response = " + response, DateTime.Now);

                con = new SqlConnection(this.LogConString);
                cmd = new System.Data.SqlClient.SqlCommand();

                String sql = "update  REC_API_Requests set response=@response, httpStatus=@httpStatus where id=@apiId";

                cmd.Connection = con;

                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = sql;
                cmd.Parameters.Clear();

                cmd.Parameters.AddWithValue("@response", string.IsNullOrEmpty(response) ? "" : response);
                cmd.Parameters.AddWithValue("@httpStatus", string.IsNullOrEmpty(httpStatus) ? "" : httpStatus);
                cmd.Parameters.AddWithValue("@apiId", apiId);

                int rowsaffected = cmd.ExecuteNonQuery();
                con.Close();


                // True only when exactly one row took the update.
                string updateStatus = (rowsaffected == 1).ToString();

                if (isTrace)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Closed", DateTime.Now);
                }

                Log("updateAPIRequestResponse", "END", "API id : " + apiId + " updated : " + updateStatus, DateTime.Now);


            }
            catch (Exception ex)
            {
                Log("updateAPIRequestResponse", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

       

        /// <summary>
        /// Writes the given book balance to the wallet row in SysAccounts, found by the online
        /// wallet description and IXRIRIOAccountNo, so setAccounts must have run first.
        /// </summary>
        public void updateIXRIRIOBalance(Decimal bookBalance)
        {

            SqlCommand cmd = null; SqlConnection con = null;
            try
            {
                Log("updateIXRIRIOBalance", "START", "Parameters : BookBalance= " + bookBalance, DateTime.Now);

                // Uses the main connection string, not the log one, because SysAccounts is reached
                // through it.
                con = new SqlConnection(this.conString);
                cmd = new System.Data.SqlClient.SqlCommand();

                cmd.Connection = con;

                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateIXRIRIOBalance", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }



                String sql = "update SysAccounts set DateChanged=@DateChanged, Balance =@Balance "
                  + " where Description =@Description and AccountNo=@AccountNo";

                cmd.CommandText = sql;
                cmd.Parameters.Clear();

                cmd.Parameters.AddWithValue("@Balance", bookBalance);
                cmd.Parameters.AddWithValue("@Description", OnlineIXRIRIODescription);
                cmd.Parameters.AddWithValue("@AccountNo", IXRIRIOAccountNo);
                // DateChanged uses a two-digit year, yyMMddHHmmssfff, which gives 15 digits, while
                // the log tables store 17 digits with the full year.
                cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                int rowsaffected = cmd.ExecuteNonQuery();
                con.Close();


                // With no row matching the description and account number, "rowsAffected : 0" and
                // "updateStatus : False" are logged and nothing else happens. Two matching rows
                // are both updated, and that also logs False.
                string updateStatus = (rowsaffected == 1).ToString();

                if (isTrace)
                {
                    Log("updateIXRIRIOBalance", "DBConnection", "Closed", DateTime.Now);
                }

                Log("updateIXRIRIOBalance", "END", "rowsAffected : " + rowsaffected + ", updateStatus : " + updateStatus, DateTime.Now);


            }
            catch (Exception ex)
            {
                Log("updateIXRIRIOBalance", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// All JSON work goes through the one JavaScriptSerializer created in the constructor.
        /// </summary>
        public String serializeToJSON(object obj)
        {
            return (JSONserializer.Serialize(obj));
        }

        public T deserializeJSON<T>(String str)
        {

            // Throws when str is not valid JSON for T, since nothing is caught here.
            return JSONserializer.Deserialize<T>(str);

        }

        /// <summary>
        /// Masks the values of credentials and tokens in a form body, a JSON text or a header list,
        /// so that bank API requests and responses are logged and stored without them.
        /// </summary>
        public String hideSecrets(String text)
        {
            // The key must not follow a letter. "grant_type=password&password=abc" keeps its first
            // "password", which is followed by & rather than = or :, and becomes
            // "grant_type=password&password=***". An optional backslash and quote on each side of
            // = or : cover form, JSON and escaped JSON, so
            // {"access_token":"xyz","expires_in":3600} becomes
            // {"access_token":"***","expires_in":3600}. The value ends at &, a quote, a backslash,
            // a comma or }. Case is ignored, and null text throws.
            return Regex.Replace(text, "(?<![a-z])((?:client_secret|password|access_token|refresh_token|authorization)\\\\?\"?\\s*[=:]\\s*\\\\?\"?)[^&\"\\\\,}]*", "$1***", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Sends api to the bank API and writes the reply back into the same object, which is why
        /// it is passed by ref. api.URL is appended to the chosen base URI as plain text, so
        /// together the two must form the whole address with the slashes it needs.
        /// </summary>
        public void callWebService(ref Model.RestAPIRequest api)
        {
            // Declared outside the try so the WebException handler can tell whether the request
            // row exists. It stays "" when the failure comes before pushAPIRequestToDB.
            String apiid = "";
            try
            {
                Log("callWebService", "START", "Parameters : " + hideSecrets(serializeToJSON(api)), DateTime.Now);

                HttpWebRequest request = (System.Net.WebRequest.Create((isProduction ? this.PRODUCTION_talvirioBankApiURI : this.talvirioBankApiURI) + api.URL) as HttpWebRequest);
                // 180000 ms is three minutes and covers both getting the request stream and
                // waiting for the response. KeepAlive false closes the connection after each call.
                request.Timeout = 180000;
                request.KeepAlive = false;
                request.Method = api.methodType;


                if (api.headers != null)
                {
                    foreach (var keyValuePair in api.headers)
                    {
                        request.Headers.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }
                if (api.requireAuthorization)
                {
                    // Sends the default credentials of the account the process runs under.
                    request.UseDefaultCredentials = true;
                }

                // Any method other than GET, in any case and with surrounding spaces, gets a body.
                // api.body must be non-null here, and ContentLength is the UTF-8 byte count, so
                // "é" counts as two bytes.
                if (!api.methodType.Trim().ToLower().Equals("get"))
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(api.body);
                    request.ContentLength = buffer.Length;
                    request.ContentType = api.contentType;
                    Stream postStream = request.GetRequestStream();
                    postStream.Write(buffer, 0, buffer.Length);
                    postStream.Close();
                }
                // The row is written after the body is sent and before the response is read, so a
                // request that then times out or fails still has a row for the catch block to
                // fill.
                apiid = pushAPIRequestToDB(api);

                HttpWebResponse response = (request.GetResponse() as HttpWebResponse);
                StreamReader responsestream = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                String apiResult = responsestream.ReadToEnd();
                responsestream.Close();


                // Only a real id is updated: "" means the insert step was never reached, and
                // "error" means it failed.
                if (!string.IsNullOrEmpty(apiid) && !apiid.Equals("0") && !apiid.Equals("error"))
                {
                    // The stored response is masked, and the status is the enum name, so OK rather
                    // than 200.
                    updateAPIRequestResponse(hideSecrets(apiResult), int.Parse(apiid), response.StatusCode.ToString());
                }
                else
                {
                    if (isTrace)
                    {
                        Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now);

                    }
                }

                // The caller receives the response text unmasked.
                api.response = apiResult;
                api.httpStatus = response.StatusCode.ToString();

                Log("callWebService", "END", "Response : " + hideSecrets(apiResult), DateTime.Now);
            }
            catch (WebException wex)
            {
                // GetResponse also throws WebException for HTTP error statuses. Then wex.Response
                // holds the reply: its body, such as an error JSON for a 400, becomes
                // api.response, and its status name, such as BadRequest, becomes httpStatus.
                // Without a reply, as on a timeout, the message is used and httpStatus is empty.
                Log("callWebService", "ERROR", "WebException message : " + wex.Message, DateTime.Now);
                var httpResponse = wex.Response as HttpWebResponse;

                String strError = "";
                if (httpResponse == null)
                {
                    strError = "WebException Error Message : " + wex.Message;
                }
                else
                {
                    StreamReader errorReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                    strError = errorReader.ReadToEnd();
                    errorReader.Close();
                }


                if (!string.IsNullOrEmpty(apiid) && !apiid.Equals("0") && !apiid.Equals("error"))
                {
                    updateAPIRequestResponse(strError, int.Parse(apiid), httpResponse == null ? "" : httpResponse.StatusCode.ToString());
                }
                else
                {
                    if (isTrace)
                    {
                        Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now);

                    }
                }

                api.response = strError;
                api.httpStatus = httpResponse == null ? "" : httpResponse.StatusCode.ToString();
            }
            catch (Exception ex)
            {
                // Any other exception is only logged. api.response and api.httpStatus keep
                // whatever they held before the call, so callers cannot count on them being reset.
                Log("callWebService", "ERROR", "Exception message : " + ex.Message, DateTime.Now);

            }
        }

    }
}
