/*
 * Classifies card numbers by exact length and leading digits against an ordered table, and
 * approves a card-to-wallet transaction that is still in SIMULATING status. The approval runs four
 * steps inside one SQL transaction on one reused command: mark the transaction row approved and
 * reconciled, debit the GL system account identified by JCCGLDescription and JCCGLAccountNo,
 * insert a GL history row, and credit the receiver's Rec_CrBalance. A shared isAnyFailure flag
 * gates each step, so a failed step skips the rest and leads to a rollback plus a back-office
 * notification instead of a commit. The method relies on the class members conString, isTrace,
 * Log, serializeToJSON and pushBOModuleNotification, and returns "success" or "error".
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Text.RegularExpressions;

using ReconciliationService.Model;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Ordered lookup table for GetCardType, which returns the first row whose length and
        /// prefix both match, so order decides any overlap. A 16-digit "4111..." hits the VISA row,
        /// but a 15-digit number starting with 4 matches no row and yields OTHERS. Each pattern is
        /// anchored only at the start, so only the prefix is tested and the remaining characters
        /// are not checked here.
        /// </summary>
        private static CardTypeInfo[] _cardTypeInfo = new CardTypeInfo[]
        {
            new CardTypeInfo("^(51|52|53|54|55)", 16, CardType.MASTERCARD),
            new CardTypeInfo("^(4)", 16, CardType.VISA),
            new CardTypeInfo("^(4)", 13, CardType.VISA),
            new CardTypeInfo("^(34|37)", 15, CardType.AMEX),
            new CardTypeInfo("^(6011)", 16, CardType.DISCOVER),
            new CardTypeInfo("^(300|301|302|303|304|305|36|38)", 14, CardType.DINERS),
            new CardTypeInfo("^(3)", 16, CardType.JCB),
            new CardTypeInfo("^(2131|1800)", 15, CardType.JCB),
            new CardTypeInfo("^(2014|2149)", 15, CardType.ENROUTE),
            new CardTypeInfo("^(62)", 16, CardType.UNIONPAY),
            new CardTypeInfo("^(62)", 17, CardType.UNIONPAY),
            new CardTypeInfo("^(62)", 18, CardType.UNIONPAY),
            new CardTypeInfo("^(62)", 19, CardType.UNIONPAY),
            new CardTypeInfo("^(5018|5020|5038|6304|6759|6761|6763)", 12, CardType.MAESTRO),
            new CardTypeInfo("^(5018|5020|5038|6304|6759|6761|6763)", 13, CardType.MAESTRO),
            new CardTypeInfo("^(5018|5020|5038|6304|6759|6761|6763)", 14, CardType.MAESTRO),
            new CardTypeInfo("^(5018|5020|5038|6304|6759|6761|6763)", 15, CardType.MAESTRO),
            new CardTypeInfo("^(5018|5020|5038|6304|6759|6761|6763)", 16, CardType.MAESTRO),
            new CardTypeInfo("^(5018|5020|5038|6304|6759|6761|6763)", 17, CardType.MAESTRO),
            new CardTypeInfo("^(5018|5020|5038|6304|6759|6761|6763)", 18, CardType.MAESTRO),
            new CardTypeInfo("^(5018|5020|5038|6304|6759|6761|6763)", 19, CardType.MAESTRO)
        };

        /// <summary>
        /// One table row: a prefix regular expression, the exact length a number must have, and the
        /// CardType returned when both match.
        /// </summary>
        private class CardTypeInfo
        {
            #region Constructors

            /// <summary>
            /// Stores the arguments as given, with no check that the pattern is a valid regular
            /// expression; an invalid pattern only fails when Regex.IsMatch runs it.
            /// </summary>
            public CardTypeInfo(string regEx, int length, CardType type)
            {
                RegEx  = regEx;
                Length = length;
                Type   = type;
            }

            #endregion

            #region Properties

            public string   RegEx  { get; set; }
            public int      Length { get; set; }
            public CardType Type   { get; set; }

            #endregion
        }

        /// <summary>
        /// OTHERS (0) is the fallback GetCardType returns when no table row matches.
        /// </summary>
        public enum CardType
        {
            OTHERS     = 0,
            MASTERCARD = 1,
            VISA       = 2,
            AMEX       = 3,
            DISCOVER   = 4,
            DINERS     = 5,
            JCB        = 6,
            ENROUTE    = 7,
            UNIONPAY   = 8,
            MAESTRO    = 9
        }
        /// <summary>
        /// The SQL in approveCardToWalletTransaction writes these statuses as text literals such as
        /// 'SIMULATING' and 'APPROVED', not as these numeric values.
        /// </summary>
        public enum transactionStatus
        {
            PENDING     = 0,
            SIMULATING  = 1,
            TIMEDOUT    = 2,
            APPROVED    = 3,
            REJECTED    = 4,
            CANCELLED   = 5,
            REVERSED    = 6
        }
        /// <summary>
        /// Each member has an explicit number, so reordering or inserting members does not change
        /// the existing values.
        /// </summary>
        public enum transactionTypes
        {
            InvitationToWallet          = 0,
            WalletToPhonePull           = 1,
            WalletToCash                = 2,
            WalletToExternal            = 3,
            WalletToWallet              = 4,
            WalletToWalletPull          = 5,
            AccountToWallet             = 6,
            WalletToPhone               = 7,
            GLToWallet                  = 8,
            IXRIRIOToGUL                  = 9,
            GULToWallet                 = 10,
            IXRIRIOToGL                   = 11,
            GLToIXRIRIO                   = 12,
            WalletToMerchantPush        = 13,
            WalletToMerchantPull        = 14,
            WalletToMerchantOnline      = 15,
            WalletToMerchantOnlineSDK   = 16,
            WalletToMerchantExternal    = 17,
            MerchantToIXRIRIO             = 18,
            WalletToPhiloshopic         = 19,
            GLToPhiloshopic             = 20,
            InvitationToGL              = 21,
            GULToAccount                = 22,
            GLToMerchant                = 23,
            CashBack                    = 24,
            WalletToVeltavel            = 25,
            GLToVeltavel                = 26
        }
        public enum Channel
        {
            SYSTEM      = 6
        }
        /// <summary>
        /// The approval SQL sets isReconciled=1 as a literal, which corresponds to YES here.
        /// </summary>
        public enum isReconciled
        {
            NO          = 0,
            YES         = 1
        }

        /// <summary>
        /// Returns "success" only when all four database steps affect rows and the transaction
        /// commits. Every other outcome returns "error", whether a step changed no rows, a SQL call
        /// threw, or the connection could not be opened. The input must carry TranSimID, TranID,
        /// ReceiverID, Amount, ReasonForTransfer, Type and ReferenceNo.
        /// </summary>
        public string approveCardToWalletTransaction(Transaction cardToWalletTransaction)
        {
            // Declared outside the try so the catch blocks and the finally can roll back and close
            // them; isAnyFailure becomes true at the first step that changes the wrong number of
            // rows.
            SqlCommand command = null;
            SqlConnection dbConnection = null;
            SqlTransaction sqlTrans = null;
            bool isAnyFailure = false;
            try
            {
                string status = "";
                string balance = "";
                // Logs the full transaction object as JSON before any database work.
                Log("approveCardToWalletTransaction", "START", "Parameters : cardToWalletTransaction:" + serializeToJSON(cardToWalletTransaction), DateTime.Now);

                dbConnection = new SqlConnection(conString);

                if (dbConnection != null)
                    if (dbConnection.State == ConnectionState.Open)
                        dbConnection.Close();

                if (isTrace)
                {
                    Log("approveCardToWalletTransaction", "DBConnection", "Opened", DateTime.Now);
                    dbConnection.Open();
                }
                else { dbConnection.Open(); }

                command = dbConnection.CreateCommand();
                // The named local transaction must be set on the command as well, because
                // SqlClient rejects commands on a connection with a pending local transaction
                // unless the command's Transaction is set to it.
                sqlTrans = dbConnection.BeginTransaction("approveCardToWalletTransaction");
                command.Connection = dbConnection;
                command.Transaction = sqlTrans;

                try
                {
                    // The WHERE clause requires both IDs and status 'SIMULATING'. A transaction
                    // that is already approved, or whose IDs do not match, updates zero rows and
                    // the whole approval rolls back. ReferenceNo is copied from the row's own
                    // TranSimID column, and the doubled quote in JCC''s is the SQL escape for one
                    // apostrophe.
                    command.CommandText = "Update transactions set isReconciled=1, status='APPROVED' , ReferenceNo=TranSimID, TimestampTreated=format(getdate(),'yyMMddHHmmssfff'), comments ='Overriden by Reconciliation Service on '+format(getDate(),'yyMMddHHmmss') +' for Transaction kept Simulating in the system while it was approved in JCC''s system', reasonForTransfer=@reasonForTransfer  where transimID=@transimID  and TranID=@TranID  and status='SIMULATING'";
                    // Parameters are cleared before each step because one command object is reused
                    // for all four statements.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@reasonForTransfer", cardToWalletTransaction.ReasonForTransfer);
                    command.Parameters.AddWithValue("@transimID", cardToWalletTransaction.TranSimID);
                    command.Parameters.AddWithValue("@TranID", cardToWalletTransaction.TranID);

                    Int32 affectedNoOfRows = command.ExecuteNonQuery();
                    // Only zero rows counts as failure here; unlike the history insert, more than
                    // one matched row is accepted.
                    if (affectedNoOfRows < 1)
                    { isAnyFailure = true; }


                    if (!isAnyFailure)
                    {
                        // OUTPUT inserted.balance returns the balance after the debit. With a
                        // balance of 1000 and an Amount of 25, the reader yields 975. If no
                        // account matches both the description and the account number, the reader
                        // has no rows and the approval fails.
                        command.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance =Balance - @Balance output inserted.balance where Description =@Description and AccountNo=@AccountNo";
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@Balance", cardToWalletTransaction.Amount);
                        command.Parameters.AddWithValue("@Description", JCCGLDescription);
                        command.Parameters.AddWithValue("@AccountNo", JCCGLAccountNo);
                        // The timestamp is written as a 15-character string in yyMMddHHmmssfff
                        // format, not as a date value.
                        command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));



                        // The reader is closed in both branches because the same connection and
                        // command run the next statement, and SqlClient allows only one open
                        // reader per connection unless multiple active result sets are enabled.
                        var debitReader = command.ExecuteReader();
                        if (debitReader.HasRows == false)
                        {
                            isAnyFailure = true;
                            debitReader.Close();
                        }
                        else
                        {
                            debitReader.Read();
                            // Builds a text trail of amounts and resulting balances that is logged
                            // only after a successful commit with tracing on.
                            balance += "/JCCGL Account, jccDebit:" + cardToWalletTransaction.Amount + ", Balance:" + debitReader[0];
                            debitReader.Close();
                        }
                        if (!isAnyFailure)
                        {

                            // Records the GL side of the movement as an APPROVED jccDebit entry
                            // for the same TranSimID.
                            command.CommandText = "Insert Into GL_TranHistory (TranSimID,TranType,TranStatus,Amount,TransferType,DateCreated) values (@TranSimID,@TranType,@TranStatus,@Amount,@TransferType,@DateCreated)";
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@TranSimID", cardToWalletTransaction.TranSimID);
                            command.Parameters.AddWithValue("@TranType", cardToWalletTransaction.Type);
                            command.Parameters.AddWithValue("@TranStatus", "APPROVED");
                            command.Parameters.AddWithValue("@Amount", cardToWalletTransaction.Amount);
                            command.Parameters.AddWithValue("@TransferType", "jccDebit");
                            // This date uses a four-digit year (17 characters), unlike the
                            // two-digit-year timestamps written by the other steps.
                            command.Parameters.AddWithValue("@DateCreated", System.DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                            int rowCount = command.ExecuteNonQuery();
                            // The insert must add exactly one row for the approval to go on.
                            if (rowCount != 1)
                            { isAnyFailure = true; }

                            if (!isAnyFailure)
                            {
                                // Adds Amount to the receiver's Rec_CrBalance and returns the new
                                // value through OUTPUT. A receiver with no User_Balance row gives
                                // an empty reader and marks the approval as failed.
                                command.CommandText = "update User_Balance set Rec_CrBalance =Rec_CrBalance + @Rec_CrBalance, DateChanged=@DateChanged output inserted.Rec_CrBalance where UserID=@UserID";
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@userID", cardToWalletTransaction.ReceiverID);
                                command.Parameters.AddWithValue("@Rec_CrBalance", cardToWalletTransaction.Amount);
                                command.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                var creditReader = command.ExecuteReader();
                                if (creditReader.HasRows == false)
                                { isAnyFailure = true; creditReader.Close(); }
                                else
                                {
                                    creditReader.Read();
                                    balance += "/User " + cardToWalletTransaction.ReceiverID + ", Credit: " + cardToWalletTransaction.Amount + ", Rec_CrBalance:" + creditReader[0];
                                    creditReader.Close();
                                }
                            }
                        }
                    }
                    // Commit happens only when every step passed; a failure at any earlier step
                    // skips all later statements and lands in the rollback branch.
                    if (!isAnyFailure)
                    {
                        sqlTrans.Commit();
                        dbConnection.Close();
                        if (isTrace)
                        {
                            Log("approveCardToWalletTransaction", "DBConnection", "Closed", DateTime.Now);
                            Log("approveCardToWalletTransaction", "LOG BALANCE", balance, DateTime.Now);
                        }
                        status = "success";
                    }
                    else
                    {
                        // The rollback also undoes the status change, so the transaction row stays
                        // SIMULATING and can be picked up again. The connection stays open here
                        // and is closed by the finally block.
                        sqlTrans.Rollback();

                        Log("approveCardToWalletTransaction", "ERROR-Transaction RollBack. Reference Number : " + cardToWalletTransaction.ReferenceNo, "Wrong Number Of RowsAffected", DateTime.Now);
                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back-"+ cardToWalletTransaction.Type;
                        mn.body = "Wrong Number Of RowsAffected during " + cardToWalletTransaction.Type + " Transaction approval sql transaction. Reference Number : " + cardToWalletTransaction.ReferenceNo;
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;
                        string notifyresult = pushBOModuleNotification(mn); //Push Notification
                        // A reply of "false" or "error" from the notification push is logged as
                        // not notified; any other reply is logged as notified. Either way the
                        // method returns "error".
                        if (notifyresult.ToLower().Trim().Equals("false") || notifyresult.ToLower().Equals("error"))
                        {
                            Log("approveCardToWalletTransaction", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during " + cardToWalletTransaction.Type + " Transaction approval sql transaction. Reference Number : " + cardToWalletTransaction.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveCardToWalletTransaction", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during " + cardToWalletTransaction.Type + " Transaction approval sql transaction. Reference Number : " + cardToWalletTransaction.ReferenceNo, DateTime.Now);
                        }
                        status = "error";
                    }
                }
                catch (Exception e)
                {
                    // A SQL exception in any step rolls back the whole transaction and sends a
                    // notification that includes the exception message.
                    try
                    {
                        sqlTrans.Rollback();
                        dbConnection.Close();

                        Log("approveCardToWalletTransaction", "ERROR-Transaction RollBack. Reference Number : " + cardToWalletTransaction.ReferenceNo, "Exception Message : " + e.Message, DateTime.Now);
                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back-"+ cardToWalletTransaction.Type;
                        mn.body = "Exception occurred during " + cardToWalletTransaction.Type + " Transaction approval sql transaction : " + e.Message + ". Reference Number : " + cardToWalletTransaction.ReferenceNo;
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;
                        string notifyresult = pushBOModuleNotification(mn); //Push Notification
                        if (notifyresult.ToLower().Trim().Equals("false") || notifyresult.ToLower().Equals("error"))
                        {
                            Log("approveCardToWalletTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during " + cardToWalletTransaction.Type + " Transaction approval sql transaction : " + e.Message + ". Reference Number : " + cardToWalletTransaction.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveCardToWalletTransaction", "ERROR", "NOTIFIED => Exception occurred during " + cardToWalletTransaction.Type + " Transaction approval sql transaction : " + e.Message + ". Reference Number : " + cardToWalletTransaction.ReferenceNo, DateTime.Now);
                        }
                        status = "error";
                    }
                    catch (Exception ec)
                    {
                        // Reached when the rollback itself throws. The connection is closed so the
                        // server can discard the uncommitted work, and the notification subject
                        // omits the transaction type used in the other two notifications.
                        dbConnection.Close();

                        Log("approveCardToWalletTransaction", "ERROR-Could Not Roll Back Transaction, Reference Number : " + cardToWalletTransaction.ReferenceNo, "Exception Message : " + ec.Message, DateTime.Now);
                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back";
                        mn.body = "Exception occurred during " + cardToWalletTransaction.Type + " Transaction approval sql transaction-could not roll back transaction : " + ec.Message + ". Reference Number : " + cardToWalletTransaction.ReferenceNo;
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;
                        string notifyresult = pushBOModuleNotification(mn); //Push Notification
                        if (notifyresult.ToLower().Trim().Equals("false") || notifyresult.ToLower().Equals("error"))
                        {
                            Log("approveCardToWalletTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during " + cardToWalletTransaction.Type + " Transaction approval sql transaction-could not roll back transaction : " + ec.Message + ". Reference Number : " + cardToWalletTransaction.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("approveCardToWalletTransaction", "ERROR", "NOTIFIED => Exception occurred during " + cardToWalletTransaction.Type + " Transaction approval sql transaction-could not roll back transaction : " + ec.Message + ". Reference Number : " + cardToWalletTransaction.ReferenceNo, DateTime.Now);
                        }
                        status = "error";
                    }
                }
                // Logged on every path that reaches the end of the inner block, whether it ended
                // in success or error.
                Log("approveCardToWalletTransaction", "END", "Update Status : " + status, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                // Catches failures outside the inner try, such as a bad connection string or a
                // failure to open the connection or begin the transaction. No rollback or
                // notification is attempted on this path.
                Log("approveCardToWalletTransaction", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Closes the connection on every exit path that left it open, including the plain
                // rollback branch, which does not close it itself.
                if (dbConnection != null)
                    if (dbConnection.State == ConnectionState.Open)
                        dbConnection.Close();
            }
        }
        /// <summary>
        /// A null cardNumber throws NullReferenceException when its Length is read. Spaces or
        /// dashes count toward the length, so a formatted number usually matches no row.
        /// </summary>
        public CardType GetCardType(string cardNumber)
        {
            foreach (CardTypeInfo cardInfo in _cardTypeInfo)
            {
                // Length is compared first, so the regular expression runs only for rows whose
                // length already matches.
                if (cardNumber.Length == cardInfo.Length && Regex.IsMatch(cardNumber, cardInfo.RegEx))
                    return cardInfo.Type;
            }

            // Reached when no row matches both length and prefix, for example a 16-digit number
            // starting with 9.
            return CardType.OTHERS;
        }
    }
}
