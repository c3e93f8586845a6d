/*
 * Approves one transaction inside a single SQL transaction, returning "success" only after a
 * commit and "error" otherwise. A PENDING ACCOUNTTOWALLET item first gets three changes: its
 * existing Transactions row is marked APPROVED and reconciled, the sender bank's SysAccounts row
 * is debited, and the receiver's User_Balance row is credited. Every handled type then inserts a
 * new Transactions row whose type, parties and reconciled flag depend on the incoming Type. The
 * matching balance moves follow, across the GL, IXRIRIO and bank SysAccounts rows or a user's
 * User_Balance row. All steps share one command object, one error flag and a growing balance-trail
 * string. A wrong row count or a missing OUTPUT row rolls back the whole unit and pushes a
 * back-office notification.
 */
using System;
using System.Security.Policy;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Data;
using System.Data.SqlClient;
using ReconciliationService.Model;

namespace ReconciliationService
{
    public partial class Global
    {

        public string approveTransaction(Transaction transactionToApprove)
        {

            SqlCommand sqlCommand = null;
            SqlConnection sqlConnection = null;
            SqlTransaction sqlTrans = null;
            // Shared stop flag. Each step runs only while it is false, so the first failing step
            // skips all later statements, and the value decides between commit and rollback.
            bool error = false;
            // Set to "success" only after a commit; every failure path sets "error".
            string response = "";
            // Trail of balance changes. Each successful update appends a "/..." segment, for
            // example "/User 7, Credit: 100, Rec_CrBalance:250". The whole string is logged only
            // on commit with tracing on.
            string balance = "";
            try
            {
                // The START entry carries the full input serialized as JSON. The matching END
                // entry is written only on paths that reach the normal return, not from the outer
                // catch.
                Log("approveTransaction", "START", "Parameters : " + serializeToJSON(transactionToApprove), DateTime.Now);

                //Handle Unclosed connections
                string bankName = "";
                // Both values stay empty unless Type is ACCOUNTTOWALLET, and only that type's
                // branches read them.
                string bankAccountNumber = "";

                // Type is upper-cased but not trimmed here, while the later switches trim it
                // first.
                if (transactionToApprove.Type.ToUpper().Equals("ACCOUNTTOWALLET"))
                {

                    // Bank name and account number are looked up by SenderBankID before the
                    // connection opens. If either lookup throws, the outer catch returns "error"
                    // with no database change.
                    bankName = BankNamesDB[transactionToApprove.SenderBankID];
                    bankAccountNumber = BankAccountsDB[transactionToApprove.SenderBankID];
                }

                // A fresh connection per call, built from the shared connection string.
                sqlConnection = new SqlConnection(conString);
                if (sqlConnection != null && sqlConnection.State == ConnectionState.Open)
                {
                    sqlConnection.Close();
                }
                // Tracing changes only the logging; the connection opens on both branches.
                if (isTrace)
                {
                    Log("approveTransaction", "DBConnection", "Opened", DateTime.Now);
                    sqlConnection.Open();
                }
                else
                {
                    sqlConnection.Open();
                }

                //Create Command, Initialize Transaction
                sqlCommand = sqlConnection.CreateCommand();
                // Every statement below runs in this one local transaction, so commit and rollback
                // act on all of them together. The command must carry the transaction, because
                // SqlClient refuses to run a command on a connection that has a pending local
                // transaction unless the command is enlisted in it.
                sqlTrans = sqlConnection.BeginTransaction("approveTransaction");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.Transaction = sqlTrans;

                try
                {
                    // The first phase runs only for an ACCOUNTTOWALLET item whose Status is
                    // PENDING, compared case-insensitively. Every other combination goes straight
                    // to the insert with the error flag still false.
                    if (transactionToApprove.Type.ToUpper().Equals("ACCOUNTTOWALLET") && transactionToApprove.Status.ToUpper().Equals("PENDING"))
                    {
                        // update account sysAccount
                        //will subtract form bank balance
                        sqlCommand.CommandText = "update Transactions set status= @Status,isReconciled=@isReconciled where tranID=@TranID ";
                        // Parameters are cleared before every statement because the one command
                        // object is reused throughout. Leftover parameters from an earlier step
                        // would otherwise be sent with the next statement.
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@Status", "APPROVED");
                        sqlCommand.Parameters.AddWithValue("@TranID", transactionToApprove.TranID);
                        sqlCommand.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);
                        // Exactly one Transactions row must match TranID. Zero (unknown id) or
                        // several matches both set the error flag and lead to a rollback.
                        int updatedRows = sqlCommand.ExecuteNonQuery();
                        if (updatedRows != 1)
                            error = true;
                        if (!error)
                        {
                            // Debits the sender bank's SysAccounts row by Amount, and the OUTPUT
                            // clause returns the new balance. For example, a balance of 1000 with
                            // Amount 100 returns 900. No matching BankId means no output row.
                            sqlCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where BankId=@BankId";
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                            sqlCommand.Parameters.AddWithValue("@BankId", transactionToApprove.SenderBankID);
                            // DateChanged is stored as a 15-character string: two-digit year,
                            // month, day, hour, minute, second and milliseconds.
                            sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                            // ExecuteReader is used rather than ExecuteNonQuery so that the OUTPUT
                            // value can be read back. An empty result is treated as "row not
                            // found".
                            SqlDataReader reader = sqlCommand.ExecuteReader();
                            if (!reader.HasRows)
                            {
                                error = true;
                                // The reader must be closed on both branches before the command is
                                // reused. An open reader blocks any further command on the
                                // connection.
                                reader.Close();
                            }
                            else
                            {
                                reader.Read();
                                // Only the first output row is read. If several SysAccounts rows
                                // shared the BankId, all would be debited but only one balance
                                // would be logged.
                                balance += "/" + bankName + ", Debit: " + transactionToApprove.Amount + ", Balance:" + reader[0];
                                reader.Close();
                            }

                        }
                        if (!error)
                        {
                            // Credits the receiver's Rec_CrBalance by Amount and returns the new
                            // value. If no User_Balance row exists for ReceiverID, the error flag
                            // is set.
                            sqlCommand.CommandText = "update User_Balance set Rec_CrBalance =Rec_CrBalance + @Rec_CrBalance, DateChanged=@DateChanged output inserted.Rec_CrBalance where UserID=@UserID";
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@userID", transactionToApprove.ReceiverID);
                            sqlCommand.Parameters.AddWithValue("@Rec_CrBalance", transactionToApprove.Amount);
                            sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                            SqlDataReader reader = sqlCommand.ExecuteReader();
                            if (!reader.HasRows)
                            {
                                error = true;
                                reader.Close();
                            }
                            else
                            {
                                reader.Read();
                                balance += "/User " + transactionToApprove.ReceiverID + ", Credit: " + transactionToApprove.Amount + ", Rec_CrBalance:" + reader[0];
                                reader.Close();
                            }

                        }
                    }

                    // The insert phase runs for every type, provided the first phase (if it ran)
                    // set no error.
                    if (!error)
                    {

                        sqlCommand.CommandText = @"INSERT INTO [dbo].[Transactions]
           ([TranID]
           ,[TranSimID]
           ,[Type]
           ,[Status]
           ,[SenderID]
           ,[ReceiverID]
           ,[MerchantUserID]
           ,[SenderName]
           ,[ReceiverName]
           ,[SenderAccount]
           ,[ReceiverAccount]
           ,[SenderPhone]
           ,[ReceiverPhone]

           ,[SenderLocation]
           ,[ReceiverLocation]
           ,[SenderBankID]
           ,[ReceiverBankID]
           ,[Amount]
           ,[Tips]
           ,[Currency]
           ,[DrAmount]
           ,[CrAmount]
           ,[DrCurrency]
           ,[CrCurrency]
           ,[Rate]
           ,[CrossRate]
           ,[DrCharge]
           ,[CrCharge]
     
           ,[AuthenticationCode]
           ,[ChannelID]
           ,[TimeStampCreated]
           ,[TimeStampTreated]
           ,[ReferenceNo]
           ,[ErrCode]
           ,[ErrDesc]
           ,[Comments]
     
           ,[isReconciled]) 

     VALUES
           (@TranID, 
           @TranSimID, 
           @Type, 
           @Status, 
           @SenderID, 
           @ReceiverID, 
           @MerchantUserID,
           @SenderName, 
           @ReceiverName, 
           @SenderAccount, 
           @ReceiverAccount, 
           @SenderPhone, 
           @ReceiverPhone, 

           @SenderLocation, 
           @ReceiverLocation, 
           @SenderBankID, 
           @ReceiverBankID,
           @Amount, 
           @Tips, 
           @Currency, 
           @DrAmount, 
           @CrAmount, 
           @DrCurrency,
           @CrCurrency, 
           @Rate, 
           @CrossRate, 
           @DrCharge, 
           @CrCharge, 
   
           @AuthenticationCode, 
           @ChannelID, 
           @TimeStampCreated, 
           @TimeStampTreated,
           @ReferenceNo, 
           @ErrCode, 
           @ErrDesc, 
           @Comments, 

           @isReconciled) ";

                        // Clears the first phase's parameters so that only the INSERT's values are
                        // bound.
                        sqlCommand.Parameters.Clear();

                        // The new row gets a TranID from GetTranIDonSimulation, while the incoming
                        // TranSimID is kept alongside it. Its status is always APPROVED and its
                        // MerchantUserID is always 0.
                        sqlCommand.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                        sqlCommand.Parameters.AddWithValue("@TranSimID", transactionToApprove.TranSimID);
                        sqlCommand.Parameters.AddWithValue("@Status", Global.transactionStatus.APPROVED.ToString());
                        sqlCommand.Parameters.AddWithValue("@MerchantUserID", 0);

                        // Each case binds the same nine type-dependent parameters: @Type, the two
                        // names, the two accounts, the two ids, the two phones and @isReconciled.
                        // The shared parameters are added after the switch.
                        switch (transactionToApprove.Type.Trim().ToUpper())
                        {
                            // WALLETTOPHONE is recorded as GLToWallet from the GL account, with
                            // the caller's names, ids, phones and receiver account. It is the only
                            // case stored as not reconciled.
                            case "WALLETTOPHONE":
                                sqlCommand.Parameters.AddWithValue("@Type", Global.transactionTypes.GLToWallet.ToString());
                                sqlCommand.Parameters.AddWithValue("@SenderName", transactionToApprove.SenderName);
                                sqlCommand.Parameters.AddWithValue("@ReceiverName", transactionToApprove.ReceiverName);
                                sqlCommand.Parameters.AddWithValue("@SenderAccount", this.GLAccountNo);
                                sqlCommand.Parameters.AddWithValue("@ReceiverAccount", transactionToApprove.ReceiverAccount);
                                sqlCommand.Parameters.AddWithValue("@ReceiverID", transactionToApprove.ReceiverID);
                                sqlCommand.Parameters.AddWithValue("@SenderID", transactionToApprove.SenderID);
                                sqlCommand.Parameters.AddWithValue("@SenderPhone", transactionToApprove.SenderPhone);
                                sqlCommand.Parameters.AddWithValue("@ReceiverPhone", transactionToApprove.ReceiverPhone);
                                sqlCommand.Parameters.AddWithValue("@isReconciled", (int)isReconciled.NO);
                                break;
                            // WALLETTOCASH and WALLETTOEXTERNAL bind identical values: a
                            // GLToIXRIRIO row from the GL account to the IXRIRIO account, with
                            // fixed names, zero ids and null phones, marked reconciled.
                            case "WALLETTOCASH":
                                sqlCommand.Parameters.AddWithValue("@Type", Global.transactionTypes.GLToIXRIRIO.ToString());
                                sqlCommand.Parameters.AddWithValue("@SenderName", "GL Account");
                                sqlCommand.Parameters.AddWithValue("@ReceiverName", "IXRIRIO Account");
                                sqlCommand.Parameters.AddWithValue("@SenderAccount", this.GLAccountNo);
                                sqlCommand.Parameters.AddWithValue("@ReceiverAccount", this.IXRIRIOAccountNo);
                                sqlCommand.Parameters.AddWithValue("@ReceiverID", 0);
                                sqlCommand.Parameters.AddWithValue("@SenderID", 0);
                                sqlCommand.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                                sqlCommand.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                                sqlCommand.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);
                                break;
                            // Same bindings as WALLETTOCASH, so the inserted row does not record
                            // which of the two types it came from.
                            case "WALLETTOEXTERNAL":
                                sqlCommand.Parameters.AddWithValue("@Type", Global.transactionTypes.GLToIXRIRIO.ToString());
                                sqlCommand.Parameters.AddWithValue("@SenderName", "GL Account");
                                sqlCommand.Parameters.AddWithValue("@ReceiverName", "IXRIRIO Account");
                                sqlCommand.Parameters.AddWithValue("@SenderAccount", this.GLAccountNo);
                                sqlCommand.Parameters.AddWithValue("@ReceiverAccount", this.IXRIRIOAccountNo);
                                sqlCommand.Parameters.AddWithValue("@ReceiverID", 0);
                                sqlCommand.Parameters.AddWithValue("@SenderID", 0);
                                sqlCommand.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                                sqlCommand.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                                sqlCommand.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);
                                break;
                            // ACCOUNTTOWALLET is recorded as IXRIRIOToGL from the IXRIRIO account.
                            // The receiver name and account are the bank values looked up at the
                            // start.
                            case "ACCOUNTTOWALLET":
                                sqlCommand.Parameters.AddWithValue("@Type", Global.transactionTypes.IXRIRIOToGL.ToString());
                                sqlCommand.Parameters.AddWithValue("@SenderName", "IXRIRIO Account");
                                sqlCommand.Parameters.AddWithValue("@ReceiverName", bankName);
                                sqlCommand.Parameters.AddWithValue("@SenderAccount", this.IXRIRIOAccountNo);
                                sqlCommand.Parameters.AddWithValue("@ReceiverAccount", bankAccountNumber);
                                sqlCommand.Parameters.AddWithValue("@ReceiverID", 0);
                                sqlCommand.Parameters.AddWithValue("@SenderID", 0);
                                sqlCommand.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                                sqlCommand.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                                sqlCommand.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);
                                break;
                        }

                        // Locations and bank ids are always stored as NULL on the new row, even
                        // for ACCOUNTTOWALLET, whose SenderBankID drives the balance updates.
                        sqlCommand.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                        sqlCommand.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                        sqlCommand.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                        sqlCommand.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);

                        // Amounts, currencies, rates, charges and the authentication code are
                        // copied from the input unchanged.
                        sqlCommand.Parameters.AddWithValue("@Amount", transactionToApprove.Amount);
                        sqlCommand.Parameters.AddWithValue("@Tips", transactionToApprove.Tips);
                        sqlCommand.Parameters.AddWithValue("@Currency", transactionToApprove.Currency);
                        sqlCommand.Parameters.AddWithValue("@DrAmount", transactionToApprove.DrAmount);
                        sqlCommand.Parameters.AddWithValue("@CrAmount", transactionToApprove.CrAmount);
                        sqlCommand.Parameters.AddWithValue("@DrCurrency", transactionToApprove.DrCurrency);
                        sqlCommand.Parameters.AddWithValue("@CrCurrency", transactionToApprove.CrCurrency);
                        sqlCommand.Parameters.AddWithValue("@Rate", transactionToApprove.Rate);
                        sqlCommand.Parameters.AddWithValue("@CrossRate", transactionToApprove.CrossRate);

                        sqlCommand.Parameters.AddWithValue("@DrCharge", transactionToApprove.DrCharge);
                        sqlCommand.Parameters.AddWithValue("@CrCharge", transactionToApprove.CrCharge);
                        sqlCommand.Parameters.AddWithValue("@AuthenticationCode", transactionToApprove.AuthenticationCode);
                        // The inserted row is always attributed to the SYSTEM channel, whatever
                        // channel the input carried.
                        sqlCommand.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);

                        // The created and treated stamps come from two separate clock reads, so
                        // they can differ by a millisecond.
                        String timestampcreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                        String timestamptreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                        sqlCommand.Parameters.AddWithValue("@TimeStampCreated", timestampcreated);
                        sqlCommand.Parameters.AddWithValue("@TimeStampTreated", timestamptreated);
                        sqlCommand.Parameters.AddWithValue("@ReferenceNo", transactionToApprove.ReferenceNo);
                        sqlCommand.Parameters.AddWithValue("@ErrCode", transactionToApprove.ErrCode);

                        // A null or empty ErrDesc is stored as NULL, never as an empty string.
                        if (string.IsNullOrEmpty(transactionToApprove.ErrDesc))
                            sqlCommand.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                        else
                            sqlCommand.Parameters.AddWithValue("@ErrDesc", transactionToApprove.ErrDesc);




                        // Comments follow the same rule: null or empty is stored as NULL.
                        if (string.IsNullOrEmpty(transactionToApprove.Comments))
                            sqlCommand.Parameters.AddWithValue("@Comments", DBNull.Value);
                        else
                            sqlCommand.Parameters.AddWithValue("@Comments", transactionToApprove.Comments);


                        // The INSERT must add exactly one row, otherwise the error flag is set and
                        // no balance in the second phase is touched.
                        int affectedRows = sqlCommand.ExecuteNonQuery();
                        if (affectedRows != 1)
                            error = true;
                        // The second phase moves balances according to the trimmed, upper-cased
                        // Type. An unmatched type cannot reach this point, because its INSERT
                        // would already have thrown.
                        if (!error)
                        {
                            //update bank balance
                            switch (transactionToApprove.Type.Trim().ToUpper())
                            {
                                // Cash and external withdrawals move Amount from the GL row to the
                                // IXRIRIO row. For example, GL 5000 and IXRIRIO 200 with Amount
                                // 100 become 4900 and 300.
                                case "WALLETTOCASH":
                                case "WALLETTOEXTERNAL":
                                    //update gl account
                                    sqlCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                    // The GL row is matched on both its description and its
                                    // account number, so both configured values must agree with
                                    // the stored row.
                                    sqlCommand.Parameters.Clear();
                                    sqlCommand.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                                    sqlCommand.Parameters.AddWithValue("@Description", this.GLDescription);
                                    sqlCommand.Parameters.AddWithValue("@AccountNo", this.GLAccountNo);
                                    sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    // This reader variable is declared in the first switch
                                    // section. The later sections reuse it by assignment, because
                                    // all sections of a switch share one scope.
                                    SqlDataReader reader = sqlCommand.ExecuteReader();
                                    if (!reader.HasRows)
                                    {
                                        error = true;
                                        reader.Close();
                                    }
                                    else
                                    {
                                        reader.Read();
                                        balance += "/GL Account, Debit:" + transactionToApprove.Amount + ", Balance:" + reader[0];
                                        reader.Close();
                                    }

                                    // The IXRIRIO credit runs only if the GL debit found its row,
                                    // so the pair is never half applied within a commit.
                                    if (!error)
                                    {
                                        // update ixririo account
                                        sqlCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                        sqlCommand.Parameters.Clear();
                                        sqlCommand.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                                        sqlCommand.Parameters.AddWithValue("@Description", this.IXRIRIODescription);
                                        sqlCommand.Parameters.AddWithValue("@AccountNo", this.IXRIRIOAccountNo);
                                        sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                        reader = sqlCommand.ExecuteReader();
                                        if (!reader.HasRows)
                                        {
                                            error = true;
                                            reader.Close();
                                        }
                                        else
                                        {
                                            reader.Read();
                                            balance += "/IXRIRIO Account, Credit: " + transactionToApprove.Amount + ", Balance:" + reader[0];
                                            reader.Close();
                                        }
                                    }
                                    break;
                                // The bank row is credited by Amount and the IXRIRIO row is
                                // debited. For a PENDING item the first phase already debited the
                                // same bank row, so the bank nets to zero. For example, bank 1000
                                // → 900 → 1000, IXRIRIO 500 → 400, user 50 → 150.
                                case "ACCOUNTTOWALLET":
                                    // update bank account
                                    sqlCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where BankId=@BankId";
                                    sqlCommand.Parameters.Clear();
                                    sqlCommand.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                                    sqlCommand.Parameters.AddWithValue("@BankId", transactionToApprove.SenderBankID);
                                    sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    // Assigns to the reader declared in the WALLETTOCASH section,
                                    // which is in scope here.
                                    reader = sqlCommand.ExecuteReader();
                                    if (!reader.HasRows)
                                    {
                                        error = true;
                                        reader.Close();
                                    }
                                    else
                                    {
                                        reader.Read();
                                        balance += "/" + bankName + ", Credit: " + transactionToApprove.Amount + ", Balance:" + reader[0];
                                        reader.Close();
                                    }

                                    if (!error)
                                    {
                                        // update ixririo account
                                        sqlCommand.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                        sqlCommand.Parameters.Clear();
                                        sqlCommand.Parameters.AddWithValue("@Balance", transactionToApprove.Amount);
                                        sqlCommand.Parameters.AddWithValue("@Description", this.IXRIRIODescription);
                                        sqlCommand.Parameters.AddWithValue("@AccountNo", this.IXRIRIOAccountNo);
                                        sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                        reader = sqlCommand.ExecuteReader();
                                        if (!reader.HasRows)
                                        {
                                            error = true;
                                            reader.Close();
                                        }
                                        else
                                        {
                                            reader.Read();
                                            balance += "/IXRIRIO Account, Debit: " + transactionToApprove.Amount + ", Balance:" + reader[0];
                                            reader.Close();
                                        }
                                    }
                                    break;
                                // Only the receiver's Rec_CrBalance is credited by Amount; no
                                // SysAccounts row changes for this type.
                                case "WALLETTOPHONE":
                                    // we are crediting cash so (--SenderName, ++recieverName)
                                    sqlCommand.CommandText = "update User_Balance set Rec_CrBalance =Rec_CrBalance + @Rec_CrBalance, DateChanged=@DateChanged output inserted.Rec_CrBalance where UserID=@UserID";
                                    sqlCommand.Parameters.Clear();
                                    sqlCommand.Parameters.AddWithValue("@userID", transactionToApprove.ReceiverID);
                                    sqlCommand.Parameters.AddWithValue("@Rec_CrBalance", transactionToApprove.Amount);
                                    sqlCommand.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    reader = sqlCommand.ExecuteReader();
                                    if (!reader.HasRows)
                                    {
                                        error = true;
                                        reader.Close();
                                    }
                                    else
                                    {
                                        reader.Read();
                                        balance += "/User " + transactionToApprove.ReceiverID + ", Credit: " + transactionToApprove.Amount + ", Rec_CrBalance:" + reader[0];
                                        reader.Close();
                                    }
                                    break;
                            }

                        }
                    }

                    // Commits only when no step set the flag. The connection is closed right away,
                    // so the finally block later finds it already closed.
                    if (!error)
                    {
                        sqlTrans.Commit();
                        sqlConnection.Close();
                        if (isTrace)
                        {
                            Log("approveTransaction", "DBConnection", "Closed", DateTime.Now);
                            // The balance trail is written only when tracing is on and the commit
                            // succeeded.
                            Log("approveTransaction", "LOG BALANCE", balance, DateTime.Now);
                        }

                        response = "success";
                    }
                    else
                    {
                        // Rolling back undoes every statement of this call, including the
                        // first-phase status change and balance moves.
                        sqlTrans.Rollback();
                        Log("approveTransaction", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToApprove.TranSimID, "Wrong Number Of RowsAffected", DateTime.Now);

                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back during transaction approval";
                        moduleNotification.body = "Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;

                        // The notification result counts as failed when it is "false" or "error",
                        // case-insensitively. Either way the outcome is only logged, and the
                        // response stays "error".
                        string res = pushBOModuleNotification(moduleNotification);

                        if (res.ToLower().Trim().Equals("false") || res.ToLower().Equals("error"))
                        {
                            Log("approveTransaction", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveTransaction", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during transaction approval . TransimId Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }

                        response = "error";
                    }
                }
                catch (Exception e)
                {
                    // Rollback itself can throw, for example on a broken connection. That failure
                    // gets its own catch, with a separate log entry and notification.
                    try
                    {
                        // The transaction is rolled back and the connection closed before the
                        // slower notification push.
                        sqlTrans.Rollback();
                        sqlConnection.Close();
                        Log("approveTransaction", "ERROR-Transaction RollBack. TranSimID Number : " + transactionToApprove.TranSimID, "Exception Message : " + e.Message, DateTime.Now);

                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back during transaction approval";
                        // The exception message is passed on to the notification body and the log,
                        // together with TranSimID and Type.
                        moduleNotification.body = "Exception occurred during transaction approval: " + e.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;

                        string res = pushBOModuleNotification(moduleNotification);


                        if (res.ToLower().Trim().Equals("false") || res.ToLower().Equals("error"))
                        {
                            Log("approveTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval: " + e.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveTransaction", "ERROR", "NOTIFIED => Exception occurred during transaction approval: " + e.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transaction Type : " + transactionToApprove.Type, DateTime.Now);
                        }

                        response = "error";
                    }
                    catch (Exception e2)
                    {
                        // This path closes the connection without a successful rollback. Closing a
                        // connection with a pending local transaction makes SqlClient roll that
                        // transaction back.
                        sqlConnection.Close();
                        Log("approveTransaction", "ERROR-Could Not Roll Back Transaction, TranSimID Number : " + transactionToApprove.TranSimID, "Exception Message : " + e2.Message, DateTime.Now);

                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Exception in Transaction Roll Back during transaction approval";
                        moduleNotification.body = "Exception occurred during transaction approval rollback : " + e2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;

                        string res = pushBOModuleNotification(moduleNotification);

                        if (res.ToLower().Trim().Equals("false") || res.ToLower().Equals("error"))
                        {
                            Log("approveTransaction", "ERROR", "NOT NOTIFIED => Exception occurred during transaction approval rollback : " + e2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type, DateTime.Now);
                        }
                        else
                        {
                            Log("approveTransaction", "ERROR", "NOTIFIED => Exception occurred during transaction approval rollback : " + e2.Message + ". TranSimID Number : " + transactionToApprove.TranSimID + ", Transation Type : " + transactionToApprove.Type, DateTime.Now);
                        }

                        response = "error";
                    }

                }
                // Reached after either the commit path or any handled failure inside the
                // transaction block, with response already set.
                Log("approveTransaction", "END", "Update Status : " + response, DateTime.Now);
                return response;
            }
            catch (Exception e)
            {
                // Catches failures before the transaction starts, such as a null Type, a bank
                // lookup that throws, or a failing Open or BeginTransaction. It also catches
                // exceptions thrown from within the inner catch handlers. These paths return
                // "error" without a notification.
                Log("approveTransaction", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";

            }
            finally
            {

                // The final safety close covers the paths that leave the connection open, such as
                // a throw after Open but before the inner try.
                if (sqlConnection != null)
                {
                    if (sqlConnection.State == ConnectionState.Open)
                    {
                        sqlConnection.Close();
                    }
                }

            }
        }

    }
}
