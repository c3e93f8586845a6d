/*
 * Moves money from an external account into a user's wallet through two system accounts, and looks
 * up user records for callers. The transfer method opens its own SQL Server connection and runs
 * everything on one command inside one local transaction: two Transactions inserts and four
 * balance updates. A shared failure flag decides whether that transaction commits or rolls back,
 * and every failure is logged and sent as a back-office notification. The two lookup methods each
 * open a separate connection, read a joined user row and decrypt the stored mobile number. They
 * return null when nothing matches or an error occurs. All three methods read conString and
 * isTrace and write through Log.
 */
using System;
using System.Net.Mail;
using System.Security.Cryptography;
using ReconciliationService.Model;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using AESEncryptDecrypt;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Approves an external-account-to-wallet transfer as one SQL transaction with two legs.
        /// The first leg records the transfer into the GUL system account, credits GUL and debits
        /// IXRIRIO. The second leg records the transfer from GUL to the wallet, debits GUL and
        /// credits the receiver's Rec_CrBalance. It returns "success" only after commit; every
        /// other path returns "error". Example: with 50 on both legs, GUL goes +50 then -50,
        /// IXRIRIO goes -50 and the user's Rec_CrBalance goes +50.
        /// </summary>
        public string approveExternalAccountToWallet(Transaction transactionIxririoToGUL, Transaction transactionGULToWallet)
        {
            // The three ADO.NET objects are declared outside the try so that the catch handlers
            // and the finally block can reach the connection and the transaction. They stay null
            // until the try assigns them.
            SqlCommand myCommand = null;
            SqlConnection myConnection = null;
            SqlTransaction myTransaction = null;
            // This flag turns true as soon as any step fails. Every later step
            // is skipped while it is true, and it decides commit versus rollback at the end.
            Boolean hasFailed = false;
            // The outer try catches anything thrown before the inner try starts, such as a failing
            // Open or BeginTransaction, and returns "error" after logging it. It also catches
            // anything that escapes the inner handlers. The finally block closes the connection on
            // every exit path, the successful return included.
            try
            {
                // transLog collects a slash-separated trail of each balance change, with the
                // balance read back from the OUTPUT clause. It is written to the log only after
                // commit and only when tracing is on. updateStatus stays empty until the inner
                // block sets it to "success" or "error".
                string transLog = "";
                string updateStatus = "";
                // Both request objects are serialized in full into the START entry before any
                // database work begins, so the log holds every field the caller passed.
                Log("approveExternalAccountToWallet", "START", "Parameters : transactionIxririoToGUL:" + serializeToJSON(transactionIxririoToGUL) + ", transactionGULToWallet:" + serializeToJSON(transactionGULToWallet), DateTime.Now);
                // A new connection is built from conString on every call. Nothing is kept between
                // calls or shared with the lookup methods below.
                myConnection = new SqlConnection(this.conString);
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }

                // When tracing is on, the "Opened" entry is written before Open runs, so it
                // appears even if Open throws.
                if (this.isTrace)
                {
                    Log("approveExternalAccountToWallet", "DBConnection", "Opened", DateTime.Now);
                    // Both branches open the connection in the same way; tracing only adds the log
                    // entry.
                    myConnection.Open();
                }
                else
                {
                    myConnection.Open();
                }

                // The command comes from this connection, and the single named transaction started
                // next covers every statement the command runs below.
                myCommand = myConnection.CreateCommand();
                myTransaction = myConnection.BeginTransaction("approveExtAccountToWallet");

                // ADO.NET refuses to execute a command on a connection that has a pending local
                // transaction unless the command's Transaction property is set to that
                // transaction. Both assignments must therefore come before the first Execute call.
                myCommand.Connection = myConnection;
                myCommand.Transaction = myTransaction;
                // Any exception from here on counts as a failure of the SQL transaction. It goes
                // to the rollback-and-notify handling below, not to the outer catch.
                try
                {
                    // transSimID is computed once and written to both Transactions rows, which
                    // ties the two legs together. Its first 15 characters come from the
                    // yyMMddHHmmssfff pattern: 2 each for year, month, day, hour, minute and
                    // second, plus 3 for milliseconds. The value from GenRandomSerialNum(3) is
                    // appended after them.
                    string transSimID = DateTime.Now.ToString("yyMMddHHmmssfff") + GenRandomSerialNum(3);
                    // First leg: this INSERT records the transfer into GUL. Every column is bound
                    // by parameter, and each @ name here must have a matching AddWithValue call
                    // below, or the statement fails when it executes.
                    myCommand.CommandText = "INSERT INTO [dbo].[Transactions]\r\n" +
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



                    // One command object is reused for every statement, so the previous parameters
                    // are cleared before each new set is added. A leftover name would clash with a
                    // new one or bind a stale value.
                    myCommand.Parameters.Clear();
                    // Each leg gets its own TranID from GetTranIDonSimulation, while TranSimID is
                    // shared by both rows.
                    myCommand.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    myCommand.Parameters.AddWithValue("@TranSimID", transSimID);
                    // Type is taken from the request as given; this method never checks it.
                    myCommand.Parameters.AddWithValue("@Type", transactionIxririoToGUL.Type);
                    // Both rows are written directly as APPROVED, with no earlier pending state
                    // stored first.
                    myCommand.Parameters.AddWithValue("@Status", transactionStatus.APPROVED.ToString());
                    // Sender, receiver and merchant IDs are all 0 on this leg. On the second leg
                    // only ReceiverID carries a real value, the wallet owner.
                    myCommand.Parameters.AddWithValue("@SenderID", 0);
                    myCommand.Parameters.AddWithValue("@ReceiverID", 0);
                    myCommand.Parameters.AddWithValue("@MerchantUserID", 0);
                    // Names and account strings come from transactionIxririoToGUL unchanged.
                    myCommand.Parameters.AddWithValue("@SenderName", transactionIxririoToGUL.SenderName);
                    myCommand.Parameters.AddWithValue("@ReceiverName", transactionIxririoToGUL.ReceiverName);
                    myCommand.Parameters.AddWithValue("@SenderAccount", transactionIxririoToGUL.SenderAccount);
                    myCommand.Parameters.AddWithValue("@ReceiverAccount", transactionIxririoToGUL.ReceiverAccount);
                    // Phone, location and bank columns are bound to DBNull.Value rather than left
                    // out, because every column in the INSERT list needs a bound parameter.
                    myCommand.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                    myCommand.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                    myCommand.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                    myCommand.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                    myCommand.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                    myCommand.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                    // Amount, DrAmount and CrAmount are copied from the request. The balance
                    // updates below use only Amount, so DrAmount and CrAmount affect the stored
                    // record alone.
                    myCommand.Parameters.AddWithValue("@Amount", transactionIxririoToGUL.Amount);
                    myCommand.Parameters.AddWithValue("@Tips", 0);
                    // Currency, DrCurrency and CrCurrency are fixed to EUR, and rate, cross rate
                    // and charges to 0, whatever the request holds.
                    myCommand.Parameters.AddWithValue("@Currency", "EUR");
                    myCommand.Parameters.AddWithValue("@DrAmount", transactionIxririoToGUL.DrAmount);
                    myCommand.Parameters.AddWithValue("@CrAmount", transactionIxririoToGUL.CrAmount);
                    myCommand.Parameters.AddWithValue("@DrCurrency", "EUR");
                    myCommand.Parameters.AddWithValue("@CrCurrency", "EUR");
                    myCommand.Parameters.AddWithValue("@Rate", 0);
                    myCommand.Parameters.AddWithValue("@CrossRate", 0);
                    myCommand.Parameters.AddWithValue("@DrCharge", 0);
                    myCommand.Parameters.AddWithValue("@CrCharge", 0);
                    myCommand.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                    // Channel.SYSTEM is written on both legs of this approval path.
                    myCommand.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                    // Created and treated timestamps come from separate DateTime.Now calls, so the
                    // two can differ by a few milliseconds.
                    myCommand.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    myCommand.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    // The ReferenceNo from this first transaction is the one used in every error
                    // log and notification below.
                    myCommand.Parameters.AddWithValue("@ReferenceNo", transactionIxririoToGUL.ReferenceNo);
                    myCommand.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                    myCommand.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                    // Null and empty comments are both stored as NULL.
                    if (string.IsNullOrEmpty(transactionIxririoToGUL.Comments))
                    {
                        myCommand.Parameters.AddWithValue("@Comments", DBNull.Value);
                    }
                    else
                    {
                        myCommand.Parameters.AddWithValue("@Comments", transactionIxririoToGUL.Comments);
                    }

                    // isReconciled.YES is stored on both rows, so the records are written already
                    // marked as reconciled.
                    myCommand.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);

                    // ExecuteNonQuery returns the number of affected rows, and a single-row INSERT
                    // should report 1. Any other count marks the step failed without throwing,
                    // which later leads to rollback.
                    int ret = myCommand.ExecuteNonQuery();
                    if (ret != 1)
                    {
                        hasFailed = true;
                    }

                    if (!hasFailed)
                    {
                        // credit GUL in sysaccounts
                        // OUTPUT inserted.balance returns the balance after the update. If no row
                        // matches the description and account number, the reader has no rows and
                        // the step counts as failed, which leads to rollback.
                        myCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                        // @Balance is the amount added, not a new balance. For example, a GUL
                        // balance of 200 with Amount 50 becomes 250, and the OUTPUT clause returns
                        // 250.
                        myCommand.Parameters.Clear();
                        myCommand.Parameters.AddWithValue("@Balance", transactionIxririoToGUL.Amount);
                        myCommand.Parameters.AddWithValue("@Description", GULDescription);
                        // GULDescription and GULAccountNo must both match the same SysAccounts row
                        // for the update to take effect.
                        myCommand.Parameters.AddWithValue("@AccountNo", GULAccountNo);
                        myCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                        // Without Multiple Active Result Sets, a connection allows only one open
                        // reader. Each reader here is therefore closed on both branches before the
                        // command runs its next statement.
                        SqlDataReader myReader = myCommand.ExecuteReader();
                        if (!myReader.HasRows)
                        {
                            // With no matching row nothing was changed, and setting the flag makes
                            // every later step skip.
                            hasFailed = true;
                            myReader.Close();
                        }
                        else
                        {
                            // One Read moves to the first output row. myReader[0] is the balance
                            // after the update, which goes into the trace trail.
                            myReader.Read();
                            transLog = transLog + "/GUL Account, Credit:" + transactionIxririoToGUL.Amount + ", Balance:" + myReader[0];
                            myReader.Close();
                        }
                    }

                    if (!hasFailed)
                    {
                        // debit IXRIRIO in sysaccounts
                        myCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                        myCommand.Parameters.Clear();
                        myCommand.Parameters.AddWithValue("@Balance", transactionIxririoToGUL.Amount);
                        myCommand.Parameters.AddWithValue("@Description", IXRIRIODescription);
                        // IXRIRIODescription and IXRIRIOAccountNo select the account to debit, in
                        // the same way as the GUL pair above.
                        myCommand.Parameters.AddWithValue("@AccountNo", IXRIRIOAccountNo);
                        myCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                        // The same reader rule applies: a result with no rows means no account
                        // matched and the transfer will roll back.
                        SqlDataReader myReader = myCommand.ExecuteReader();
                        if (!myReader.HasRows)
                        {
                            hasFailed = true;
                            myReader.Close();
                        }
                        else
                        {
                            myReader.Read();
                            transLog = transLog + "/IXRIRIO Account, Debit:" + transactionIxririoToGUL.Amount + ", Balance:" + myReader[0];
                            myReader.Close();
                        }
                    }

                    // The second leg runs only if all three steps of the first leg succeeded.
                    // Otherwise none of it executes and control goes straight to the rollback
                    // branch.
                    if (!hasFailed)
                    {
                        // This INSERT uses the same column list as the first one and records the
                        // transfer from GUL to the wallet.
                        myCommand.CommandText = "INSERT INTO [dbo].[Transactions]\r\n" +
                                                "           ([TranID]\r\n" +
                                                "           ,[TranSimID]\r\n" +
                                                "           ,[Type]\r\n" +
                                                "           ,[Status]\r\n" +
                                                "           ,[SenderID]\r\n" +
                                                "           ,[ReceiverID]\r\n" +
                                                "           ,[MerchantUserID]\r\n" +
                                                "           ,[SenderName]\r\n" +
                                                "           ,[ReceiverName]\r\n" +
                                                "           ,[SenderAccount]\r\n" +
                                                "           ,[ReceiverAccount]\r\n" +
                                                "           ,[SenderPhone]\r\n" +
                                                "           ,[ReceiverPhone]\r\n" +
                                                "\r\n" +
                                                "           ,[SenderLocation]\r\n" +
                                                "           ,[ReceiverLocation]\r\n" +
                                                "           ,[SenderBankID]\r\n" +
                                                "           ,[ReceiverBankID]\r\n" +
                                                "           ,[Amount]\r\n" +
                                                "           ,[Tips]\r\n" +
                                                "           ,[Currency]\r\n" +
                                                "           ,[DrAmount]\r\n" +
                                                "           ,[CrAmount]\r\n" +
                                                "           ,[DrCurrency]\r\n" +
                                                "           ,[CrCurrency]\r\n" +
                                                "           ,[Rate]\r\n" +
                                                "           ,[CrossRate]\r\n" +
                                                "           ,[DrCharge]\r\n" +
                                                "           ,[CrCharge]\r\n" +
                                                "       \r\n" +
                                                "           ,[AuthenticationCode]\r\n" +
                                                "           ,[ChannelID]\r\n" +
                                                "           ,[TimeStampCreated]\r\n" +
                                                "           ,[TimeStampTreated]\r\n" +
                                                "           ,[ReferenceNo]\r\n" +
                                                "           ,[ErrCode]\r\n" +
                                                "           ,[ErrDesc]\r\n" +
                                                "           ,[Comments]\r\n" +
                                                "  \r\n" +
                                                "           ,[isReconciled]) \r\n" +
                                                "\r\n" +
                                                "     VALUES\r\n" +
                                                "           (@TranID, \r\n" +
                                                "           @TranSimID, \r\n" +
                                                "           @Type, \r\n" +
                                                "           @Status, \r\n" +
                                                "           @SenderID, \r\n" +
                                                "           @ReceiverID, \r\n" +
                                                "           @MerchantUserID,\r\n" +
                                                "           @SenderName, \r\n" +
                                                "           @ReceiverName, \r\n" +
                                                "           @SenderAccount, \r\n" +
                                                "           @ReceiverAccount, \r\n" +
                                                "           @SenderPhone, \r\n" +
                                                "           @ReceiverPhone, \r\n" +
                                                "  \r\n" +
                                                "           @SenderLocation, \r\n" +
                                                "           @ReceiverLocation, \r\n" +
                                                "           @SenderBankID, \r\n" +
                                                "           @ReceiverBankID,\r\n" +
                                                "           @Amount, \r\n" +
                                                "           @Tips, \r\n" +
                                                "           @Currency, \r\n" +
                                                "           @DrAmount, \r\n" +
                                                "           @CrAmount, \r\n" +
                                                "           @DrCurrency,\r\n" +
                                                "           @CrCurrency, \r\n" +
                                                "           @Rate, \r\n" +
                                                "           @CrossRate, \r\n" +
                                                "           @DrCharge, \r\n" +
                                                "           @CrCharge, \r\n" +
                                                "          \r\n" +
                                                "           @AuthenticationCode, \r\n" +
                                                "           @ChannelID, \r\n" +
                                                "           @TimeStampCreated, \r\n" +
                                                "           @TimeStampTreated,\r\n" +
                                                "           @ReferenceNo, \r\n" +
                                                "           @ErrCode, \r\n" +
                                                "           @ErrDesc, \r\n" +
                                                "           @Comments, \r\n" +
                                                "   \r\n" +
                                                "           @isReconciled) ";



                        myCommand.Parameters.Clear();
                        // This row gets a fresh TranID but reuses transSimID from the first leg,
                        // so the two rows can be matched.
                        myCommand.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                        myCommand.Parameters.AddWithValue("@TranSimID", transSimID);
                        // From here the values come from transactionGULToWallet, except for the
                        // constants written on both legs.
                        myCommand.Parameters.AddWithValue("@Type", transactionGULToWallet.Type);
                        myCommand.Parameters.AddWithValue("@Status", transactionStatus.APPROVED.ToString());
                        myCommand.Parameters.AddWithValue("@SenderID", 0);
                        // ReceiverID is the wallet owner's user ID. It is also the UserID key for
                        // the User_Balance update below, so it must exist in that table or the
                        // whole transfer rolls back.
                        myCommand.Parameters.AddWithValue("@ReceiverID", transactionGULToWallet.ReceiverID);
                        myCommand.Parameters.AddWithValue("@MerchantUserID", 0);
                        myCommand.Parameters.AddWithValue("@SenderName", transactionGULToWallet.SenderName);
                        myCommand.Parameters.AddWithValue("@ReceiverName", transactionGULToWallet.ReceiverName);
                        myCommand.Parameters.AddWithValue("@SenderAccount", transactionGULToWallet.SenderAccount);
                        myCommand.Parameters.AddWithValue("@ReceiverAccount", transactionGULToWallet.ReceiverAccount);
                        myCommand.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                        // The cast to object lets the null-coalescing operator combine a string
                        // with DBNull.Value. A null phone is stored as NULL.
                        myCommand.Parameters.AddWithValue("@ReceiverPhone", (object)transactionGULToWallet.ReceiverPhone ?? DBNull.Value);
                        myCommand.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                        myCommand.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                        myCommand.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                        myCommand.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                        // Amount on this leg drives both the GUL debit and the wallet credit
                        // below.
                        myCommand.Parameters.AddWithValue("@Amount", transactionGULToWallet.Amount);
                        myCommand.Parameters.AddWithValue("@Tips", 0);
                        myCommand.Parameters.AddWithValue("@Currency", "EUR");
                        myCommand.Parameters.AddWithValue("@DrAmount", transactionGULToWallet.DrAmount);
                        myCommand.Parameters.AddWithValue("@CrAmount", transactionGULToWallet.CrAmount);
                        myCommand.Parameters.AddWithValue("@DrCurrency", "EUR");
                        myCommand.Parameters.AddWithValue("@CrCurrency", "EUR");
                        myCommand.Parameters.AddWithValue("@Rate", 0);
                        myCommand.Parameters.AddWithValue("@CrossRate", 0);
                        myCommand.Parameters.AddWithValue("@DrCharge", 0);
                        myCommand.Parameters.AddWithValue("@CrCharge", 0);
                        myCommand.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                        // ChannelID, currency and the zero rates match the first leg.
                        myCommand.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                        myCommand.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                        myCommand.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                        myCommand.Parameters.AddWithValue("@ReferenceNo", transactionGULToWallet.ReferenceNo);
                        myCommand.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                        myCommand.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                        // Comments are always NULL on this leg, regardless of what
                        // transactionGULToWallet holds.
                        myCommand.Parameters.AddWithValue("@Comments", DBNull.Value);

                        myCommand.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);

                        // The same row-count rule as the first insert applies: any count other
                        // than 1 sets hasFailed.
                        int ret2 = myCommand.ExecuteNonQuery();
                        if (ret2 != 1)
                        {
                            hasFailed = true;
                        }

                        if (!hasFailed)
                        {
                            // debit GUL in sysaccounts
                            myCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=balance - @balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.AddWithValue("@balance", transactionGULToWallet.Amount);
                            myCommand.Parameters.AddWithValue("@Description", GULDescription);
                            myCommand.Parameters.AddWithValue("@AccountNo", GULAccountNo);
                            myCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                            SqlDataReader myReader1 = myCommand.ExecuteReader();
                            // If no GUL row matches here, the first leg's changes are still
                            // pending, and the rollback below removes them along with everything
                            // else.
                            if (!myReader1.HasRows)
                            {
                                hasFailed = true;
                                myReader1.Close();
                            }
                            else
                            {
                                myReader1.Read();
                                // transLog now holds three entries in order: the GUL credit, the
                                // IXRIRIO debit and this GUL debit.
                                transLog = transLog + "/GUL Account, Debit:" + transactionGULToWallet.Amount + ", Balance:" + myReader1[0];
                                myReader1.Close();
                            }
                        }

                        if (!hasFailed)
                        {
                            // credit to wallet in user_balance, and REC_BALANCE
                            myCommand.CommandText = "update User_Balance set Rec_CrBalance =Rec_CrBalance + @Rec_CrBalance, DateChanged=@DateChanged output inserted.Rec_CrBalance where UserID=@UserID";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.AddWithValue("@userID", transactionGULToWallet.ReceiverID);
                            // The credit equals the GUL debit just made, so within this leg GUL's
                            // loss and the wallet's gain are the same number.
                            myCommand.Parameters.AddWithValue("@Rec_CrBalance", transactionGULToWallet.Amount);
                            myCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                            SqlDataReader myReader2 = myCommand.ExecuteReader();
                            if (!myReader2.HasRows)
                            {
                                hasFailed = true;
                                myReader2.Close();
                            }
                            else
                            {
                                // Read positions the reader on the single output row, so
                                // myReader2[0] gives the receiver's new Rec_CrBalance for the
                                // trail.
                                myReader2.Read();
                                transLog = transLog + "/User " + transactionGULToWallet.ReceiverID + ", Credit: " + transactionGULToWallet.Amount + ", Rec_CrBalance:" + myReader2[0];
                                myReader2.Close();
                            }
                        }
                    }
                    // Commit happens only when no executed step set hasFailed. This is the only
                    // path that produces "success".
                    if (!hasFailed)
                    {
                        // commit transaction
                        myTransaction.Commit();
                        // The connection is closed straight after commit, so the finally block's
                        // own check later finds it already closed.
                        myConnection.Close();

                        if (this.isTrace)
                        {
                            Log("approveExternalAccountToWallet", "DBConnection", "Closed", DateTime.Now);
                            // The balance trail is logged only when tracing is on; with tracing
                            // off, the resulting balances are not written anywhere by this method.
                            Log("approveExternalAccountToWallet", "LOG BALANCE", transLog, DateTime.Now);
                        }
                        // "success" is set only after Commit has returned without throwing.
                        updateStatus = "success";
                    }
                    else
                    {
                        // The rollback undoes every insert and balance update already run in this
                        // transaction. The connection is left open here and closed by the finally
                        // block.
                        myTransaction.Rollback();
                        // The same "Wrong Number Of RowsAffected" text is logged whether an insert
                        // returned a count other than 1 or an update found no matching account or
                        // user row.
                        Log("approveExternalAccountToWallet", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Wrong Number Of RowsAffected", System.DateTime.Now);
                        // A priority 1 notification for module RECONCILIATION is built with the
                        // reference number and passed to pushBOModuleNotification.
                        ModuleNotification moduleError = new ModuleNotification();
                        moduleError.subject = "Transaction Roll Back-External AccountToWallet";
                        moduleError.body = "Wrong Number Of RowsAffected during externalAccountToWallet approval sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        moduleError.date = System.DateTime.Now;
                        moduleError.module_name = "RECONCILIATION";
                        moduleError.priority = 1;
                        String pushResp = pushBOModuleNotification(moduleError);
                        // A reply of "false" after lower-casing and trimming, or "error" after
                        // lower-casing, is logged as NOT NOTIFIED. Any other reply counts as
                        // notified.
                        if (pushResp.ToLower().Trim().Equals("false") || pushResp.ToLower().Equals("error"))
                        {
                            Log("approveExternalAccountToWallet", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during externalAccountToWallet approval sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo, System.DateTime.Now);
                        }
                        else
                        {
                            Log("approveExternalAccountToWallet", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during externalAccountToWallet approval sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo, System.DateTime.Now);
                        }
                        // The caller gets the same "error" for a failed step as for an exception;
                        // only the log and the notification text tell the two apart.
                        updateStatus = "error";
                    }
                }
                catch (Exception ex)
                {

                    // The rollback and the notification steps share one try. An exception from
                    // Rollback, Close, Log or pushBOModuleNotification therefore lands in the
                    // catch below, which reports it as a failed rollback.
                    try
                    {
                        // The exception may have come after some balances had already changed, so
                        // rolling back is what removes those partial updates.
                        myTransaction.Rollback();
                        // This handler closes the connection itself, after the rollback.
                        myConnection.Close();
                        Log("approveExternalAccountToWallet", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Exception Message : " + ex.Message, System.DateTime.Now);
                        ModuleNotification moduleError = new ModuleNotification();
                        moduleError.subject = "Transaction Roll Back-External AccountToWallet";
                        // The notification body carries the original exception message together
                        // with the first leg's reference number.
                        moduleError.body = "Exception occurred during externalAccountToWallet approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        moduleError.date = System.DateTime.Now;
                        moduleError.module_name = "RECONCILIATION";
                        moduleError.priority = 1;
                        String pushResp = pushBOModuleNotification(moduleError);
                        // This is the same reply test as in the row-count branch above: "false" or
                        // "error" means the notification was not delivered.
                        if (pushResp.ToLower().Trim().Equals("false") || pushResp.ToLower().Equals("error"))
                        {
                            Log("approveExternalAccountToWallet", "ERROR", "NOT NOTIFIED => Exception occurred during externalAccountToWallet approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, System.DateTime.Now);
                        }
                        else
                        {
                            Log("approveExternalAccountToWallet", "ERROR", "NOTIFIED => Exception occurred during externalAccountToWallet approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, System.DateTime.Now);
                        }
                        // Reaching here means the rollback succeeded and the caller receives
                        // "error".
                        updateStatus = "error";
                    }
                    catch (Exception ex1)
                    {
                        // Close runs first, so the connection is released even if the logging or
                        // notification after it throws. A throw from this handler leaves the inner
                        // block and is caught by the outer catch, which returns "error".
                        myConnection.Close();
                        Log("approveExternalAccountToWallet", "ERROR-Could Not Roll Back Transaction, Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Exception Message : " + ex1.Message, System.DateTime.Now);
                        ModuleNotification moduleError = new ModuleNotification();
                        // This notification uses the shorter subject "Transaction Roll Back", and
                        // its body states that the rollback itself failed.
                        moduleError.subject = "Transaction Roll Back";
                        moduleError.body = "Exception occurred during externalAccountToWallet approval sql transaction-could not roll back transaction : " + ex1.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        moduleError.date = System.DateTime.Now;
                        moduleError.module_name = "RECONCILIATION";
                        moduleError.priority = 1;
                        String pushResp = pushBOModuleNotification(moduleError);
                        // The same delivery test decides between the NOTIFIED and NOT NOTIFIED log
                        // entries.
                        if (pushResp.ToLower().Trim().Equals("false") || pushResp.ToLower().Equals("error"))
                        {
                            Log("approveExternalAccountToWallet", "ERROR", "NOT NOTIFIED => Exception occurred during externalAccountToWallet approval sql transaction-could not roll back transaction : " + ex1.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, System.DateTime.Now);
                        }
                        else
                        {
                            Log("approveExternalAccountToWallet", "ERROR", "NOTIFIED => Exception occurred during externalAccountToWallet approval sql transaction-could not roll back transaction : " + ex1.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, System.DateTime.Now);
                        }
                        // Even when the rollback did not complete, the caller only sees "error";
                        // what happened is recorded only in the log and the notification.
                        updateStatus = "error";
                    }
                }
                // This point is reached from the commit path and from the handled failure paths,
                // and by then updateStatus is always "success" or "error".
                Log("approveExternalAccountToWallet", "END", "Update Status : " + updateStatus, System.DateTime.Now);
                return updateStatus;
            }
            catch (Exception ex)
            {
                Log("approveExternalAccountToWallet", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);
                return "error";
            }
            finally
            {
                // Runs on every exit. A connection that an earlier Close already shut is left
                // alone.
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Reads one user's profile by UserID from user_master joined to user_lite. Because the
        /// join is inner, a user with no user_lite row counts as not found. The method returns null
        /// both when no row matches and when any exception occurs inside the try, so callers cannot
        /// tell the two apart from the return value.
        /// </summary>
        public User_Master getUserDetailsByUserID(int userID)
        {
            User_Master data = null;
            SqlCommand myCommand = null;
            SqlConnection myConnection = null;
            SqlDataReader myReader = null;
            // The decryptor is created outside the try, so an exception from its constructor
            // reaches the caller instead of producing null.
            AESEncDecryption aes = new AESEncDecryption();
            try
            {
                // The START entry records the requested ID before any connection is opened.
                Log("getUserDetailsByUserID", "START", "Parameters : userID : " + userID, DateTime.Now);
                myConnection = new SqlConnection(this.conString);
                myCommand = new SqlCommand();
                string query = "";


                // The command is given its connection before Open; SqlCommand needs the connection
                // open only when it executes.
                myCommand.Connection = myConnection;
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }

                // Same tracing pattern as above: "Opened" is logged before Open is called.
                if (this.isTrace)
                {
                    Log("getUserDetailsByUserID", "DBConnection", "Opened", DateTime.Now);
                    myConnection.Open();
                }
                else
                {
                    myConnection.Open();
                }


                // Nine columns are selected; any other property of the returned User_Master keeps
                // its default value.
                query = "select um.UserID,um.isMBUser, um.Fname,um.Lname,um.MobileNo,um.Model,um.Token,um.isLatinText,ul.Gender from  user_master um inner join user_lite ul on " +
                        "ul.UserID=um.UserID where um.userid=@userid ";

                myCommand.CommandText = query;
                // The command here is new and used once, so clearing the parameters only keeps the
                // pattern of the other methods.
                myCommand.Parameters.Clear();
                myCommand.Parameters.AddWithValue("@userid", userID);
                myReader = myCommand.ExecuteReader();
                // An object is created only when rows exist, so with no rows data stays null. If
                // several rows come back, each Read overwrites the same object and the last row
                // wins.
                if (myReader.HasRows)
                {
                    data = new User_Master();
                    while (myReader.Read())
                    {
                        // NULL integer columns become 0 and NULL text columns become empty
                        // strings. Non-null integers go through ToString and int.Parse, and a
                        // parse failure is caught below, making the method return null.
                        data.UserID = myReader["UserID"] == DBNull.Value ? 0 : int.Parse(myReader["UserID"].ToString());
                        data.isLatinText = myReader["isLatinText"] == DBNull.Value ? 0 : int.Parse(myReader["isLatinText"].ToString());
                        data.Fname = myReader["Fname"] == DBNull.Value ? "" : myReader["Fname"].ToString();
                        data.Lname = myReader["Lname"] == DBNull.Value ? "" : myReader["Lname"].ToString();
                        data.Token = myReader["Token"] == DBNull.Value ? "" : myReader["Token"].ToString();
                        data.Model = myReader["Model"] == DBNull.Value ? "" : myReader["Model"].ToString();
                        // MobileNo is stored encrypted and decrypted here with the mobile key. A
                        // NULL column is passed to the decryption as an empty string.
                        data.MobileNo = aes.AesDecryptString(myReader["MobileNo"] == DBNull.Value ? "" : myReader["MobileNo"].ToString(), "<MOBILE_ENCRYPTION_KEY>");
                        data.Gender = myReader["Gender"] == DBNull.Value ? "" : myReader["Gender"].ToString();
                        data.isMBUser = myReader["isMBUser"] == DBNull.Value ? 0 : int.Parse(myReader["isMBUser"].ToString());
                    }
                }
                // The connection is closed explicitly before the END log; the finally block closes
                // it only when an exception skipped this line.
                myConnection.Close();

                if (this.isTrace)
                {
                    Log("getUserDetailsByUserID", "DBConnection", "Closed", DateTime.Now);
                }
                // data can be null here, and then the serialized null is what gets logged.
                Log("getUserDetailsByUserID", "END", "Returned details : " + serializeToJSON(data), DateTime.Now);
                return data;
            }
            catch (Exception ex)
            {
                // The exception message is logged, but the exception itself is swallowed and the
                // caller sees only null.
                Log("getUserDetailsByUserID", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);
                return null;
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Finds a user by one identifier that may be either a user number or a mobile number. It
        /// encrypts the identifier both ways and matches either column across user_master,
        /// user_lite and user_balance, so a user missing from any of the three tables is not found.
        /// It returns null on no match and on any exception, including a null identifier, whose
        /// ToUpper call throws inside the try.
        /// </summary>
        public User_Master getUserDetailsByIdentifier(string identifier)
        {
            User_Master data = null;
            SqlCommand myCommand = null;
            SqlConnection myConnection = null;
            SqlDataReader myReader = null;
            AESEncDecryption aes = new AESEncDecryption();
            try
            {
                // The plain identifier is written into the START entry before it is normalized or
                // encrypted.
                Log("getUserDetailsByIdentifier", "START", "Parameters : identifier : " + identifier, DateTime.Now);
                myConnection = new SqlConnection(this.conString);
                myCommand = new SqlCommand();
                string query = "";


                myCommand.Connection = myConnection;
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }

                if (this.isTrace)
                {
                    Log("getUserDetailsByIdentifier", "DBConnection", "Opened", DateTime.Now);
                    myConnection.Open();
                }
                else
                {
                    myConnection.Open();
                }

                // The identifier is upper-cased and trimmed before encryption. The query compares
                // ciphertexts, so it matches only a UserNumber that was encrypted from the same
                // normalized text.
                string encryptedUserNumber = aes.AesEncryptString(identifier.ToUpper().Trim(), "<USER_NUMBER_ENCRYPTION_KEY>");
                //Format mobile number in right format
                string formattedMobile = FormatMobile(identifier.ToUpper().Trim());
                string encryptedMobileNo = aes.AesEncryptString(string.IsNullOrEmpty(formattedMobile) ? "" : formattedMobile, "<MOBILE_ENCRYPTION_KEY>");

                if (this.isTrace)
                {
                    // When tracing, both query values are logged in their encrypted form, not as
                    // plain text.
                    Log("getUserDetailsByIdentifier", "Query Parameters", "UserNumber : " + encryptedUserNumber + ", MobileNo : " + encryptedMobileNo, DateTime.Now);
                }

                // The OR returns a row if either ciphertext equals the stored value. The lookup
                // therefore finds a user only when encrypting the same text again yields exactly
                // the ciphertext that was stored.
                query = "select um.UserID, um.Fname,um.Lname,um.MobileNo,um.Model,um.Token,um.isLatinText,ul.Gender from  user_master um inner join user_lite " +
                        "ul on ul.UserID=um.UserID inner join user_balance ub on ub.UserID=um.UserID where um.MobileNo=@mobileNo or ub.UserNumber=@UserNumber";
                myCommand.CommandText = query;
                // The order in which the parameters are added does not matter, because SqlClient
                // binds them by name.
                myCommand.Parameters.Clear();
                myCommand.Parameters.AddWithValue("@UserNumber", encryptedUserNumber);
                myCommand.Parameters.AddWithValue("@mobileNo", encryptedMobileNo);
                myReader = myCommand.ExecuteReader();
                // If the mobile match and the user-number match point at different users, several
                // rows come back and the last one read is returned.
                if (myReader.HasRows)
                {
                    data = new User_Master();
                    while (myReader.Read())
                    {
                        // The mapping matches getUserDetailsByUserID, except that isMBUser is
                        // neither selected nor set, so it keeps the default value of a new
                        // User_Master.
                        data.UserID = myReader["UserID"] == DBNull.Value ? 0 : int.Parse(myReader["UserID"].ToString());
                        data.isLatinText = myReader["isLatinText"] == DBNull.Value ? 0 : int.Parse(myReader["isLatinText"].ToString());
                        data.Fname = myReader["Fname"] == DBNull.Value ? "" : myReader["Fname"].ToString();
                        data.Lname = myReader["Lname"] == DBNull.Value ? "" : myReader["Lname"].ToString();
                        data.Token = myReader["Token"] == DBNull.Value ? "" : myReader["Token"].ToString();
                        data.Model = myReader["Model"] == DBNull.Value ? "" : myReader["Model"].ToString();
                        // The stored mobile number is decrypted back to plain text with the same
                        // key used to encrypt the search value above.
                        data.MobileNo = aes.AesDecryptString(myReader["MobileNo"] == DBNull.Value ? "" : myReader["MobileNo"].ToString(), "<MOBILE_ENCRYPTION_KEY>");
                        data.Gender = myReader["Gender"] == DBNull.Value ? "" : myReader["Gender"].ToString();
                    }
                }
                // Closed before the END log; the finally block covers the paths where an exception
                // skips this line.
                myConnection.Close();

                if (this.isTrace)
                {
                    Log("getUserDetailsByIdentifier", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getUserDetailsByIdentifier", "END", "Returned details : " + serializeToJSON(data), DateTime.Now);
                // The returned object holds the fields of the last row read, or is null when no
                // row matched.
                return data;
            }
            catch (Exception ex)
            {
                // Any failure, from encryption, the query or parsing, ends here and is reported to
                // the caller only as null.
                Log("getUserDetailsByIdentifier", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);
                return null;
            }
            finally
            {
                // Runs on every exit and closes the connection only if it is still open.
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
            }
        }
    }
}
