/*
 * Reads wallet rows and message templates from SQL Server, fills template placeholders from a user
 * and a transaction, and delivers messages either as rows in the User_Inbox table or through a
 * generated web-service proxy for push notifications. Each database method opens its own
 * SqlConnection from conString, runs one parameterized statement, closes the connection, and
 * closes it again in finally if an exception left it open. Every method writes START and END
 * entries through Log, plus connection entries when isTrace is set, and turns any exception into
 * an ERROR entry and a sentinel return value instead of throwing. FormatAmount is the shared
 * helper that renders each {Amount} value inside generateDynamicText.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Security;
using System.Data.SqlClient;
using ReconciliationService.Model;
using Microsoft.VisualBasic;
using AESEncryptDecrypt;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Looks up one active wallet, by userID when iban is left as the empty string and by the
        /// Number column otherwise; userID is ignored whenever iban is non-empty. Returns null both
        /// when no active row matches and when anything throws, so the result alone does not tell
        /// the two apart. A null iban makes iban.Equals throw, which the catch also turns into
        /// null.
        /// </summary>
        public Wallet getUserWalletByUserIDOrIBAN(int userID, String iban = "")
        {
            Wallet wallet = null;
            SqlCommand command = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {
                Log("getUserWalletByUserID", "START", "Parameters : userID : " + userID, DateTime.Now);
                con = new SqlConnection(conString);
                command = new SqlCommand();
                String strQuery = "";
                command.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                // Both branches open the connection; isTrace only decides whether an Opened entry
                // is logged first.
                if (isTrace)
                {
                    Log("getUserWalletByUserID", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                // With the empty-string default the lookup is by user, so a call with userID 5
                // alone queries userid 5, while a call with 5 and an iban "X" queries number X and
                // ignores 5.
                if (iban.Equals(""))
                {
                    strQuery = "select * from  WALLETS where userid=@userid and status='ACTIVE'";
                    command.CommandText = strQuery;
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@userid", userID);
                }
                else
                {
                    strQuery = "select * from  WALLETS where number=@number and status='ACTIVE'";
                    command.CommandText = strQuery;
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@number", iban);
                }
                reader = command.ExecuteReader();
                // The Wallet is created only when at least one row exists, which is what keeps the
                // return value null for an unknown user or number.
                if (reader.HasRows)
                {
                    wallet = new Wallet();
                    // If several ACTIVE rows match, each Read overwrites the same Wallet, so the
                    // fields end up from the last row the reader returns; the query has no ORDER
                    // BY, so which row that is depends on the server.
                    while (reader.Read())
                    {
                        // Each column maps DBNull to 0, 0.0m or the empty string; a non-null value
                        // is parsed from its ToString text, so a value that int.Parse or
                        // decimal.Parse rejects throws and ends in the catch with a null result.
                        wallet.UserID = reader["UserID"] == DBNull.Value ? 0 : int.Parse(reader["UserID"].ToString());
                        wallet.MaxBalanceAmount = reader["MaxBalanceAmount"] == DBNull.Value ? 0.0m : decimal.Parse(reader["MaxBalanceAmount"].ToString());
                        wallet.Number = reader["Number"] == DBNull.Value ? "" : reader["Number"].ToString();
                        wallet.Type = reader["Type"] == DBNull.Value ? "" : reader["Type"].ToString();
                        wallet.MaxMonthlyAmountReceived = reader["MaxMonthlyAmountReceived"] == DBNull.Value ? 0.0m : decimal.Parse(reader["MaxMonthlyAmountReceived"].ToString());
                        wallet.MaxDailyAmountReceived = reader["MaxDailyAmountReceived"] == DBNull.Value ? 0.0m : decimal.Parse(reader["MaxDailyAmountReceived"].ToString());
                        wallet.MaxWeeklyAmountReceived = reader["MaxWeeklyAmountReceived"] == DBNull.Value ? 0.0m : decimal.Parse(reader["MaxWeeklyAmountReceived"].ToString());
                        wallet.MaxCashoutAmount = reader["MaxCashoutAmount"] == DBNull.Value ? 0.0m : decimal.Parse(reader["MaxCashoutAmount"].ToString());
                    }
                }
                // Closed here on the success path; the finally block repeats the close only when
                // an exception left the connection open, so the connection is released on both
                // paths.
                con.Close();
                if (isTrace)
                {
                    Log("getUserWalletByUserID", "DBConnection", "Closed", DateTime.Now);
                }
                // serializeToJSON receives null when no wallet matched, so the END entry records
                // that case as well.
                Log("getUserWalletByUserID", "END", "Returned details : " + serializeToJSON(wallet), DateTime.Now);
                return wallet;
            }
            catch (Exception ex)
            {
                Log("getUserWalletByUserID", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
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
        /// Returns the Number of the user's ACTIVE wallet: the empty string when no row matches or
        /// the column is null, and null when an exception is caught, so "" and null mean different
        /// outcomes. With several active wallets the last row read wins, as in
        /// getUserWalletByUserIDOrIBAN.
        /// </summary>
        public string getWalletIBANByUserID(int UserID)
        {
            SqlCommand command = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {
                string iban = "";
                Log("getWalletIBANByUserID", "START", "Parameters : userID : " + UserID, DateTime.Now);
                con = new SqlConnection(conString);
                command = new SqlCommand();
                String strQuery = "";
                command.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getWalletIBANByUserID", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                // Only the Number column is selected, which is all the reader below touches.
                strQuery = "select Number from  WALLETS where UserID=@UserID and status='ACTIVE'";
                command.CommandText = strQuery;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@UserID", UserID);

                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        iban = reader["Number"] == DBNull.Value ? "" : reader["Number"].ToString();
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getWalletIBANByUserID", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getWalletIBANByUserID", "END", "Returned details : " + iban, DateTime.Now);
                return iban;
            }
            catch (Exception ex)
            {
                Log("getWalletIBANByUserID", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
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
        /// Builds a user-facing message: fetches the CurrentText template for functionName and
        /// eventType from DynamicText, substitutes the placeholders chosen by functionName, then
        /// replaces every EUR with the euro sign. Returns the empty string when anything throws,
        /// and also when no template row matches.
        /// </summary>
        public string generateDynamicText(string functionName, string eventType,ReconciliationService.Model.User_Master user,ReconciliationService.Model.Transaction transaction,decimal MaxBalance = 0)
        {
            SqlCommand command = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {
                string dynamicText = "";
                Log("generateDynamicText", "START", 
                    "Parameters : functionName : " + functionName +
                    ", type : " + eventType +
                    ", user : " + serializeToJSON(user) +
                    ", transaction : " + serializeToJSON(transaction), DateTime.Now);
                con = new SqlConnection(conString);
                command = new SqlCommand();
                String strQuery = "";
                command.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("generateDynamicText", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                // The notify-receiver template is always fetched in its Latin variant, whatever
                // the user's setting; this comparison lowercases the name but does not trim it,
                // while the switch below does both.
                if (functionName.ToLower().Equals("reverse wallettophone-notifyreceiver"))
                {
                    strQuery = "select * from DynamicText where functions=@functions and event=@event and IsLatin = 1";
                    command.CommandText = strQuery;
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@functions", functionName);
                    command.Parameters.AddWithValue("@event", eventType);
                }
                else
                {
                    // Language fallback in one query: the inner EXISTS asks whether a template
                    // with the user's IsLatin value exists for this function and event; if so the
                    // outer filter uses that value, otherwise it falls back to IsLatin = 1. A user
                    // with isLatinText 0 gets the IsLatin 0 row when one exists and the Latin row
                    // otherwise.
                    strQuery = "select * from DynamicText where functions=@functions and event=@event and IsLatin = case when exists (select * from dynamicText where functions= @functionsIf and event=@eventIf and IsLatin=@isLatinIf) then @isLatin else 1 end";
                    command.CommandText = strQuery;
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@functions", functionName);
                    command.Parameters.AddWithValue("@event", eventType);
                    command.Parameters.AddWithValue("@isLatin", user.isLatinText);
                    // The EXISTS subquery refers to its own parameter names, so the function,
                    // event and language values are bound a second time under those names.
                    command.Parameters.AddWithValue("@functionsIf", functionName);
                    command.Parameters.AddWithValue("@eventIf", eventType);
                    command.Parameters.AddWithValue("@isLatinIf", user.isLatinText);
                }
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    // Each row overwrites dynamicText, so with several matching templates the last
                    // one read is used; no row leaves it empty.
                    while (reader.Read())
                    {
                        dynamicText = reader["CurrentText"] == DBNull.Value ? "" : reader["CurrentText"].ToString();
                    }
                }
                // The connection is closed before substitution because everything after this works
                // on the fetched string and the in-memory user and transaction; the Closed trace
                // entry is only written after the switch.
                con.Close();
                // Placeholders are filled by plain string Replace, case-sensitive and on every
                // occurrence; a placeholder the chosen case does not handle stays in the text as
                // written, and a name matching no case gets no substitution. Matching is on the
                // lowercased, trimmed name, so "Approve PSD2 Refill " hits the "approve psd2
                // refill" case.
                switch (functionName.ToLower().Trim())
                {
                    case "reverse wallettocash - expired":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        // {Amount} goes through FormatAmount with the transaction's currency, so
                        // an amount of 1500 in EUR becomes 1,500.00, while an LBP or JPY amount
                        // gets no decimals.
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        break;
                    case "reverse wallettocash - canceled":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        break;
                    case "reverse wallettocash - blocked":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        break;
                    case "reverse wallettocash - error":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        break;
                    case "approve asb cash in":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        break;
                    case "approve external bank cash in":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        // Only this case fills {SenderName}, on top of the four placeholders
                        // shared with the ASB cash-in case.
                        dynamicText = dynamicText.Replace("{SenderName}", transaction.SenderName);
                        break;
                    // Both stacked labels share one body; empty case labels in C# lead into the
                    // next body.
                    case "reverse wallettoexternal":
                    case "reverse wallettoexternal-failedpaymentstatus":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        dynamicText = dynamicText.Replace("{ReceiverName}",transaction.ReceiverName);
                        break;
                    case "reverse accounttowallet":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        break;
                    case "reverse wallettophone":
                    case "approve gltowallet":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        dynamicText = dynamicText.Replace("{ReceiverName}", transaction.ReceiverName);
                        break;
                    // The lite-user limit cases add {CashIndaysToExpiry}, filled from the
                    // extCashInLimitExceeded_DaysToExpiry field as a plain number, and leave the
                    // user's name untouched.
                    case "approve asb cash in - maxbalancereached-liteuser":
                    case "approve asb cash in - maxdailyamountreceived-liteuser":
                    case "approve asb cash in - maxweeklyamountreceived-liteuser":
                    case "approve asb cash in - maxmonthlyamountreceived-liteuser":
                    case "approve external bank cash in - maxdailyamountreceived-liteuser":
                    case "approve external bank cash in - maxweeklyamountreceived-liteuser":
                    case "approve external bank cash in - maxmonthlyamountreceived-liteuser":
                    case "approve external bank cash in - maxbalancereached-liteuser":
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        dynamicText = dynamicText.Replace("{CashIndaysToExpiry}",extCashInLimitExceeded_DaysToExpiry.ToString());
                        break;
                    case "approve external bank cash in - maxmonthlyamountreceived":
                    case "approve external bank cash in - maxweeklyamountreceived":
                    case "approve external bank cash in - maxdailyamountreceived":
                    case "approve external bank cash in - maxbalancereached":
                    case "approve asb cash in - maxmonthlyamountreceived":
                    case "approve asb cash in - maxweeklyamountreceived":
                    case "approve asb cash in - maxdailyamountreceived":
                    case "approve asb cash in - maxbalancereached":
                    case "reminder cash in exceeded limit - liteuser - 0day":
                    case "reminder cash in exceeded limit - 0day":
                    case "reminder psd2 refill exceeded limit - liteuser - 0day":
                    case "reminder psd2 refill exceeded limit - 0day":
                    // These cases fill only {Currency} and {Amount}.
                    case "cash in expired":
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        break;
                    case "reminder cash in exceeded limit - liteuser":
                    case "reminder cash in exceeded limit":
                    case "reminder cash in exceeded limit - liteuser - 1day":
                    case "reminder cash in exceeded limit - 1day":
                    case "reminder psd2 refill exceeded limit - liteuser":
                    case "reminder psd2 refill exceeded limit":
                    case "reminder psd2 refill exceeded limit - liteuser - 1day":
                    case "reminder psd2 refill exceeded limit - 1day":
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        // Days left: the creation timestamp plus
                        // extCashInLimitExceeded_DaysToExpiry days, cut to its date, minus today's
                        // date, truncated to int. With a 7-day setting and a transaction created
                        // two days ago this yields 5; once the expiry date has passed the value
                        // goes negative.
                        dynamicText = dynamicText.Replace("{RemainingDaysToExpiry}",((int)(transaction.TimeStampCreated.AddDays(extCashInLimitExceeded_DaysToExpiry).Date - DateTime.Now.Date).TotalDays).ToString());
                        break;
                    // These gendered receiver cases fill only the two name placeholders.
                    case "reverse wallettophone-femalereceiver":
                    case "reverse wallettophone-malereceiver":
                        dynamicText = dynamicText.Replace("{Fname}", user.Fname);
                        dynamicText = dynamicText.Replace("{Lname}", user.Lname);
                        break;
                    case "approve psd2 refill - maxbalancereached-liteuser":
                    case "approve psd2 refill - maxdailyamountreceived-liteuser":
                    case "approve psd2 refill - maxweeklyamountreceived-liteuser":
                    case "approve psd2 refill - maxmonthlyamountreceived-liteuser":
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        // The bank label comes from the sender bank's stored name. A name
                        // containing "ASTRO" maps to the first label and one containing "BOC" maps
                        // to "BOC". A bank not in BankNamesDB or any other bank gives an empty string.
                        dynamicText = dynamicText.Replace("{BankName}", !BankNamesDB.ContainsKey(transaction.SenderBankID) ? "" :
                        BankNamesDB[transaction.SenderBankID].ToUpper().Contains("ASTRO") ? "Talmevo" :
                            BankNamesDB[transaction.SenderBankID].ToUpper().Contains("BOC") ? "BOC" : "");
                        // {PSD2HoursToExpiry} comes from cashIN_HoursToExpiry, a separate setting
                        // from the day count used by the cash-in cases.
                        dynamicText = dynamicText.Replace("{PSD2HoursToExpiry}", cashIN_HoursToExpiry.ToString());
                        break;
                    case "approve psd2 refill - maxbalancereached":
                    case "approve psd2 refill - maxmonthlyamountreceived":
                    case "approve psd2 refill - maxweeklyamountreceived":
                    case "approve psd2 refill - maxdailyamountreceived":
                    case "approve psd2 refill":
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        // Same bank-label mapping as the lite-user PSD2 cases above, without the
                        // expiry hours.
                        dynamicText = dynamicText.Replace("{BankName}", !BankNamesDB.ContainsKey(transaction.SenderBankID) ? "" :
                        BankNamesDB[transaction.SenderBankID].ToUpper().Contains("ASTRO") ? "Talmevo" :
                            BankNamesDB[transaction.SenderBankID].ToUpper().Contains("BOC") ? "BOC" : "");
                        break;
                    case "approve card refill":
                        dynamicText = dynamicText.Replace("{Currency}", transaction.Currency);
                        dynamicText = dynamicText.Replace("{Amount}", FormatAmount(transaction.Amount.ToString(), transaction.Currency));
                        // ReasonForTransfer is split on the literal "!#!" and the first piece,
                        // trimmed, is the card name: "Gold Card !#! x" gives "Gold Card". With no
                        // separator the whole text is used; a null ReasonForTransfer throws and
                        // the method returns the empty string.
                        string[] data = transaction.ReasonForTransfer.Split(new String[]{"!#!"},StringSplitOptions.None);
                        string cardName = data[0].Trim();
                        dynamicText = dynamicText.Replace("{CardName}", cardName);
                        // {Name} joins first and last name with one space, unlike the other cases,
                        // which fill {Fname} and {Lname} separately.
                        dynamicText = dynamicText.Replace("{Name}", user.Fname + " " + user.Lname);
                    break;
                }
                if (isTrace)
                {
                    Log("generateDynamicText", "DBConnection", "Closed", DateTime.Now);
                }
                Log("generateDynamicText", "END", "Returned dynamicText : " + dynamicText, DateTime.Now);
                // The euro swap runs on the finished text, after {Currency} has been filled, so
                // "1,500.00 EUR" is returned as "1,500.00 €"; any other EUR in the template is
                // replaced as well. The END entry above shows the text before this swap.
                return dynamicText.Replace("EUR","€");
            }
            catch (Exception ex)
            {
                // Any exception, for example from a null user or transaction reached by one of the
                // cases above, is logged and turns into the empty string.
                Log("generateDynamicText", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "";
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
        /// Inserts one message for inbox.UserID into User_Inbox with every status flag false and
        /// Generator set to Reconciliation. Returns the bool text "True" when exactly one row was
        /// inserted, "False" for any other count, and "error" when an exception is caught.
        /// </summary>
        public string sendMPInbox(ReconciliationService.Model.UserInbox inbox)
        {
            SqlCommand command = null;
            SqlConnection con = null;
            try
            {

                Log("sendMPInbox", "START",
                    "notification : " + serializeToJSON(inbox), DateTime.Now);
                con = new SqlConnection(conString);
                command = new SqlCommand();
                // The embedded line break and spaces only lay out the SQL text; SQL Server ignores
                // that whitespace.
                String strQuery = "insert into User_Inbox(UserID,Subject,Body,isDeleted,isRead,isViewed,isArchived,Generator,DateGenerated) values \r\n"
                                + "                                (@UserID,@Subject,@Body,@isDeleted,@isRead,@isViewed,@isArchived,@Generator,@DateGenerated)";
                command.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("sendMPInbox", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                command.CommandText = strQuery;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@UserID", inbox.UserID);
                command.Parameters.AddWithValue("@Subject", inbox.Subject);
                command.Parameters.AddWithValue("@Body", inbox.Body);
                command.Parameters.AddWithValue("@isDeleted", false);
                command.Parameters.AddWithValue("@isRead", false);
                command.Parameters.AddWithValue("@isViewed", false);
                command.Parameters.AddWithValue("@isArchived", false);
                command.Parameters.AddWithValue("@Generator", "Reconciliation");
                // DateGenerated is written as a twelve-digit local-time string at minute precision
                // (year, month, day, hour, minute), not as a DateTime, so readers of the column
                // must parse that format.
                command.Parameters.AddWithValue("@DateGenerated", DateTime.Now.ToString("yyyyMMddHHmm"));

                int rowsAffected = command.ExecuteNonQuery();
                con.Close();
                string result = (rowsAffected == 1).ToString();
                if (isTrace)
                {
                    Log("sendMPInbox", "DBConnection", "Closed", DateTime.Now);
                }
                Log("sendMPInbox", "END",
                    "Inbox Sent :  " + result + ", Rows Affected : " + rowsAffected, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("sendMPInbox", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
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
        /// Sends one push message through the generated proxy at PushNotificationURL. Returns
        /// "PASSED" once the proxy call returns without throwing, and "error" after any exception,
        /// including one from a null notification or model.
        /// </summary>
        public string sendPushNotificationToUser(ReconciliationService.Model.PushNotification notification)
        {
            try
            {
                string result = "NOT PASSED";
                Log("sendPushNotificationToUser", "START",
                    "notification : " + serializeToJSON(notification), DateTime.Now);

                ReconciliationService.PushNotificationMPService.MP pushNotifService = new ReconciliationService.PushNotificationMPService.MP();
                pushNotifService.Url = PushNotificationURL;
                // A URL containing HTTPS in any letter case installs a callback on
                // ServicePointManager, which is process-wide state: it applies to every later
                // HTTPS request in the process, not just this proxy, and is set again on each
                // call. The callback accepts a certificate only when validation reported no SSL
                // policy errors.
                if (pushNotifService.Url.ToUpper().Contains("HTTPS"))
                {
                    ServicePointManager.ServerCertificateValidationCallback =
        (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                }
                // Routing is by device model text: any model containing IPHONE in any case goes to
                // the iPhone method, and every other value, including an empty one, goes to
                // Android.
                if (notification.model.ToUpper().Contains("IPHONE"))
                {
                    // Both sends pass null as the fourth argument and forward flag, token, text
                    // and timestamp unchanged.
                    pushNotifService.SendPushMsg2iPhone(notification.flag, notification.token, notification.text, null,
                        notification.timestamp);
                }
                else
                {
                    pushNotifService.SendPushMsg2Android(notification.flag, notification.token, notification.text, null,
                        notification.timestamp);
                }

                result = "PASSED";
                Log("sendPushNotificationToUser", "END", "VOID " + result, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("sendPushNotificationToUser", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }
        /// <summary>
        /// Formats a numeric string with comma thousands separators and exactly two decimals, or no
        /// decimals for LBP and JPY. Extra decimals are cut, not rounded: "1234567.891" with EUR
        /// gives "1,234,567.89" and "1234.5" with JPY gives "1,234".
        /// </summary>
        public String FormatAmount(String strAmountT, String strCurrency)
        {
            //START Format Amount
            try
            {
                String strAmount = strAmountT;
                // An integer string gets ".00" so the split below always yields a second element:
                // "1500" becomes "1500.00".
                if (!strAmount.Contains(".")) strAmount += ".00";
                // A limit of -1 returns every piece; only the first two are used, so "1.2.3" keeps
                // "2" as its decimal part.
                String[] arrAmount = Microsoft.VisualBasic.Strings.Split(strAmount, ".", -1,
                CompareMethod.Binary);
                String strBase = arrAmount[0];
                String strSeparated = "";
                // Walks the integer part from the rightmost character and prepends each one; after
                // every third character counted from the right, with more still to come, a comma
                // goes in front. For "1234567" commas land before 567 and before 234, giving
                // "1,234,567".
                for (int i = strBase.Length - 1; i >= 0; i -= 1)
                {
                    strSeparated = strBase[i] + strSeparated;
                    if ((strBase.Length - i) % 3 == 0 & (i > 0))
                    {
                        // The character before the boundary is parsed with int.Parse; a non-digit
                        // such as a minus sign there throws and the catch returns the original
                        // string, so "-123456" comes back unformatted while "-1234" becomes
                        // "-1,234".
                        if (int.Parse(strBase[i - 1].ToString()) <= 9 && int.Parse(strBase[i - 1].ToString()) >= 0)
                        {
                            strSeparated = "," + strSeparated;
                        }
                    }
                }
                // For LBP and JPY the decimal part is dropped without rounding: "999.99" gives
                // "999".
                if (strCurrency == "LBP" | strCurrency=="JPY") strAmount = strSeparated; else
                {
                    // Other currencies get the decimal part padded or cut to two characters: ""
                    // becomes "00", "5" becomes "50", and "891" becomes "89".
                    if (Microsoft.VisualBasic.Strings.Len(arrAmount[1]) == 0) arrAmount[1] = arrAmount[1] + "00";
                    else
                        if (Microsoft.VisualBasic.Strings.Len(arrAmount[1]) == 1) arrAmount[1] = arrAmount[1] + "0";
                    else
                            if (Microsoft.VisualBasic.Strings.Len(arrAmount[1]) > 2) arrAmount[1] =
                        arrAmount[1].Substring(0, 2);
                    strAmount = strSeparated + "." + arrAmount[1];
                }
                return strAmount;
            }
            catch (Exception ex)
            {
                // On any failure the raw input is returned, so a null strAmountT, which throws on
                // Contains, comes back as null.
                return strAmountT;
            }
            //END Format Amount
        }
    }
}
