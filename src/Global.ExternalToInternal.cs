/*
 * Books an external transfer into internal accounts. It writes two approved Transactions rows and
 * makes four SysAccounts balance changes on one connection, under one SqlTransaction, through a
 * single SqlCommand that is re-pointed at each statement. A local isRollBack flag is set when an
 * insert does not affect exactly one row or when an OUTPUT update returns no row, and the nested
 * ifs then skip every later step. After the last step the flag decides between Commit and
 * Rollback. A rollback, or an exception inside the transaction, is logged and pushed to back
 * office through pushBOModuleNotification, and the finally block closes the connection on
 * whichever path was taken.
 */
using System;
using System.Security.Cryptography;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using ReconciliationService.Model;
using System.ServiceProcess;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Books an approved external transfer in two legs inside one SQL transaction. Leg one is
        /// IXRIRIO to GUL: it inserts a Transactions row, credits GUL and debits IXRIRIO. Leg two is
        /// GUL to the receiver: it inserts a second row, debits GUL and credits the receiver. The
        /// method returns "success" only after a commit. Any step that touches no row, or any
        /// exception, rolls everything back, notifies back office and returns "error".
        /// </summary>
        public string approveExternalAccountToInternalAccount(Model.Transaction transactionIxririoToGUL, Model.Transaction transactionGULToAccount)
        {
            // The command, connection and transaction are declared outside the try so the catch
            // blocks and the finally block can still reach them. Once any step sets isRollBack it
            // is never cleared, so it alone decides Commit versus Rollback at the end.
            SqlCommand objCmd = null;
            SqlConnection myCon = null;
            SqlTransaction objTran = null;
            bool isRollBack = false;
            try
            {
                // logBalance gathers one "/..." segment per balance change, each with the new
                // balance read back from the database. updateStatus holds what the method returns
                // when the inner block finishes: "success" after a commit and "error" otherwise.
                string logBalance = "";
                string updateStatus = "";
                // The START entry serializes both input transactions, so the log keeps the full
                // request even when a later step fails.
                Log("approveExternalAccountToInternalAccount", "START", "Parameters : transactionIxririoToGUL:" + serializeToJSON(transactionIxririoToGUL) + ", transactionGULToAccount:" + serializeToJSON(transactionGULToAccount), DateTime.Now);

                myCon = new SqlConnection(this.conString);
                if (myCon != null)
                {
                    if (myCon.State == ConnectionState.Open)
                    {
                        myCon.Close();
                    }
                }
                // isTrace only controls whether the open is logged, since both branches open the
                // connection. A failure to open lands in the outer catch, which returns "error"
                // with no rollback or notification because no transaction exists yet.
                if (this.isTrace)
                {
                    Log("approveExternalAccountToInternalAccount", "DBConnection", "Opened", DateTime.Now);
                    myCon.Open();
                }
                else
                {
                    myCon.Open();
                }

                objCmd = myCon.CreateCommand();
                // The transaction must begin before any statement runs so that both inserts and
                // all four balance updates commit or roll back together.
                objTran = myCon.BeginTransaction("approveExtToIntTransaction");
                objCmd.Connection = myCon;
                // SqlClient rejects a command run on a connection with a pending local transaction
                // unless the command is enlisted in it, so this assignment must stay before the
                // first execute. Every later statement reuses this same command and so stays
                // inside the transaction.
                objCmd.Transaction = objTran;

                try
                {

                    // This value is built once and used for both legs, so the two inserted
                    // Transactions rows share one TranSimID. It is a 15-character local timestamp
                    // down to milliseconds in the yyMMddHHmmssfff layout, followed by whatever
                    // GenRandomSerialNum(3) returns.
                    String transSimID = DateTime.Now.ToString("yyMMddHHmmssfff") + GenRandomSerialNum(3);

                    objCmd.CommandText = "INSERT INTO [dbo].[Transactions]\r\n" +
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
                                                "   \r\n" +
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
                                                "           ,[Comments]" +
                                                "  \r\n" +
                                                "           ,[isReconciled]) \r\n" +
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
                                                "   \r\n" +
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
                                                "       \r\n" +
                                                "           @AuthenticationCode, \r\n" +
                                                "           @ChannelID, \r\n" +
                                                "           @TimeStampCreated, \r\n" +
                                                "           @TimeStampTreated,\r\n" +
                                                "           @ReferenceNo, \r\n" +
                                                "           @ErrCode, \r\n" +
                                                "           @ErrDesc, \r\n" +
                                                "           @Comments, \r\n" +
                                                "        \r\n" +
                                                "           @isReconciled) ";


                    // The same command object carries every statement, so its parameter list is
                    // emptied before each new set. Otherwise names left over from the previous
                    // statement would stay attached to the next one.
                    objCmd.Parameters.Clear();

                    // TranID comes from a separate GetTranIDonSimulation call for each leg, unlike
                    // TranSimID, which both rows share.
                    objCmd.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    objCmd.Parameters.AddWithValue("@TranSimID", transSimID);
                    // Only Type is taken from the input here; Status is written as APPROVED
                    // whatever the input transaction holds.
                    objCmd.Parameters.AddWithValue("@Type", transactionIxririoToGUL.Type.ToString());
                    objCmd.Parameters.AddWithValue("@Status", Global.transactionStatus.APPROVED.ToString());
                    // In leg one the sender, receiver and merchant IDs are stored as 0, and the
                    // phone, location and bank ID columns are stored as NULL.
                    objCmd.Parameters.AddWithValue("@SenderID", 0);
                    objCmd.Parameters.AddWithValue("@ReceiverID", 0);
                    objCmd.Parameters.AddWithValue("@MerchantUserID", 0);
                    objCmd.Parameters.AddWithValue("@SenderName", transactionIxririoToGUL.SenderName);
                    objCmd.Parameters.AddWithValue("@ReceiverName", transactionIxririoToGUL.ReceiverName);
                    objCmd.Parameters.AddWithValue("@SenderAccount", transactionIxririoToGUL.SenderAccount);
                    objCmd.Parameters.AddWithValue("@ReceiverAccount", transactionIxririoToGUL.ReceiverAccount);
                    objCmd.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                    objCmd.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                    objCmd.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                    objCmd.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                    objCmd.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                    objCmd.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                    // Amount is the figure that also drives the balance updates below; DrAmount
                    // and CrAmount are only stored in the row. With a leg-one Amount of 100, GUL
                    // gains 100 and IXRIRIO loses 100.
                    objCmd.Parameters.AddWithValue("@Amount", transactionIxririoToGUL.Amount);
                    objCmd.Parameters.AddWithValue("@Tips", 0);
                    // Currency, DrCurrency and CrCurrency are fixed to "EUR", and Rate, CrossRate
                    // and both charges to 0, whatever the input holds. No conversion happens
                    // anywhere in this method.
                    objCmd.Parameters.AddWithValue("@Currency", "EUR");
                    objCmd.Parameters.AddWithValue("@DrAmount", transactionIxririoToGUL.DrAmount);
                    objCmd.Parameters.AddWithValue("@CrAmount", transactionIxririoToGUL.CrAmount);
                    objCmd.Parameters.AddWithValue("@DrCurrency", "EUR");
                    objCmd.Parameters.AddWithValue("@CrCurrency", "EUR");
                    objCmd.Parameters.AddWithValue("@Rate", 0);
                    objCmd.Parameters.AddWithValue("@CrossRate", 0);
                    objCmd.Parameters.AddWithValue("@DrCharge", 0);
                    objCmd.Parameters.AddWithValue("@CrCharge", 0);
                    objCmd.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                    // The channel is stored as the integer value of Channel.SYSTEM, not as its
                    // name.
                    objCmd.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                    // Both timestamps are written as yyMMddHHmmssfff strings, not DateTime values.
                    // Each comes from its own DateTime.Now call, so the two can differ slightly.
                    objCmd.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    objCmd.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    objCmd.Parameters.AddWithValue("@ReferenceNo", transactionIxririoToGUL.ReferenceNo);
                    objCmd.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                    objCmd.Parameters.AddWithValue("@ErrDesc", DBNull.Value);

                    // A null or empty comment is stored as NULL rather than as an empty string.
                    if (string.IsNullOrEmpty(transactionIxririoToGUL.Comments))
                    {
                        objCmd.Parameters.AddWithValue("@Comments", DBNull.Value);
                    }
                    else
                    {
                        objCmd.Parameters.AddWithValue("@Comments", transactionIxririoToGUL.Comments);
                    }
                    // The row is stored already marked as reconciled, using the integer value of
                    // isReconciled.YES.
                    objCmd.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);

                    // Any count other than exactly one sets the flag, and control then falls
                    // straight through to the rollback branch.
                    int rowsAffected = objCmd.ExecuteNonQuery();
                    if (rowsAffected != 1)
                    {
                        isRollBack = true;
                    }

                    // Each later step sits inside the previous step's if, so the first failure
                    // stops the chain and nothing after it executes.
                    if (!isRollBack)
                    {

                        // OUTPUT inserted.balance makes the UPDATE return the new balance of each
                        // row it changed. An UPDATE that matches nothing raises no error by
                        // itself, so HasRows below is the check that an account matched both
                        // description and account number.
                        objCmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance" +
                            " output inserted.balance" +
                            " where description=@Description and AccountNo=@AccountNo";

                        objCmd.Parameters.Clear();
                        objCmd.Parameters.AddWithValue("@Balance", transactionIxririoToGUL.Amount);
                        objCmd.Parameters.AddWithValue("@Description", GULDescription);
                        objCmd.Parameters.AddWithValue("@AccountNo", GULAccountNo);
                        objCmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                        // Each reader is closed on both branches before the next statement runs. A
                        // SqlConnection without multiple active result sets allows only one open
                        // reader, so the next execute would otherwise throw.
                        SqlDataReader reader = objCmd.ExecuteReader();
                        if (!reader.HasRows)
                        {
                            isRollBack = true;
                            reader.Close();
                        }
                        else
                        {
                            // Read moves to the first OUTPUT row, so reader[0] is GUL's balance
                            // after the credit. For a starting balance of 1000 and an Amount of
                            // 100, the segment added is "/GUL Account, Credit:100, Balance:1100".
                            reader.Read();
                            logBalance = logBalance + "/GUL Account, Credit:" + transactionIxririoToGUL.Amount + ", Balance:" + reader[0];
                            reader.Close();
                        }

                        if (!isRollBack)
                        {
                            // IXRIRIO is debited by the same first-leg Amount that was just credited
                            // to GUL. Leg one therefore moves money between the two system
                            // accounts without changing their combined total.
                            objCmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance" +
                                " output inserted.balance" +
                                " where description=@Description and AccountNo=@AccountNo";

                            objCmd.Parameters.Clear();
                            objCmd.Parameters.AddWithValue("@Balance", transactionIxririoToGUL.Amount);

                            // IXRIRIO is matched on both description and account number, just as
                            // GUL was in the credit above.
                            objCmd.Parameters.AddWithValue("@Description", IXRIRIODescription);
                            objCmd.Parameters.AddWithValue("@AccountNo", IXRIRIOAccountNo);
                            objCmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                            // No floor is checked before the subtraction. The UPDATE takes away
                            // whatever Amount was passed and stops only if the database itself
                            // refuses the change.
                            SqlDataReader reader2 = objCmd.ExecuteReader();
                            if (!reader2.HasRows)
                            {
                                isRollBack = true;
                                reader2.Close();
                            }
                            else
                            {
                                reader2.Read();
                                // The IXRIRIO segment reports the balance after the debit, read
                                // the same way as GUL's after its credit.
                                logBalance = logBalance + "/IXRIRIO Account, Debit:" + transactionIxririoToGUL.Amount + ", Balance:" + reader2[0];
                                reader2.Close();
                            }

                            if (!isRollBack)
                            {
                                // The second insert writes the same columns as the first, now
                                // filled from transactionGULToAccount. It runs only after leg
                                // one's insert and both system-account updates found their rows.
                                objCmd.CommandText = "INSERT INTO [dbo].[Transactions]\r\n" +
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


                                objCmd.Parameters.Clear();

                                objCmd.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                                objCmd.Parameters.AddWithValue("@TranSimID", transSimID);
                                objCmd.Parameters.AddWithValue("@Type", transactionGULToAccount.Type.ToString());
                                objCmd.Parameters.AddWithValue("@Status", Global.transactionStatus.APPROVED.ToString());
                                objCmd.Parameters.AddWithValue("@SenderID", 0);
                                // In leg two only ReceiverID comes from the input; SenderID and
                                // MerchantUserID stay 0.
                                objCmd.Parameters.AddWithValue("@ReceiverID", transactionGULToAccount.ReceiverID);
                                objCmd.Parameters.AddWithValue("@MerchantUserID", 0);
                                objCmd.Parameters.AddWithValue("@SenderName", transactionGULToAccount.SenderName);
                                objCmd.Parameters.AddWithValue("@ReceiverName", transactionGULToAccount.ReceiverName);
                                objCmd.Parameters.AddWithValue("@SenderAccount", transactionGULToAccount.SenderAccount);
                                objCmd.Parameters.AddWithValue("@ReceiverAccount", transactionGULToAccount.ReceiverAccount);
                                objCmd.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                                // In the second leg, ReceiverPhone is passed from the input; a
                                // receiver without a phone is stored as NULL.
                                objCmd.Parameters.AddWithValue("@ReceiverPhone", (object)transactionGULToAccount.ReceiverPhone ?? DBNull.Value);
                                objCmd.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                                objCmd.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                                objCmd.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                                objCmd.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                                // Leg two's Amount drives the GUL debit and the receiver credit
                                // independently of leg one's Amount. With 100 in leg one and 98 in
                                // leg two, GUL ends 2 higher than before, IXRIRIO 100 lower and
                                // the receiver 98 higher.
                                objCmd.Parameters.AddWithValue("@Amount", transactionGULToAccount.Amount);
                                objCmd.Parameters.AddWithValue("@Tips", 0);
                                objCmd.Parameters.AddWithValue("@Currency", "EUR");
                                objCmd.Parameters.AddWithValue("@DrAmount", transactionGULToAccount.DrAmount);
                                objCmd.Parameters.AddWithValue("@CrAmount", transactionGULToAccount.CrAmount);
                                objCmd.Parameters.AddWithValue("@DrCurrency", "EUR");
                                objCmd.Parameters.AddWithValue("@CrCurrency", "EUR");
                                objCmd.Parameters.AddWithValue("@Rate", 0);
                                objCmd.Parameters.AddWithValue("@CrossRate", 0);
                                objCmd.Parameters.AddWithValue("@DrCharge", 0);
                                objCmd.Parameters.AddWithValue("@CrCharge", 0);
                                objCmd.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                                objCmd.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                                objCmd.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                objCmd.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                objCmd.Parameters.AddWithValue("@ReferenceNo", transactionGULToAccount.ReferenceNo);
                                objCmd.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                                objCmd.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                                // Leg two always stores NULL comments, and any Comments on
                                // transactionGULToAccount are ignored.
                                objCmd.Parameters.AddWithValue("@Comments", DBNull.Value);
                                objCmd.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);


                                // The same one-row rule applies as in leg one. A failure here also
                                // discards leg one's row and both system-account changes, because
                                // nothing has been committed yet.
                                int rowsAffected2 = objCmd.ExecuteNonQuery();
                                if (rowsAffected2 != 1)
                                {
                                    isRollBack = true;
                                }


                                if (!isRollBack)
                                {

                                    objCmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=balance - @balance" +
                                            " output inserted.balance" +
                                            " where description=@Description and AccountNo=@AccountNo";

                                    objCmd.Parameters.Clear();
                                    // GUL is debited by leg two's Amount and matched again on both
                                    // description and account number.
                                    objCmd.Parameters.AddWithValue("@balance", transactionGULToAccount.Amount);
                                    objCmd.Parameters.AddWithValue("@Description", GULDescription);
                                    objCmd.Parameters.AddWithValue("@AccountNo", GULAccountNo);
                                    objCmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    SqlDataReader readerC = objCmd.ExecuteReader();
                                    // If GUL is not found when it is debited, the rollback also
                                    // undoes the first leg's credit to GUL and debit to IXRIRIO.
                                    if (!readerC.HasRows)
                                    {
                                        isRollBack = true;
                                        readerC.Close();
                                    }
                                    else
                                    {
                                        readerC.Read();
                                        // After this step logBalance holds three segments: the GUL
                                        // credit, the IXRIRIO debit and this GUL debit, in that
                                        // order.
                                        logBalance = logBalance + "/GUL Account, Debit:" + transactionGULToAccount.Amount + ", Balance:" + readerC[0];
                                        readerC.Close();
                                    }


                                    if (!isRollBack)
                                    {
                                        // The receiver is compared with IXRIRIOAccountNo after
                                        // trimming and upper-casing both sides. Only a match takes
                                        // the IXRIRIO branch, which also filters on
                                        // IXRIRIODescription. Every other receiver is matched on
                                        // AccountNo alone.
                                        if (transactionGULToAccount.ReceiverAccount.Trim().ToUpper().Equals(IXRIRIOAccountNo.ToUpper().Trim()))
                                        {       //destination is the IXRIRIO account number, credit the IXRIRIO account

                                            // The branch is chosen on the trimmed, upper-cased
                                            // values, but the WHERE clause receives the receiver
                                            // account exactly as given and also requires
                                            // IXRIRIODescription. Whether a row is found therefore
                                            // depends on the database's own string comparison.
                                            objCmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=balance + @balance" +
                                                " output inserted.balance " +
                                                " where  AccountNo=@AccountNo and Description=@Description";

                                            objCmd.Parameters.Clear();
                                            objCmd.Parameters.AddWithValue("@Description", IXRIRIODescription);
                                            objCmd.Parameters.AddWithValue("@balance", transactionGULToAccount.Amount);
                                            objCmd.Parameters.AddWithValue("@AccountNo", transactionGULToAccount.ReceiverAccount);

                                            objCmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                        }
                                        else
                                        {           //destination is another account, credit the receiver account
                                            // With no description filter, any SysAccounts row
                                            // whose AccountNo equals the receiver account is
                                            // credited. If ReceiverAccount is GUL's own account
                                            // number, GUL's row is among those credited, right
                                            // after its debit by the same Amount.
                                            objCmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=balance + @balance" +
                                                " output inserted.balance " +
                                                " where  AccountNo=@AccountNo";

                                            objCmd.Parameters.Clear();

                                            objCmd.Parameters.AddWithValue("@balance", transactionGULToAccount.Amount);
                                            objCmd.Parameters.AddWithValue("@AccountNo", transactionGULToAccount.ReceiverAccount);
                                            objCmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                        }

                                        // A null ReceiverAccount makes the Trim call above throw
                                        // before this line. The inner catch then rolls back the
                                        // whole transfer like any other exception.
                                        SqlDataReader readerD = objCmd.ExecuteReader();
                                        if (!readerD.HasRows)
                                        {
                                            isRollBack = true;
                                            readerD.Close();
                                        }
                                        else
                                        {
                                            readerD.Read();
                                            // With every step done, logBalance holds four
                                            // segments: GUL credit, IXRIRIO debit, GUL debit and
                                            // receiver credit, with the receiver named by
                                            // ReceiverAccount.
                                            logBalance = logBalance + "/Internal Account IBAN : " + transactionGULToAccount.ReceiverAccount + ", Credit:" + transactionGULToAccount.Amount + ", Balance:" + readerD[0];
                                            readerD.Close();
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The flag is still clear here only when both inserts touched one row each and
                    // all four updates returned a row.
                    if (!isRollBack)
                    {
                        // Commit must come before Close, because closing a connection with a
                        // pending transaction rolls it back. If Commit throws, the inner catch
                        // tries Rollback, and if that fails too it takes the could-not-roll-back
                        // path.
                        objTran.Commit();
                        myCon.Close();
                        // The balance trail is written only when tracing is on. With tracing off,
                        // a committed transfer leaves just the START and END entries from this
                        // method.
                        if(isTrace)
                        {
                            this.Log("approveExternalAccountToInternalAccount", "DBConnection", "Closed", DateTime.Now);
                            this.Log("approveExternalAccountToInternalAccount", "LOG BALANCE", logBalance, DateTime.Now);
                        }
                        
                        updateStatus = "success";
                    }
                    else
                    {
                        // Every flagged step lands here, including an UPDATE that matched no
                        // account, and the log and notification text read "Wrong Number Of
                        // RowsAffected" in all these cases. The connection is left open here and
                        // is closed by the finally block.
                        objTran.Rollback();
                        this.Log("approveExternalAccountToInternalAccount", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Wrong Number Of RowsAffected", DateTime.Now);
                        // The notification carries leg one's ReferenceNo, module name
                        // RECONCILIATION and priority 1.
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-External AccountToAccount";
                        notification.body = "Wrong Number Of RowsAffected during externalaccountToAccount approval sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;

                        // A reply counts as not delivered only if it equals "false" after
                        // lower-casing and trimming, or "error" after lower-casing. Any other
                        // reply is logged as NOTIFIED.
                        string result = pushBOModuleNotification(notification);
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            this.Log("approveExternalAccountToInternalAccount", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during externalaccountToAccount approval sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            this.Log("approveExternalAccountToInternalAccount", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during externalaccountToAccount approval sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        // "error" tells the caller that nothing from either leg was committed.
                        updateStatus = "error";
                    }
                }
                catch (Exception ex)
                {
                    // Rollback sits in its own try so that a failed Rollback, for example after a
                    // failed Commit, is still logged and notified instead of escaping.
                    try
                    {
                        objTran.Rollback();
                        myCon.Close();

                        // This entry records the original exception's message next to the
                        // reference number, before the notification is attempted.
                        this.Log("approveExternalAccountToInternalAccount", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Exception Message : " + ex.Message, DateTime.Now);

                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-External AccountToAccount";
                        // The body carries the original exception's message, so back office sees
                        // the failing step's error text, not just that a rollback happened.
                        notification.body = "Exception occurred during externalaccountToAccount approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;

                        string result = pushBOModuleNotification(notification);
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            this.Log("approveExternalAccountToInternalAccount", "ERROR", "NOT NOTIFIED => Exception occurred during externalaccountToAccount approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            this.Log("approveExternalAccountToInternalAccount", "ERROR", "NOTIFIED => Exception occurred during externalaccountToAccount approval sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }

                        updateStatus = "error";
                    }
                    catch (Exception exRoll)
                    {
                        // On this path the subject is "Transaction Roll Back" without the suffix,
                        // and the body carries the rollback exception's message instead of the
                        // original one.
                        myCon.Close();
                        this.Log("approveExternalAccountToInternalAccount", "ERROR-Could Not Roll Back Transaction, Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Exception Message : " + exRoll.Message, DateTime.Now);
                        ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back";
                        notification.body = "Exception occurred during externalaccountToAccount approval sql transaction-could not roll back transaction : " + exRoll.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;

                        string result = pushBOModuleNotification(notification);
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            this.Log("approveExternalAccountToInternalAccount", "ERROR", "NOT NOTIFIED => Exception occurred during externalaccountToAccount approval sql transaction-could not roll back transaction : " + exRoll.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            this.Log("approveExternalAccountToInternalAccount", "ERROR", "NOTIFIED => Exception occurred during externalaccountToAccount approval sql transaction-could not roll back transaction : " + exRoll.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        // All three failure paths in the inner block set "error", so the caller
                        // cannot tell them apart from the return value; only the log entries
                        // differ.
                        updateStatus = "error";
                    }
                }

                // The END entry is written on every path that leaves the inner try/catch normally;
                // the outer catch returns without it.
                this.Log("approveExternalAccountToInternalAccount", "END", "Update Status : " + updateStatus, DateTime.Now);
                return updateStatus;
            }
            catch (Exception ex)
            {
                // This catches failures before the transaction exists, such as opening the
                // connection or beginning the transaction, and any exception thrown inside the
                // inner handlers themselves, such as from Close or pushBOModuleNotification. It
                // neither rolls back nor notifies.
                this.Log("approveExternalAccountToInternalAccount", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // This runs on every return path. The State check avoids closing again a
                // connection that the commit branch or a catch block has already closed.
                if (myCon != null)
                {
                    if (myCon.State == ConnectionState.Open)
                    {
                        myCon.Close();
                    }
                }
            }
        }
        
    }
}
