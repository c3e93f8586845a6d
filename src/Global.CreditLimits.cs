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
        /// Reads the user's approved credits whose treated stamp lies within the last year, using
        /// the same "yyMMddHHmmssfff" text format as the column. Returns an empty list when there
        /// are no rows, and null on any exception, so callers must check for null before
        /// CheckCreditLimits sorts the list.
        /// </summary>
        public List<Transaction> getCreditTransactionsByUserID(int userID)
        {
            Transaction transaction = null;
            List<Transaction> transactions = null;
            SqlCommand comand = null;
            SqlConnection connection = null;
            SqlDataReader dr = null;
            try
            {
                String status = "";
                Log("getCreditTransactionsByUserID", "START", "No Parameters are available", DateTime.Now);

                connection = new SqlConnection(conString);
                comand = new SqlCommand();
                transactions = new List<Transaction>();
                comand.Connection = connection;

                // The connection was just created, so it is never open here. The check has no
                // effect.
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }

                }

                if (isTrace)
                {
                    Log("getCreditTransactionsByUserID", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }


                comand.CommandText = "GetCreditLimit";
                comand.CommandType = CommandType.StoredProcedure;
                comand.Parameters.Clear();
                comand.Parameters.AddWithValue("@StatusApproved", transactionStatus.APPROVED.ToString());
                comand.Parameters.AddWithValue("@UserID", userID);
                // The cutoff is sent as text in the column's own format. For example, 2024-03-05
                // 14:07:09.123 minus one year becomes "230305140709123". Both this string and the
                // stored stamps start with the year, so they sort by time when compared as text.
                string timeStampTreated = DateTime.Now.AddYears(-1).ToString("yyMMddHHmmssfff");
                comand.Parameters.AddWithValue("@timestampTreated", timeStampTreated);

                dr = comand.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        transaction = new Transaction();
                        // CrAmount, Amount and TranSimID are parsed without a DBNull check, so a
                        // NULL in any of them throws and the whole call returns null.
                        transaction.CrAmount = decimal.Parse(dr["CrAmount"].ToString());
                        transaction.Amount = decimal.Parse(dr["Amount"].ToString());
                        transaction.TranID = dr["TranID"] == DBNull.Value ? 0 : Int32.Parse(dr["TranID"].ToString());
                        transaction.TranSimID = Int64.Parse(dr["TranSimID"].ToString());
                        transaction.Status = dr["Status"] == DBNull.Value ? "" : dr["Status"].ToString();
                        // A NULL or empty stamp becomes DateTime.MinValue, which is never newer
                        // than any of the windows in CheckCreditLimits.
                        transaction.TimeStampTreated = dr["TimeStampTreated"] == DBNull.Value? DateTime.MinValue : dr["TimeStampTreated"].ToString().Equals("")? DateTime.MinValue: DateTime.ParseExact(dr["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null);
                        transactions.Add(transaction);
                    }
                }


                connection.Close();
                if (isTrace)
                {
                    Log("getCreditTransactionsByUserID", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getCreditTransactionsByUserID", "END", "List size : " + transactions.Count, DateTime.Now);
                return transactions;
            }
            catch (Exception ex)
            {
                Log("getCreditTransactionsByUserID", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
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
        /// The stored procedure is read by row position. Row 1 holds the available balance and row
        /// 2, when present and non-NULL, holds the held balance. With withHeld set, the two are
        /// summed. For example, 100 and 25 give "125".
        /// </summary>
        public string getUserBalance(int userID, bool withHeld)
        {

            SqlCommand comand = null;
            SqlConnection connection = null;
            SqlDataReader dr = null;
            try
            {
                String returned = "";
                Log("getUserBalance", "START", "userID : " + userID + ", withHeld : " + withHeld, DateTime.Now);

                connection = new SqlConnection(conString);
                comand = new SqlCommand();
                comand.Connection = connection;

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



                comand.CommandText = "GetUserBalance";
                comand.CommandType = CommandType.StoredProcedure;
                comand.Parameters.Clear();
                comand.Parameters.AddWithValue("@StatusApproved", transactionStatus.APPROVED.ToString());
                comand.Parameters.AddWithValue("@UserID", userID);
                decimal userBalance = 0;
                decimal heldBalance = 0;
                dr = comand.ExecuteReader();
                if (dr.HasRows)
                {
                    int count = 0;
                    while (dr.Read())
                    {
                        count++;
                       // Rows after the second are read and ignored.
                       if(count==1)
                        {
                            userBalance = decimal.Parse(dr["Balance"].ToString());
                        }
                       else if(count==2 && dr["Balance"]!=DBNull.Value)
                        {
                            heldBalance = decimal.Parse(dr["Balance"].ToString());
                        }


                    }
                }

                connection.Close();
                if (isTrace)
                {
                    Log("getUserBalance", "DBConnection", "Closed", DateTime.Now);
                }



                returned = withHeld ? (userBalance + heldBalance) + "" : userBalance + "";

                
                Log("getUserBalance", "END", "userBalance : " + userBalance + ", heldBalance : " + heldBalance + ", returned balance : " + returned, DateTime.Now);



                return returned;
            }
            catch (Exception ex)
            {
                Log("getUserBalance", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // Failure is reported as the string "error", not as an exception, so callers must
                // compare the text before parsing it as a number.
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


                decimal userCummulativeAmount = amount;
                string result = "";
                // Sort relies on Transaction's IComparable, so the order in which amounts
                // accumulate depends on that comparison.
                transactions.Sort();

                Log("CheckCreditLimits", "START", "Transactions : " + serializeToJSON(transactions) + ", amount = " + amount + ", wallet : " + serializeToJSON(wallet), DateTime.Now);

                // The new amount alone falls in every window, so it is checked first, also when
                // there are no past credits.
                if (wallet.MaxMonthlyAmountReceived != 0 && amount > wallet.MaxMonthlyAmountReceived) { result = "monthly limit exceeded"; }
                else if (wallet.MaxWeeklyAmountReceived != 0 && amount > wallet.MaxWeeklyAmountReceived) { result = "weekly limit exceeded"; }
                else if (wallet.MaxDailyAmountReceived != 0 && amount > wallet.MaxDailyAmountReceived) { result = "daily limit exceeded"; }

                for (int i = 0; result.Equals("") && i < transactions.Count; i++)
                {
                    userCummulativeAmount = userCummulativeAmount + transactions[i].CrAmount;
                    // The windows are checked in monthly, weekly, daily order, and a zero limit
                    // means no limit. As the credits come newest first, the running total at an
                    // item of a window holds only credits of that window, and the item is tested
                    // against each window it falls into. For example, with a monthly cap of 500,
                    // an amount of 100 and past credits of 300 and 150, the running total reaches
                    // 550 on the second credit and the result is "monthly limit exceeded".
                    if (wallet.MaxMonthlyAmountReceived != 0 && transactions[i].TimeStampTreated > DateTime.Now.AddMonths(-1))
                    {
                        if (userCummulativeAmount > wallet.MaxMonthlyAmountReceived)
                        {


                            result = "monthly limit exceeded";
                            break;
                        }
                    }
                    if (wallet.MaxWeeklyAmountReceived != 0 && transactions[i].TimeStampTreated > DateTime.Now.AddDays(-7))
                    {
                        if (userCummulativeAmount > wallet.MaxWeeklyAmountReceived)
                        {

                            result = "weekly limit exceeded";
                            break;
                        }
                    }
                    if (wallet.MaxDailyAmountReceived != 0 && transactions[i].TimeStampTreated > DateTime.Now.AddDays(-1))
                    {
                        if (userCummulativeAmount > wallet.MaxDailyAmountReceived)
                        {

                            result = "daily limit exceeded";
                            break;
                        }
                    }
                }



                Log("CheckCreditLimits", "END", "Returned : " + result, DateTime.Now);
                return result;

            }
            catch (Exception ex)
            {
                Log("CheckCreditLimits", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                return "error";
            }
        }

        /// <summary>
        /// Moves one internal transfer inside a single SqlTransaction. First the GL ledger row
        /// changes, then a GL_TranHistory row is written, then the source items are marked
        /// reconciled, then a mirror Transactions row is inserted unless type is cashback, then the
        /// GL row is reversed and the counterpart system account is adjusted. Any step that touches
        /// the wrong number of rows sets toReturn, which skips the remaining steps and rolls
        /// everything back. Returns "success" or "error".
        /// </summary>
        public string approveInternalTransaction(Transaction InternalTransaction, string type = "")
        {
            SqlCommand comand = null;
            SqlConnection connection = null;
            SqlTransaction transaction = null;
            bool toReturn = false;

            try
            {
                String status = "";
                string logBalance = "";



                Log("approveInternalTransaction", "START", "Parameters : InternalTransaction:" + serializeToJSON(InternalTransaction), DateTime.Now);


                // The connection is opened fresh on every call. The command is bound to both the
                // connection and the transaction, because SqlClient requires every command on a
                // connection with an open transaction to carry that transaction.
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


                comand = connection.CreateCommand();
                transaction = connection.BeginTransaction("approveInternalTransaction");
                comand.Connection = connection;
                comand.Transaction = transaction;
                try
                {


                    // The first GL update sets the direction. Invitation and approved cashback
                    // debit GL, reversed cashback and WalletToVeltavel credit it. If the type or
                    // status matches none of these branches, CommandText stays empty and
                    // ExecuteReader throws, which sends control to the rollback catch below.
                    if (InternalTransaction.Type.ToUpper().Trim().Equals("INVITATIONTOWALLET"))
                    {

                        comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";

                    }
                    else if (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()))
                    {
                        if (InternalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.APPROVED.ToString().ToUpper()))
                        {
                            comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                        }
                        else if (InternalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()))
                        {
                            comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                        }

                    }
                    else if (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()))
                    {
                        comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance  where Description =@Description and AccountNo=@AccountNo";

                    }

                    comand.Parameters.Clear();
                    comand.Parameters.AddWithValue("@Balance", InternalTransaction.Amount);
                    comand.Parameters.AddWithValue("@Description", GLDescription);
                    comand.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                    comand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                    // Because of OUTPUT inserted.balance, the update returns one row per account
                    // it changed. No row means no SysAccounts entry matched this description and
                    // account number, so the transfer is aborted.
                    SqlDataReader dr1 = comand.ExecuteReader();
                    if (!dr1.HasRows)
                    {
                        toReturn = true;
                        dr1.Close();
                    }
                    else
                    {
                        dr1.Read();
                        logBalance += "/GL Account, " + (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()) ? "Credit" : InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()) && InternalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()) ? "Credit" : "Debit") + ":" + InternalTransaction.Amount + ", Balance:" + dr1[0]; ;
                        // The reader has to be closed before the command runs again on this
                        // connection, because without MARS a second ExecuteReader or
                        // ExecuteNonQuery would throw while a reader is still open.
                        dr1.Close();
                    }

                    if (!toReturn)
                    {

                        //insert into gl_tran
                        comand.CommandText = "Insert Into GL_TranHistory (TranSimID,TranType,TranStatus,Amount,TransferType,DateCreated) values (@TranSimID,@TranType,@TranStatus,@Amount,@TransferType,@DateCreated)";
                        comand.Parameters.Clear();
                        comand.Parameters.AddWithValue("@TranSimID", InternalTransaction.TranSimID);
                        comand.Parameters.AddWithValue("@TranType", InternalTransaction.Type.ToString());
                        comand.Parameters.AddWithValue("@TranStatus", InternalTransaction.Status);
                        comand.Parameters.AddWithValue("@Amount", InternalTransaction.Amount);
                        // TransferType is set only for these three uppercased types. Any other
                        // type leaves @TransferType undeclared and the insert fails, which rolls
                        // the transaction back.
                        switch (InternalTransaction.Type.ToUpper())
                        {
                            case "WALLETTOVELTAVEL":
                                comand.Parameters.AddWithValue("@TransferType", "credit");
                                break;
                            case "INVITATIONTOWALLET":
                            case "CASHBACK":
                                comand.Parameters.AddWithValue("@TransferType", "debit");
                                break;
                        }
                        // This column uses a four-digit year ("yyyyMMddHHmmssfff"), while every
                        // SysAccounts and Transactions timestamp in this class uses
                        // "yyMMddHHmmssfff". Keep each column's format when editing.
                        comand.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                        int affectedRow = comand.ExecuteNonQuery();
                        if (affectedRow != 1)
                        {
                            toReturn = true;
                        }


                        //update transaction
                        if (!toReturn)
                        {


                            // The type parameter, not InternalTransaction.Type, decides the key.
                            // Cashback matches one row by TranID, every other type matches by
                            // TranSimID, so one simulation can reconcile several rows. Only "fewer
                            // than 1" counts as failure.
                            if (type.ToLower().Equals(transactionTypes.CashBack.ToString().ToLower()))
                            {
                                comand.CommandText = "Update transactions set isReconciled=@isReconciled where TranID=@TranID";
                                comand.Parameters.Clear();
                                comand.Parameters.AddWithValue("@isReconciled", 1);
                                comand.Parameters.AddWithValue("@TranID", InternalTransaction.TranID);
                            }
                            else
                            {
                                comand.CommandText = "Update transactions set isReconciled=@isReconciled where transimID=@tranSimID";
                                comand.Parameters.Clear();
                                comand.Parameters.AddWithValue("@isReconciled", 1);
                                comand.Parameters.AddWithValue("@tranSimID", InternalTransaction.TranSimID);
                            }
                            int numRowsEffected = comand.ExecuteNonQuery();

                            if (numRowsEffected < 1)
                            {
                                toReturn = true;
                            }
                            int numRowsInserted = 0;
                            if (!toReturn)
                            {


                                // For cashback no mirror Transactions row is written, so
                                // numRowsInserted is preset to 1 to pass the check below.
                                if (type.ToLower().Equals(transactionTypes.CashBack.ToString().ToLower()))
                                {
                                    numRowsInserted = 1;
                                }
                                else
                                {

                                    comand.CommandText = "INSERT INTO [dbo].[Transactions]\r\n" +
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

                                    comand.Parameters.Clear();
                                    // Only invitation and WalletToVeltavel fill @Type, the names
                                    // and the accounts. A cashback type never gets here, and any
                                    // other type leaves those parameters undeclared and fails the
                                    // insert.
                                    comand.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                                    comand.Parameters.AddWithValue("@TranSimID", InternalTransaction.TranSimID);
                                    switch (InternalTransaction.Type.ToUpper())
                                    {
                                        case "INVITATIONTOWALLET":
                                            comand.Parameters.AddWithValue("@Type", transactionTypes.InvitationToGL.ToString());
                                            comand.Parameters.AddWithValue("@SenderName", "Invitation Account");
                                            comand.Parameters.AddWithValue("@ReceiverName", "GL Account");
                                            comand.Parameters.AddWithValue("@SenderAccount", InvitationAccountNo);
                                            comand.Parameters.AddWithValue("@ReceiverAccount", GLAccountNo);
                                            break;
                                        case "WALLETTOVELTAVEL":
                                            comand.Parameters.AddWithValue("@Type", transactionTypes.GLToVeltavel.ToString());
                                            comand.Parameters.AddWithValue("@SenderName", "GL Account");
                                            comand.Parameters.AddWithValue("@ReceiverName", "Veltavel Account");
                                            comand.Parameters.AddWithValue("@SenderAccount", GLAccountNo);
                                            comand.Parameters.AddWithValue("@ReceiverAccount", VeltavelAccountNo);
                                            break;

                                    }
                                    comand.Parameters.AddWithValue("@Status", transactionStatus.APPROVED.ToString());
                                    comand.Parameters.AddWithValue("@SenderID", 0);
                                    comand.Parameters.AddWithValue("@ReceiverID", 0);
                                    comand.Parameters.AddWithValue("@MerchantUserID", 0);
                                    comand.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                                    comand.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                                    comand.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                                    comand.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                                    comand.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                                    comand.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                                    comand.Parameters.AddWithValue("@Amount", InternalTransaction.Amount);
                                    comand.Parameters.AddWithValue("@Tips", 0);
                                    // Currency, the zero rates, the zero charges and ChannelID 6
                                    // are fixed for every mirror row. The amounts come from
                                    // InternalTransaction.
                                    comand.Parameters.AddWithValue("@Currency", "EUR");
                                    comand.Parameters.AddWithValue("@DrAmount", InternalTransaction.DrAmount);
                                    comand.Parameters.AddWithValue("@CrAmount", InternalTransaction.CrAmount);
                                    comand.Parameters.AddWithValue("@DrCurrency", "EUR");
                                    comand.Parameters.AddWithValue("@CrCurrency", "EUR");
                                    comand.Parameters.AddWithValue("@Rate", 0);
                                    comand.Parameters.AddWithValue("@CrossRate", 0);
                                    comand.Parameters.AddWithValue("@DrCharge", 0);
                                    comand.Parameters.AddWithValue("@CrCharge", 0);
                                    comand.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                                    comand.Parameters.AddWithValue("@ChannelID", 6);
                                    comand.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    comand.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    comand.Parameters.AddWithValue("@ReferenceNo", InternalTransaction.ReferenceNo);
                                    comand.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                                    comand.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                                    // An empty comment is stored as NULL, never as an empty
                                    // string.
                                    if (string.IsNullOrEmpty(InternalTransaction.Comments))
                                    {

                                        comand.Parameters.AddWithValue("@Comments", DBNull.Value);
                                    }
                                    else
                                    {

                                        comand.Parameters.AddWithValue("@Comments", InternalTransaction.Comments);
                                    }
                                    comand.Parameters.AddWithValue("@isReconciled", 1);
                                    numRowsInserted = comand.ExecuteNonQuery();
                                }
                                if (numRowsInserted != 1)
                                {
                                    toReturn = true;
                                }

                                if (!toReturn)
                                {

                                    // The second GL update uses the opposite sign to the first.
                                    // For example, an invitation of 10 first takes 10 off GL and
                                    // then adds it back, so the net change on GL is zero and the
                                    // real movement lands on the counterpart account below. Both
                                    // GL balances are written to logBalance.
                                    if (InternalTransaction.Type.ToUpper().Trim().Equals("INVITATIONTOWALLET"))
                                    {

                                        comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";

                                    }
                                    else if (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()))
                                    {
                                        if (InternalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.APPROVED.ToString().ToUpper()))
                                        {
                                            comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                        }
                                        else if (InternalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()))
                                        {
                                            comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                        }

                                    }
                                    else if (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()))
                                    {
                                        comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";

                                    }

                                    comand.Parameters.Clear();
                                    comand.Parameters.AddWithValue("@Balance", InternalTransaction.Amount);
                                    comand.Parameters.AddWithValue("@Description", GLDescription);
                                    comand.Parameters.AddWithValue("@AccountNo", GLAccountNo);
                                    comand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                    SqlDataReader dr2 = comand.ExecuteReader();
                                    if (!dr2.HasRows)
                                    {
                                        toReturn = true;
                                        dr2.Close();
                                    }
                                    else
                                    {
                                        dr2.Read();
                                        logBalance += "/GL Account, " + (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()) ? "Debit" : InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()) && InternalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()) ? "Debit" : "Credit") + ":" + InternalTransaction.Amount + ", Balance:" + dr2[0];  ;
                                        dr2.Close();
                                    }

                                    if (!toReturn)
                                    {
                                        // The counterpart account takes the same sign as the first
                                        // GL update. Invitation and approved cashback are debited,
                                        // reversed cashback and WalletToVeltavel are credited.
                                        // Each branch rebinds all four parameters because the
                                        // account description and number differ.
                                        if (InternalTransaction.Type.ToUpper().Trim().Equals("INVITATIONTOWALLET"))
                                        {

                                            comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                            comand.Parameters.Clear();
                                            comand.Parameters.AddWithValue("@Balance", InternalTransaction.Amount);
                                            comand.Parameters.AddWithValue("@Description", InvitationDescription);
                                            comand.Parameters.AddWithValue("@AccountNo", InvitationAccountNo);
                                            comand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                        }
                                        else if (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()))
                                        {
                                            if (InternalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.APPROVED.ToString().ToUpper()))
                                            {
                                                comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                            }
                                            else if (InternalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()))
                                            {
                                                comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                            }
                                            comand.Parameters.Clear();
                                            comand.Parameters.AddWithValue("@Balance", InternalTransaction.Amount);
                                            comand.Parameters.AddWithValue("@Description", CashBackDescription);
                                            comand.Parameters.AddWithValue("@AccountNo", CashBackAccountNo);
                                            comand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                        }
                                        else if (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()))
                                        {
                                            comand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance + @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                                            comand.Parameters.Clear();
                                            comand.Parameters.AddWithValue("@Balance", InternalTransaction.Amount);
                                            comand.Parameters.AddWithValue("@Description", VeltavelDescription);
                                            comand.Parameters.AddWithValue("@AccountNo", VeltavelAccountNo);
                                            comand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                        }

                                        SqlDataReader dr3 = comand.ExecuteReader();
                                        if (!dr3.HasRows)
                                        {
                                            toReturn = true;
                                            dr3.Close();
                                        }
                                        else
                                        {
                                            dr3.Read();
                                            logBalance = logBalance + "/" +  (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()) ? "Veltavel" : (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()) ? "Cashback" : "Invitation")) + " Account, " + (InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.WalletToVeltavel.ToString().ToUpper()) ? "Credit" : InternalTransaction.Type.ToUpper().Trim().Equals(transactionTypes.CashBack.ToString().ToUpper()) && InternalTransaction.Status.Trim().ToUpper().Equals(transactionStatus.REVERSED.ToString().ToUpper()) ? "Credit" : "Debit") + ":" + InternalTransaction.Amount + ", Balance:" + dr3[0];
                                            dr3.Close();
                                        }


                                    }

                                }

                            }
                        }
                    }



                    // Commit happens only when every step flagged success. Every other path,
                    // including an unmatched type, rolls back and raises a priority-1 back-office
                    // notification.
                    if (!toReturn)
                    {

                        transaction.Commit();
                        connection.Close();

                        if (isTrace)
                        {
                            Log("approveInternalTransaction", "DBConnection", "Closed", DateTime.Now);
                            Log("approveInternalTransaction", "LOG BALANCE", logBalance, DateTime.Now);
                        }




                        status = "success";
                    }
                    else
                    {
                        transaction.Rollback();
                        Log("approveInternalTransaction", "ERROR-Transaction RollBack. Reference Number : " + InternalTransaction.ReferenceNo, "Wrong Number Of RowsAffected", DateTime.Now);
                        ModuleNotification moduleNotification = new ModuleNotification();
                        // The + concatenation never yields null, so ?? "" never applies here.
                        moduleNotification.subject = "Transaction Roll Back-" + InternalTransaction.Type +"" ?? "";
                        moduleNotification.body = "Wrong Number Of RowsAffected during " + InternalTransaction.Type + " Transaction approval sql transaction. Reference Number : " + InternalTransaction.ReferenceNo ;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;
                        string res = pushBOModuleNotification(moduleNotification);
                        // A push result of "false" or "error" counts as not notified. Any other
                        // string counts as delivered.
                        if (res.ToLower().Trim().Equals("false") || res.ToLower().Equals("error"))
                        {
                            Log("approveInternalTransaction", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during " + InternalTransaction.Type + " Transaction approval sql transaction. Reference Number : " + InternalTransaction.ReferenceNo ,
                        DateTime.Now);
                        }
                        else
                        {
                            Log("approveInternalTransaction", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during " + InternalTransaction.Type + " Transaction approval sql transaction. Reference Number : " + InternalTransaction.ReferenceNo,
                        DateTime.Now);
                        }
                        status = "error";
                    }
                }
                catch (Exception ex)
                {
                    // Rollback can itself throw, for example when the connection has already
                    // dropped. The inner catch closes the connection and still sends a
                    // notification, so a failure is never silent.
                    try
                    {
                        transaction.Rollback();
                        connection.Close();
                        Log("approveInternalTransaction", "ERROR-Transaction RollBack. Reference Number : " + InternalTransaction.ReferenceNo, "Exception Message : " + ex.Message, DateTime.Now);
                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back-"+InternalTransaction.Type+"" ?? "";
                        moduleNotification.body = "Exception occurred during " + InternalTransaction.Type + " Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + InternalTransaction.ReferenceNo;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;
                        string res = pushBOModuleNotification(moduleNotification);
                        if (res.ToLower().Trim().Equals("false") || res.ToLower().Equals("error"))
                        {
                            Log("approveInternalTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during " + InternalTransaction.Type + " Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + InternalTransaction.ReferenceNo,
                        DateTime.Now);
                        }
                        else
                        {
                            Log("approveInternalTransaction", "ERROR", "NOTIFIED => Exception occurred during " + InternalTransaction.Type + " Transaction approval sql transaction : " + ex.Message + ". Reference Number : " + InternalTransaction.ReferenceNo,
                         DateTime.Now);
                        }
                        status = "error";
                    }
                    catch (Exception ex2)
                    {
                        connection.Close();
                        Log("approveInternalTransaction", "ERROR-Could Not Roll Back Transaction, Reference Number : " + InternalTransaction.ReferenceNo, "Exception Message : " + ex2.Message, DateTime.Now);
                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back";
                        moduleNotification.body = "Exception occurred during " + InternalTransaction.Type + " Transaction approval sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + InternalTransaction.ReferenceNo;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;
                        string res = pushBOModuleNotification(moduleNotification);
                        if (res.ToLower().Trim().Equals("false") || res.ToLower().Equals("error"))
                        {
                            Log("approveInternalTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during " + InternalTransaction.Type + " Transaction approval sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + InternalTransaction.ReferenceNo,
                         DateTime.Now);
                        }
                        else
                        {
                            Log("approveInternalTransaction", "ERROR", "NOTIFIED => Exception occurred during " + InternalTransaction.Type + " Transaction approval sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + InternalTransaction.ReferenceNo,
                        DateTime.Now);
                        }
                        status = "error";
                    }
                }





                Log("approveInternalTransaction", "END", "Update Status : " + status, DateTime.Now);

                return status;
            }
            catch (Exception ex)
            {
                Log("approveInternalTransaction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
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

    }
}
