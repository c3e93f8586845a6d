/*
 * Reads a user's approved credit transactions and balance through stored procedures, tests a new
 * incoming amount against a wallet's monthly, weekly and daily receive caps, and posts one
 * internal transfer between system accounts inside a single SQL transaction. The three database
 * methods each open their own SqlConnection from the shared conString and close it in a finally
 * block, so no connection is kept between calls. Failures are reported as return values rather
 * than thrown: null for the list reader and "error" for the string methods. CheckCreditLimits
 * takes a list shaped like the one getCreditTransactionsByUserID builds and relies on its CrAmount
 * and TimeStampTreated fields. The isTrace flag only adds log entries and never changes what is
 * done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;


using System.Web;
using System.Web.Profile;
using ReconciliationService.Model;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web.Configuration;





namespace ReconciliationService
{
    public partial class Global

    {

        /// <summary>
        /// Builds one Transaction per row that the GetCreditLimit stored procedure returns for
        /// userID. It passes the approved status name and a cutoff one year back. Returns an empty
        /// list when no rows come back and null when anything throws, including opening the
        /// connection or parsing a column, so a caller must tell these two outcomes apart.
        /// </summary>
        public List<Transaction> getCreditTransactionsByUserID(int userID)
        {
            Transaction transaction = null;
            List<Transaction> transactions = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dr = null;
            try
            {
                // Each Log call passes the method name, a phase label such as START, END or ERROR,
                // a message and the current time; every method in this file follows the same
                // pattern.
                Log("getCreditTransactionsByUserID", "START", "No Parameters are available", DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();
                // The list is created before any query runs, so a successful call with no rows
                // returns an empty list, never null.
                transactions = new List<Transaction>();
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }

                }

                // Tracing only adds the log entry, and Open runs on both branches. If Open throws,
                // the catch below logs the message and the method returns null.
                if (isTrace)
                {
                    Log("getCreditTransactionsByUserID", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }


                // GetCreditLimit receives three parameters: the enum name APPROVED as text, the
                // user id and the cutoff stamp. The parameters are cleared first, so the command
                // carries only these three.
                command.CommandText = "GetCreditLimit";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@StatusApproved", transactionStatus.APPROVED.ToString());
                command.Parameters.AddWithValue("@UserID", userID);
                // The cutoff is now minus one year. It is written in the same 15-character
                // yyMMddHHmmssfff pattern that is used to parse TimeStampTreated below: two digits
                // each for year, month, day, hour, minute and second, then three for milliseconds.
                string timeStampTreated = DateTime.Now.AddYears(-1).ToString("yyMMddHHmmssfff");
                command.Parameters.AddWithValue("@timestampTreated", timeStampTreated);

                dr = command.ExecuteReader();
                // HasRows only guards the loop; with no rows the loop would not run anyway, and
                // the list stays empty.
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        transaction = new Transaction();
                        // Amounts go through ToString and decimal.Parse under the current culture.
                        // A NULL column becomes an empty string, which Parse rejects, so one NULL
                        // amount makes the whole call return null instead of skipping the row.
                        transaction.CrAmount = decimal.Parse(dr["CrAmount"].ToString());
                        transaction.Amount = decimal.Parse(dr["Amount"].ToString());
                        // A NULL TranID is read as 0 rather than failing the call.
                        transaction.TranID = dr["TranID"] == DBNull.Value ? 0 : Int32.Parse(dr["TranID"].ToString());
                        // TranSimID has no NULL check, so a NULL here throws and the method
                        // returns null.
                        transaction.TranSimID = Int64.Parse(dr["TranSimID"].ToString());
                        // A NULL Status falls back to an empty string.
                        transaction.Status = dr["Status"] == DBNull.Value ? "" : dr["Status"].ToString();
                        // A NULL or empty TimeStampTreated becomes DateTime.MinValue. Any other
                        // value must match yyMMddHHmmssfff exactly, or ParseExact throws and the
                        // call returns null. A MinValue stamp is older than every window in
                        // CheckCreditLimits, so such a row still adds its CrAmount to the running
                        // total there but is never tested against a cap.
                        transaction.TimeStampTreated = dr["TimeStampTreated"] == DBNull.Value? DateTime.MinValue : dr["TimeStampTreated"].ToString().Equals("")? DateTime.MinValue: DateTime.ParseExact(dr["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null);
                        transactions.Add(transaction);
                    }
                }


                // The connection is closed here on success. The finally block closes it again only
                // if an exception left it open.
                connection.Close();
                if (isTrace)
                {
                    Log("getCreditTransactionsByUserID", "DBConnection", "Closed", DateTime.Now);
                }

                // The END entry records the list size, so a run that finds no rows logs 0 here
                // rather than an error.
                Log("getCreditTransactionsByUserID", "END", "List size : " + transactions.Count, DateTime.Now);
                return transactions;
            }
            catch (Exception ex)
            {
                Log("getCreditTransactionsByUserID", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // Null marks failure here and differs from the empty list that is returned when
                // the user simply has no matching credits.
                return null;
            }
            finally
            {
                // The finally block runs on every path, including after the catch has returned
                // null, and calls Close only while the state is Open.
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
        /// Returns the user's balance as text, read from the first row of the GetUserBalance
        /// procedure. When withHeld is true it adds the held balance from the second row. Any
        /// exception yields the string "error", so callers must check for that value before parsing
        /// the result as a number.
        /// </summary>
        public string getUserBalance(int userID, bool withHeld)
        {

            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dr = null;
            try
            {
                // Starts empty and is always reassigned below before it is returned.
                String returned = "";
                Log("getUserBalance", "START", "userID : " + userID + ", withHeld : " + withHeld, DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();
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
                    Log("getUserBalance", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }



                command.CommandText = "GetUserBalance";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Clear();
                // Takes the same status parameter as GetCreditLimit, the enum name APPROVED as
                // text, plus the user id.
                command.Parameters.AddWithValue("@StatusApproved", transactionStatus.APPROVED.ToString());
                command.Parameters.AddWithValue("@UserID", userID);
                // Both balances default to zero. A procedure that returns no rows therefore gives
                // "0", and a single row gives a held balance of 0.
                decimal userBalance = 0;
                decimal heldBalance = 0;
                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    // Rows are told apart only by their position. The first row's Balance is the
                    // user balance and the second row's is the held balance. Any further rows are
                    // read and ignored.
                    int count = 0;
                    while (dr.Read())
                    {
                        count++;
                       if(count==1)
                        {
                            // The first row has no NULL check. A NULL Balance becomes an empty
                            // string that decimal.Parse rejects, so the call returns "error".
                            userBalance = decimal.Parse(dr["Balance"].ToString());
                        }
                       else if(count==2 && dr["Balance"]!=DBNull.Value)
                        {
                            // A NULL held balance in the second row is skipped and leaves
                            // heldBalance at zero instead of failing the call.
                            heldBalance = decimal.Parse(dr["Balance"].ToString());
                        }


                    }
                }

                connection.Close();
                if (isTrace)
                {
                    Log("getUserBalance", "DBConnection", "Closed", DateTime.Now);
                }



                // The sum is computed as a decimal and then turned into text, with the separator
                // following the current culture. For example, userBalance 120.50 and heldBalance
                // 30 give "150.50" when withHeld is true and "120.50" when it is false, since
                // decimal addition keeps the larger scale of the two operands.
                returned = withHeld ? (userBalance + heldBalance) + "" : userBalance + "";

                
                Log("getUserBalance", "END", "userBalance : " + userBalance + ", heldBalance : " + heldBalance + ", returned balance : " + returned, DateTime.Now);



                return returned;
            }
            catch (Exception ex)
            {
                Log("getUserBalance", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // The literal "error" shares the return type with real balances, so it is the only
                // failure signal a caller gets.
                return "error";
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
        /// Checks the new amount, then adds each past CrAmount in sorted order, checking the
        /// running total against every limit window the item falls into. An empty result means
        /// no limit was exceeded, and "error" is returned on an exception, including a null list.
        /// </summary>
        public string CheckCreditLimits(List<Transaction> transactions, decimal amount, Wallet wallet)
        {
            try
            {


                // The running total starts at the new amount, so every comparison in the loop
                // counts the incoming credit plus the past credits read so far.
                decimal userCumulativeAmount = amount;
                string result = "";
                // List.Sort reorders the caller's list in place using Transaction's default
                // comparison. A null list throws here, before the START log entry is written.
                transactions.Sort();

                // The whole sorted list and the wallet are serialized into this log entry, so the
                // entry grows with the number of past credits.
                Log("CheckCreditLimits", "START", "Transactions : " + serializeToJSON(transactions) + ", amount = " + amount + ", wallet : " + serializeToJSON(wallet), DateTime.Now);

                // The new amount alone falls in every window, so it is checked first, also when
                // there are no past credits.
                if (wallet.MaxMonthlyAmountReceived != 0 && amount > wallet.MaxMonthlyAmountReceived) { result = "monthly limit exceeded"; }
                else if (wallet.MaxWeeklyAmountReceived != 0 && amount > wallet.MaxWeeklyAmountReceived) { result = "weekly limit exceeded"; }
                else if (wallet.MaxDailyAmountReceived != 0 && amount > wallet.MaxDailyAmountReceived) { result = "daily limit exceeded"; }

                // The loop also stops as soon as result is set. When the new amount alone already
                // breaks a cap, no past credit is examined and that first result is kept.
                for (int i = 0; result.Equals("") && i < transactions.Count; i++)
                {
                    userCumulativeAmount = userCumulativeAmount + transactions[i].CrAmount;
                    // The windows are checked in monthly, weekly, daily order, and a zero limit
                    // means no limit. As the credits come newest first, the running total at an
                    // item of a window holds only credits of that window, and the item is tested
                    // against each window it falls into. For example, with a monthly cap of 500,
                    // an amount of 100 and past credits of 300 and 150, the running total reaches
                    // 550 on the second credit and the result is "monthly limit exceeded".
                    if (wallet.MaxMonthlyAmountReceived != 0 && transactions[i].TimeStampTreated > DateTime.Now.AddMonths(-1))
                    {
                        // Comparisons are strict, so a running total exactly equal to the cap
                        // passes. A credit stamped exactly at a window's edge also falls outside
                        // it, because the window test uses greater-than.
                        if (userCumulativeAmount > wallet.MaxMonthlyAmountReceived)
                        {


                            result = "monthly limit exceeded";
                            // Break leaves the loop at the first window exceeded. An item that
                            // breaks both the monthly and the weekly cap therefore reports only
                            // the monthly one.
                            break;
                        }
                    }
                    // Take a monthly cap of 0, a weekly cap of 300, an amount of 100, and credits
                    // of 150 three days old and 100 ten days old. The total is 250 at the first
                    // credit, below 300. It is 350 at the second, but that credit is outside the
                    // seven-day window, so no cap is tested and the result stays empty.
                    if (wallet.MaxWeeklyAmountReceived != 0 && transactions[i].TimeStampTreated > DateTime.Now.AddDays(-7))
                    {
                        if (userCumulativeAmount > wallet.MaxWeeklyAmountReceived)
                        {

                            result = "weekly limit exceeded";
                            break;
                        }
                    }
                    // The daily window is the last 24 hours counted from the moment of this test,
                    // not the calendar day. Each window test reads DateTime.Now again, so the
                    // edges move slightly during one call.
                    if (wallet.MaxDailyAmountReceived != 0 && transactions[i].TimeStampTreated > DateTime.Now.AddDays(-1))
                    {
                        if (userCumulativeAmount > wallet.MaxDailyAmountReceived)
                        {

                            result = "daily limit exceeded";
                            break;
                        }
                    }
                }



                Log("CheckCreditLimits", "END", "Returned : " + result, DateTime.Now);
                // The returned value is empty or one of the three fixed messages above; "error"
                // comes only from the catch below.
                return result;

            }
            catch (Exception ex)
            {
                // Any exception ends here, such as a null list or a null wallet, and only its
                // message is logged.
                Log("CheckCreditLimits", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                return "error";
            }
        }

        /// <summary>
        /// Moves one internal transfer inside a single SqlTransaction. First the GL ledger row
        /// changes, then a GL_TranHistory row is written, then the source items are marked
        /// reconciled, then a mirror Transactions row is inserted unless type is cashback, then the
        /// GL row is reversed and the counterpart system account is adjusted. Any step that touches
        /// the wrong number of rows sets hasFailed, which skips the remaining steps and rolls
        /// everything back. Returns "success" or "error".
        /// </summary>
        public string approveInternalTransaction(Transaction internalTransaction, string type = "")
        {
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlTransaction transaction = null;
            // hasFailed records a row-count mismatch at any step. Every later step checks it, and
            // after the last step it decides between commit and rollback. Exceptions take a
            // separate path, through the catch that follows the steps.
            bool hasFailed = false;

            try
            {
                // status ends as "success" only after Commit, and every failure path handled
                // inside sets "error".
                String status = "";
                // logBalance collects one segment per account update, giving the account, the
                // direction, the amount and the new balance that the update returns. It is written
                // to the log only on commit with tracing on.
                string logBalance = "";



                Log("approveInternalTransaction", "START", "Parameters : internalTransaction:" + serializeToJSON(internalTransaction), DateTime.Now);


                connection = new SqlConnection(conString);

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }

                }


                if (isTrace)
                {
                    Log("approveInternalTransaction", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }


                command = connection.CreateCommand();
                // The name passed to BeginTransaction only labels the SQL Server transaction;
                // Commit and Rollback below are called without a name.
                transaction = connection.BeginTransaction("approveInternalTransaction");
                command.Connection = connection;
                // While a local transaction is pending, ADO.NET refuses to run a command whose
                // Transaction property is not set. Every step below therefore reuses this one
                // command object.
                command.Transaction = transaction;
                try
                {


                    // The first GL update sets the direction. Invitation and approved cashback
                    // debit GL, reversed cashback and WalletToVeltavel credit it. If the type or
                    // status matches none of these branches, CommandText stays empty and
                    // ExecuteReader throws, which sends control to the rollback catch below.
                    if (internalTransaction.Type.ToUpper().Trim().Equals("INVITATIONTOWALLET"))
                    {

                        command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";

                    }
                    else if (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()))
                    {
                        if (internalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.APPROVED.ToString().ToUpper()))
                        {
                            command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                        }
                        else if (internalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()))
                        {
                            command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                        }

                    }
                    else if (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()))
                    {
                        command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance  where Description =@Description and AccountNo=@AccountNo";

                    }

                    // The GL account is located by both GLDescription and GLAccountNo. If no row
                    // matches both, the update changes nothing and returns no row.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@Balance", internalTransaction.Amount);
                    command.Parameters.AddWithValue("@Description", GLDescription);
                    command.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                    // DateChanged is stored as a 15-character yyMMddHHmmssfff string, not as a
                    // date value.
                    command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                    // The OUTPUT clause returns the updated balance, so an empty reader means no
                    // account row was updated and the step counts as failed. If several rows
                    // matched, only the first balance is read into the log.
                    SqlDataReader dr1 = command.ExecuteReader();
                    if (!dr1.HasRows)
                    {
                        hasFailed = true;
                        // Each reader is closed before the next command runs. Unless the
                        // connection string enables multiple active result sets, a second command
                        // cannot execute while a reader is still open.
                        dr1.Close();
                    }
                    else
                    {
                        dr1.Read();
                        // The label mirrors the SQL chosen above: WalletToVeltavel and reversed
                        // cashback add to GL and log Credit, and the others subtract and log
                        // Debit. For an approved cashback of 25, the segment reads "/GL Account,
                        // Debit:25, Balance:" followed by the new GL balance.
                        logBalance += "/GL Account, " + (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()) ? "Credit" : internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()) && internalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()) ? "Credit" : "Debit") + ":" + internalTransaction.Amount + ", Balance:" + dr1[0];
                        dr1.Close();
                    }

                    if (!hasFailed)
                    {

                        //insert into gl_tran
                        command.CommandText = "Insert Into GL_TranHistory (TranSimID,TranType,TranStatus,Amount,TransferType,DateCreated) values (@TranSimID,@TranType,@TranStatus,@Amount,@TransferType,@DateCreated)";
                        // The history row keeps the raw Type and Status of the source transaction,
                        // not the upper-cased, trimmed forms used in the tests.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@TranSimID", internalTransaction.TranSimID);
                        command.Parameters.AddWithValue("@TranType", internalTransaction.Type);
                        command.Parameters.AddWithValue("@TranStatus", internalTransaction.Status);
                        command.Parameters.AddWithValue("@Amount", internalTransaction.Amount);
                        // This switch upper-cases Type but does not trim it, unlike the tests
                        // above. @TransferType is therefore added only when Type matches one of
                        // the three names exactly, apart from letter case. For any other Type the
                        // INSERT refers to an unsupplied parameter, SQL Server rejects it, and the
                        // exception path rolls everything back.
                        switch (internalTransaction.Type.ToUpper())
                        {
                            case "WALLETTOVELTAVEL":
                                command.Parameters.AddWithValue("@TransferType", "credit");
                                break;
                            case "INVITATIONTOWALLET":
                            case "CASHBACK":
                                command.Parameters.AddWithValue("@TransferType", "debit");
                                break;
                        }
                        // DateCreated uses yyyyMMddHHmmssfff, with a four-digit year and 17
                        // characters. The other stamps in this method use the 15-character form
                        // with a two-digit year.
                        command.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                        int affectedRow = command.ExecuteNonQuery();
                        // Exactly one history row must be written. Any other count sets hasFailed
                        // and skips every later step.
                        if (affectedRow != 1)
                        {
                            hasFailed = true;
                        }


                        //update transaction
                        if (!hasFailed)
                        {


                            // The type parameter, not internalTransaction.Type, decides the key.
                            // Cashback matches one row by TranID, every other type matches by
                            // TranSimID, so one simulation can reconcile several rows. Only "fewer
                            // than 1" counts as failure.
                            if (type.ToLower().Equals(transactionTypes.CashBack.ToString().ToLower()))
                            {
                                command.CommandText = "Update transactions set isReconciled=@isReconciled where TranID=@TranID";
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);
                                command.Parameters.AddWithValue("@TranID", internalTransaction.TranID);
                            }
                            else
                            {
                                command.CommandText = "Update transactions set isReconciled=@isReconciled where transimID=@tranSimID";
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);
                                command.Parameters.AddWithValue("@tranSimID", internalTransaction.TranSimID);
                            }
                            int numRowsAffected = command.ExecuteNonQuery();

                            // When the source row is not found by its key, numRowsAffected is 0
                            // and the transfer fails. The rollback then undoes the GL update and
                            // the history row that were already written.
                            if (numRowsAffected < 1)
                            {
                                hasFailed = true;
                            }
                            // numRowsInserted starts at 0, so the check after this block fails
                            // unless one of the branches leaves it at exactly 1.
                            int numRowsInserted = 0;
                            if (!hasFailed)
                            {


                                if (type.ToLower().Equals(transactionTypes.CashBack.ToString().ToLower()))
                                {
                                    // Cashback writes no mirror row. Setting the count to 1 lets
                                    // the following check pass without an insert.
                                    numRowsInserted = 1;
                                }
                                else
                                {

                                    // The mirror row records the internal leg as its own
                                    // transaction, marked approved and reconciled. It takes its
                                    // TranID from GetTranIDonSimulation and keeps the source's
                                    // TranSimID.
                                    command.CommandText = "INSERT INTO [dbo].[Transactions]\r\n" +
                                    "                               ([TranID]\r\n" +
                                    "                               ,[TranSimID]\r\n" +
                                    "                               ,[Type]\r\n" +
                                    "                               ,[Status]\r\n" +
                                    "                               ,[SenderID]\r\n" +
                                    "                               ,[ReceiverID]\r\n" +
                                    "                               ,[MerchantUserID]\r\n" +
                                    "                               ,[SenderName]\r\n" +
                                    "                               ,[ReceiverName]\r\n" +
                                    "                               ,[SenderAccount]\r\n" +
                                    "                               ,[ReceiverAccount]\r\n" +
                                    "                               ,[SenderPhone]\r\n" +
                                    "                               ,[ReceiverPhone]\r\n" +
                                    "                   \r\n" +
                                    "                               ,[SenderLocation]\r\n" +
                                    "                               ,[ReceiverLocation]\r\n" +
                                    "                               ,[SenderBankID]\r\n" +
                                    "                               ,[ReceiverBankID]\r\n" +
                                    "                               ,[Amount]\r\n" +
                                    "                               ,[Tips]\r\n" +
                                    "                               ,[Currency]\r\n" +
                                    "                               ,[DrAmount]\r\n" +
                                    "                               ,[CrAmount]\r\n" +
                                    "                               ,[DrCurrency]\r\n" +
                                    "                               ,[CrCurrency]\r\n" +
                                    "                               ,[Rate]\r\n" +
                                    "                               ,[CrossRate]\r\n" +
                                    "                               ,[DrCharge]\r\n" +
                                    "                               ,[CrCharge]\r\n" +
                                    "                          \r\n" +
                                    "                               ,[AuthenticationCode]\r\n" +
                                    "                               ,[ChannelID]\r\n" +
                                    "                               ,[TimeStampCreated]\r\n" +
                                    "                               ,[TimeStampTreated]\r\n" +
                                    "                               ,[ReferenceNo]\r\n" +
                                    "                               ,[ErrCode]\r\n" +
                                    "                               ,[ErrDesc]\r\n" +
                                    "                               ,[Comments]                          \r\n" +
                                    "                               ,[isReconciled]) \r\n" +
                                    "                    \r\n" +
                                    "                         VALUES\r\n" +
                                    "                               (@TranID, \r\n" +
                                    "                               @TranSimID, \r\n" +
                                    "                               @Type, \r\n" +
                                    "                               @Status, \r\n" +
                                    "                               @SenderID, \r\n" +
                                    "                               @ReceiverID, \r\n" +
                                    "                               @MerchantUserID,\r\n" +
                                    "                               @SenderName, \r\n" +
                                    "                               @ReceiverName, \r\n" +
                                    "                               @SenderAccount, \r\n" +
                                    "                               @ReceiverAccount, \r\n" +
                                    "                               @SenderPhone, \r\n" +
                                    "                               @ReceiverPhone, \r\n" +
                                    "                            \r\n" +
                                    "                             \r\n" +
                                    "                             \r\n" +
                                    "                               @SenderLocation, \r\n" +
                                    "                               @ReceiverLocation, \r\n" +
                                    "                               @SenderBankID, \r\n" +
                                    "                               @ReceiverBankID,\r\n" +
                                    "                               @Amount, \r\n" +
                                    "                               @Tips, \r\n" +
                                    "                               @Currency, \r\n" +
                                    "                               @DrAmount, \r\n" +
                                    "                               @CrAmount, \r\n" +
                                    "                               @DrCurrency,\r\n" +
                                    "                               @CrCurrency, \r\n" +
                                    "                               @Rate, \r\n" +
                                    "                               @CrossRate, \r\n" +
                                    "                               @DrCharge, \r\n" +
                                    "                               @CrCharge, \r\n" +
                                    "                          \r\n" +
                                    "                               @AuthenticationCode, \r\n" +
                                    "                               @ChannelID, \r\n" +
                                    "                               @TimeStampCreated, \r\n" +
                                    "                               @TimeStampTreated,\r\n" +
                                    "                               @ReferenceNo, \r\n" +
                                    "                               @ErrCode, \r\n" +
                                    "                               @ErrDesc, \r\n" +
                                    "                               @Comments, \r\n" +
                                    "                           \r\n" +
                                    "                               @isReconciled) ";

                                    command.Parameters.Clear();
                                    // Only invitation and WalletToVeltavel fill @Type, the names
                                    // and the accounts. A cashback type never gets here, and any
                                    // other type leaves those parameters undeclared and fails the
                                    // insert.
                                    command.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                                    // Reusing the source TranSimID ties the mirror row to the same
                                    // value that was used above to reconcile the source rows.
                                    command.Parameters.AddWithValue("@TranSimID", internalTransaction.TranSimID);
                                    switch (internalTransaction.Type.ToUpper())
                                    {
                                        case "INVITATIONTOWALLET":
                                            command.Parameters.AddWithValue("@Type", transactionTypes.InvitationToGL.ToString());
                                            command.Parameters.AddWithValue("@SenderName", "Invitation Account");
                                            command.Parameters.AddWithValue("@ReceiverName", "GL Account");
                                            command.Parameters.AddWithValue("@SenderAccount", InvitationAccountNo);
                                            command.Parameters.AddWithValue("@ReceiverAccount", GLAccountNo);
                                            break;
                                        case "WALLETTOVELTAVEL":
                                            command.Parameters.AddWithValue("@Type", transactionTypes.GLToVeltavel.ToString());
                                            command.Parameters.AddWithValue("@SenderName", "GL Account");
                                            command.Parameters.AddWithValue("@ReceiverName", "Veltavel Account");
                                            command.Parameters.AddWithValue("@SenderAccount", GLAccountNo);
                                            command.Parameters.AddWithValue("@ReceiverAccount", VeltavelAccountNo);
                                            break;

                                    }
                                    // Status is always APPROVED here, whatever
                                    // internalTransaction.Status holds.
                                    command.Parameters.AddWithValue("@Status", transactionStatus.APPROVED.ToString());
                                    // Sender, receiver and merchant ids are fixed at 0, and the
                                    // phone, location and bank fields at NULL, for every mirror
                                    // row.
                                    command.Parameters.AddWithValue("@SenderID", 0);
                                    command.Parameters.AddWithValue("@ReceiverID", 0);
                                    command.Parameters.AddWithValue("@MerchantUserID", 0);
                                    command.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                                    command.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                                    command.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                                    command.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                                    command.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                                    command.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                                    command.Parameters.AddWithValue("@Amount", internalTransaction.Amount);
                                    command.Parameters.AddWithValue("@Tips", 0);
                                    // Currency, the zero rates, the zero charges and Channel.SYSTEM
                                    // are fixed for every mirror row. The amounts come from
                                    // internalTransaction.
                                    command.Parameters.AddWithValue("@Currency", "EUR");
                                    // DrAmount and CrAmount are copied as given, while Amount
                                    // above is the same value that drives all three balance
                                    // updates.
                                    command.Parameters.AddWithValue("@DrAmount", internalTransaction.DrAmount);
                                    command.Parameters.AddWithValue("@CrAmount", internalTransaction.CrAmount);
                                    command.Parameters.AddWithValue("@DrCurrency", "EUR");
                                    command.Parameters.AddWithValue("@CrCurrency", "EUR");
                                    command.Parameters.AddWithValue("@Rate", 0);
                                    command.Parameters.AddWithValue("@CrossRate", 0);
                                    command.Parameters.AddWithValue("@DrCharge", 0);
                                    command.Parameters.AddWithValue("@CrCharge", 0);
                                    command.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                                    command.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                                    // The created and treated stamps come from two separate reads
                                    // of DateTime.Now, so they can differ by a few milliseconds.
                                    command.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    command.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    // ReferenceNo is copied from the source; the rollback logs and
                                    // notifications below identify the transfer by the same value.
                                    command.Parameters.AddWithValue("@ReferenceNo", internalTransaction.ReferenceNo);
                                    command.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                                    command.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                                    // Null or empty comments are stored as SQL NULL. AddWithValue
                                    // does not send a C# null as SQL NULL, so DBNull.Value is
                                    // bound instead.
                                    if (string.IsNullOrEmpty(internalTransaction.Comments))
                                    {

                                        command.Parameters.AddWithValue("@Comments", DBNull.Value);
                                    }
                                    else
                                    {

                                        command.Parameters.AddWithValue("@Comments", internalTransaction.Comments);
                                    }
                                    // The mirror row is written with isReconciled set to YES, the
                                    // same value set on the source rows above.
                                    command.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);
                                    numRowsInserted = command.ExecuteNonQuery();
                                }
                                // Both branches end here: the cashback shortcut sets 1, the insert
                                // sets its real count, and any count other than 1 fails the
                                // transfer.
                                if (numRowsInserted != 1)
                                {
                                    hasFailed = true;
                                }

                                if (!hasFailed)
                                {

                                    // These branches test the same Type and Status as the first GL
                                    // update, so any case none of them matches has already failed
                                    // there. The CommandText left over from the insert or
                                    // reconcile step is therefore never run again here. Each
                                    // branch applies the opposite sign to GL.
                                    if (internalTransaction.Type.ToUpper().Trim().Equals("INVITATIONTOWALLET"))
                                    {

                                        command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";

                                    }
                                    else if (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()))
                                    {
                                        if (internalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.APPROVED.ToString().ToUpper()))
                                        {
                                            command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                        }
                                        else if (internalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()))
                                        {
                                            command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                        }

                                    }
                                    else if (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()))
                                    {
                                        command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";

                                    }

                                    // The parameters are rebound because the reconcile and insert
                                    // steps cleared them. For an InvitationToWallet of 40, GL
                                    // falls by 40 in the first update and rises by 40 here. GL
                                    // thus ends where it started, and only the counterpart update
                                    // in the next step changes a balance overall.
                                    command.Parameters.Clear();
                                    command.Parameters.AddWithValue("@Balance", internalTransaction.Amount);
                                    command.Parameters.AddWithValue("@Description", GLDescription);
                                    command.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                                    command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                    // As with the first update, no returned row means the GL
                                    // account was not found, and the transfer fails.
                                    SqlDataReader dr2 = command.ExecuteReader();
                                    if (!dr2.HasRows)
                                    {
                                        hasFailed = true;
                                        dr2.Close();
                                    }
                                    else
                                    {
                                        dr2.Read();
                                        // The label is the reverse of the first GL segment:
                                        // WalletToVeltavel and reversed cashback log Debit here,
                                        // and the others log Credit.
                                        logBalance += "/GL Account, " + (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()) ? "Debit" : internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()) && internalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()) ? "Debit" : "Credit") + ":" + internalTransaction.Amount + ", Balance:" + dr2[0];
                                        dr2.Close();
                                    }

                                    if (!hasFailed)
                                    {
                                        // The counterpart account takes the same sign as the first
                                        // GL update. Invitation and approved cashback are debited,
                                        // reversed cashback and WalletToVeltavel are credited.
                                        // Each branch rebinds all four parameters because the
                                        // account description and number differ.
                                        if (internalTransaction.Type.ToUpper().Trim().Equals("INVITATIONTOWALLET"))
                                        {

                                            command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                            command.Parameters.Clear();
                                            command.Parameters.AddWithValue("@Balance", internalTransaction.Amount);
                                            command.Parameters.AddWithValue("@Description", InvitationDescription);
                                            command.Parameters.AddWithValue("@AccountNo", InvitationAccountNo);
                                            command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                        }
                                        else if (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()))
                                        {
                                            if (internalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.APPROVED.ToString().ToUpper()))
                                            {
                                                command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                            }
                                            else if (internalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()))
                                            {
                                                command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                            }
                                            // Both cashback statuses share one parameter set; only
                                            // the sign in CommandText differs.
                                            command.Parameters.Clear();
                                            command.Parameters.AddWithValue("@Balance", internalTransaction.Amount);
                                            command.Parameters.AddWithValue("@Description", CashBackDescription);
                                            command.Parameters.AddWithValue("@AccountNo", CashBackAccountNo);
                                            command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                        }
                                        else if (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()))
                                        {
                                            command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                            command.Parameters.Clear();
                                            command.Parameters.AddWithValue("@Balance", internalTransaction.Amount);
                                            command.Parameters.AddWithValue("@Description", VeltavelDescription);
                                            command.Parameters.AddWithValue("@AccountNo", VeltavelAccountNo);
                                            command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                        }

                                        // An empty reader here means the counterpart account row,
                                        // matched by its own description and number, was not
                                        // found. The transfer then fails after all earlier steps
                                        // have run, and the rollback undoes them.
                                        SqlDataReader dr3 = command.ExecuteReader();
                                        if (!dr3.HasRows)
                                        {
                                            hasFailed = true;
                                            dr3.Close();
                                        }
                                        else
                                        {
                                            dr3.Read();
                                            // The segment names the counterpart account by Type,
                                            // as Veltavel, Cashback or Invitation. It uses the
                                            // same Credit or Debit choice as the first GL segment.
                                            logBalance = logBalance + "/" +  (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()) ? "Veltavel" : (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()) ? "Cashback" : "Invitation")) + " Account, " + (internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()) ? "Credit" : internalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()) && internalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()) ? "Credit" : "Debit") + ":" + internalTransaction.Amount + ", Balance:" + dr3[0];
                                            dr3.Close();
                                        }


                                    }

                                }

                            }
                        }
                    }



                    // Only a run in which every step touched the expected rows reaches Commit, and
                    // all earlier writes become visible together.
                    if (!hasFailed)
                    {

                        // Commit comes before Close, because closing a connection with a pending
                        // transaction rolls that transaction back.
                        transaction.Commit();
                        connection.Close();

                        if (isTrace)
                        {
                            Log("approveInternalTransaction", "DBConnection", "Closed", DateTime.Now);
                            // The balance trail is logged only when tracing is on and only after
                            // the commit, so it never describes changes that were rolled back.
                            Log("approveInternalTransaction", "LOG BALANCE", logBalance, DateTime.Now);
                        }




                        status = "success";
                    }
                    else
                    {
                        // On a row-count failure the transaction is rolled back while the
                        // connection is still open, and the finally block closes it.
                        transaction.Rollback();
                        Log("approveInternalTransaction", "ERROR-Transaction RollBack. Reference Number : " + internalTransaction.ReferenceNo, "Wrong Number Of RowsAffected", DateTime.Now);
                        // The notification carries the type and reference number of the
                        // rolled-back transfer, with priority 1 and module RECONCILIATION.
                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back-" + internalTransaction.Type;
                        moduleNotification.body = "Wrong Number Of RowsAffected during " + internalTransaction.Type + " Transaction approval sql transaction. Reference Number : " + internalTransaction.ReferenceNo ;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;
                        string res = pushBOModuleNotification(moduleNotification);
                        // pushBOModuleNotification answers with a string. "false" or "error",
                        // ignoring letter case, counts as not delivered, and any other reply
                        // counts as delivered. The outcome only changes which log line is written;
                        // status stays "error" either way.
                        if (res.ToLower().Trim().Equals("false") || res.ToLower().Equals("error"))
                        {
                            Log("approveInternalTransaction", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during " + internalTransaction.Type + " Transaction approval sql transaction. Reference Number : " + internalTransaction.ReferenceNo ,
                        DateTime.Now);
                        }
                        else
                        {
                            Log("approveInternalTransaction", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during " + internalTransaction.Type + " Transaction approval sql transaction. Reference Number : " + internalTransaction.ReferenceNo,
                        DateTime.Now);
                        }
                        status = "error";
                    }
                }
                catch (Exception ex)
                {
                    // An exception from any step lands here, including the one thrown when no
                    // branch set CommandText for the first update. The rollback sits inside its
                    // own try because Rollback itself can throw, for example when the connection
                    // is no longer usable.
                    try
                    {
                        transaction.Rollback();
                        connection.Close();
                        // Here the connection is closed before the log entry, unlike the row-count
                        // path, which leaves closing to the finally block.
                        Log("approveInternalTransaction", "ERROR-Transaction RollBack. Reference Number : " + internalTransaction.ReferenceNo, "Exception Message : " + ex.Message, DateTime.Now);
                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back-" + internalTransaction.Type;
                        moduleNotification.body = "Exception occurred during " + internalTransaction.Type + " Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + internalTransaction.ReferenceNo;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;
                        string res = pushBOModuleNotification(moduleNotification);
                        if (res.ToLower().Trim().Equals("false") || res.ToLower().Equals("error"))
                        {
                            Log("approveInternalTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during " + internalTransaction.Type + " Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + internalTransaction.ReferenceNo,
                        DateTime.Now);
                        }
                        else
                        {
                            Log("approveInternalTransaction", "ERROR", "NOTIFIED => Exception occurred during " + internalTransaction.Type + " Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + internalTransaction.ReferenceNo,
                         DateTime.Now);
                        }
                        status = "error";
                    }
                    catch (Exception ex2)
                    {
                        // When the rollback fails, the connection is still closed. This
                        // notification subject leaves out the type, unlike the two subjects above.
                        connection.Close();
                        Log("approveInternalTransaction", "ERROR-Could Not Roll Back Transaction, Reference Number : " + internalTransaction.ReferenceNo, "Exception Message : " + ex2.Message, DateTime.Now);
                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back";
                        moduleNotification.body = "Exception occurred during " + internalTransaction.Type + " Transaction approval sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + internalTransaction.ReferenceNo;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;
                        string res = pushBOModuleNotification(moduleNotification);
                        if (res.ToLower().Trim().Equals("false") || res.ToLower().Equals("error"))
                        {
                            Log("approveInternalTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during " + internalTransaction.Type + " Transaction approval sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + internalTransaction.ReferenceNo,
                         DateTime.Now);
                        }
                        else
                        {
                            Log("approveInternalTransaction", "ERROR", "NOTIFIED => Exception occurred during " + internalTransaction.Type + " Transaction approval sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + internalTransaction.ReferenceNo,
                        DateTime.Now);
                        }
                        status = "error";
                    }
                }





                // The END entry is written for success and for every failure handled inside, each
                // with status already set.
                Log("approveInternalTransaction", "END", "Update Status : " + status, DateTime.Now);

                return status;
            }
            catch (Exception ex)
            {
                // Reached when opening the connection or beginning the transaction throws before
                // any step runs, or when one of the handlers above throws.
                Log("approveInternalTransaction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // The finally block closes any connection a path left open, including the
                // row-count rollback path, which does not close it itself.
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
