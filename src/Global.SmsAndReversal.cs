/*
 * Reverses a transfer between two system accounts inside one SQL transaction, sends SMS through a
 * SOAP SMS service, and reads or updates mobile-number rules and transaction rows.
 * reverseIxririoToGUL writes a REVERSED transaction row and moves the amount from the account
 * named by GULDescription/GULAccountNo to the one named by IXRIRIODescription/IXRIRIOAccountNo. On
 * any failure it rolls back, logs, and pushes a back-office notification. SendDirectSMS sends
 * short texts as they are and longer ones with a hex payload built by GetLongMessage. FormatMobile
 * normalises a number against rules loaded by getMobilesConfigs and falls back to an allow-list
 * check. Each database method opens its own connection from conString, closes it in finally, and
 * catches its own exceptions, reporting results as strings, booleans or null.
 */
using Microsoft.VisualBasic;
using ReconciliationService.Model;
using ReconciliationService.SMSService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Web;
using System.Xml.Serialization;
using AESEncryptDecrypt;

namespace ReconciliationService
{
    public partial class Global
    {
        /// <summary>
        /// Returns "success" only when all three statements succeed and the transaction commits:
        /// the Transactions insert must affect exactly one row, and each SysAccounts update must
        /// return a row through its OUTPUT clause. Any other outcome rolls back and returns
        /// "error". The shared err flag skips every later step once one step fails, so the balance
        /// updates never run after a failed insert.
        /// </summary>
        public string reverseIxririoToGUL(Transaction transactionIxririoToGUL)
        {
            // These are declared outside the try so the outer finally and the nested catch blocks
            // can reach the same connection and transaction.
            SqlCommand cmd = null;
            SqlConnection Conn = null;
            SqlTransaction tran = null;
            bool err = false;
            try
            {
                string strLog = "";

                string reply;

                Log("reverseIxririoToGUL", "START", "Parameters : transactionIxririoToGUL:" + serializeToJSON(transactionIxririoToGUL), DateTime.Now);

                Conn = new SqlConnection(conString);

                if (Conn != null) { if (Conn.State == System.Data.ConnectionState.Open) { Conn.Close(); } }

                if (isTrace) { Log("reverseIxririoToGUL", "DBConnection", "Opened", DateTime.Now); Conn.Open(); } else { Conn.Open(); }


                cmd = Conn.CreateCommand();

                // Beginning the transaction before any statement runs makes the insert and both
                // balance changes commit or roll back as one unit.
                tran = Conn.BeginTransaction("reverseIxririoToGULTransaction");

                // Assign transaction object for a pending local transaction.
                cmd.Connection = Conn;
                // The command must carry the transaction, because SqlClient rejects commands on a
                // connection with a pending local transaction unless they are enlisted in it.
                cmd.Transaction = tran;

                try
                {

                    // The reversal is stored as a new row with status REVERSED rather than by
                    // changing the original row; the input supplies TranSimID, Type, names,
                    // accounts, amounts, ReferenceNo and Comments.
                    cmd.CommandText = @"INSERT INTO [dbo].[Transactions]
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

                    cmd.Parameters.Clear();
                    // The new row's TranID comes from GetTranIDonSimulation, not from the incoming
                    // transaction.
                    cmd.Parameters.AddWithValue("@TranID", GetTranIDonSimulation());
                    cmd.Parameters.AddWithValue("@TranSimID", transactionIxririoToGUL.TranSimID);
                    cmd.Parameters.AddWithValue("@Type", transactionIxririoToGUL.Type.ToString());
                    cmd.Parameters.AddWithValue("@Status", transactionStatus.REVERSED.ToString());
                    cmd.Parameters.AddWithValue("@SenderID", 0);
                    cmd.Parameters.AddWithValue("@ReceiverID", 0);
                    cmd.Parameters.AddWithValue("@MerchantUserID", 0);
                    cmd.Parameters.AddWithValue("@SenderName", transactionIxririoToGUL.SenderName);
                    cmd.Parameters.AddWithValue("@ReceiverName", transactionIxririoToGUL.ReceiverName);
                    cmd.Parameters.AddWithValue("@SenderAccount", transactionIxririoToGUL.SenderAccount);
                    cmd.Parameters.AddWithValue("@ReceiverAccount", transactionIxririoToGUL.ReceiverAccount);
                    // Fields the reversal does not know are sent as DBNull.Value, since a
                    // parameter whose value is plain null is not sent to the server at all.
                    cmd.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                    cmd.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                    cmd.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                    cmd.Parameters.AddWithValue("@Amount", transactionIxririoToGUL.Amount);
                    cmd.Parameters.AddWithValue("@Tips", 0);
                    // Currency fields are fixed to EUR, and rate and charge fields to 0, whatever
                    // the incoming transaction holds.
                    cmd.Parameters.AddWithValue("@Currency", "EUR");
                    cmd.Parameters.AddWithValue("@DrAmount", transactionIxririoToGUL.DrAmount);
                    cmd.Parameters.AddWithValue("@CrAmount", transactionIxririoToGUL.CrAmount);
                    cmd.Parameters.AddWithValue("@DrCurrency", "EUR");
                    cmd.Parameters.AddWithValue("@CrCurrency", "EUR");
                    cmd.Parameters.AddWithValue("@Rate", 0);
                    cmd.Parameters.AddWithValue("@CrossRate", 0);
                    cmd.Parameters.AddWithValue("@DrCharge", 0);
                    cmd.Parameters.AddWithValue("@CrCharge", 0);
                    cmd.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ChannelID", (int)Channel.SYSTEM);
                    // The timestamps are 15-character strings: two-digit year, then month, day,
                    // hour, minute, second and milliseconds.
                    cmd.Parameters.AddWithValue("@TimeStampCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    cmd.Parameters.AddWithValue("@TimeStampTreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    cmd.Parameters.AddWithValue("@ReferenceNo", transactionIxririoToGUL.ReferenceNo);
                    cmd.Parameters.AddWithValue("@ErrCode", DBNull.Value);
                    cmd.Parameters.AddWithValue("@ErrDesc", DBNull.Value);

                    // Null and empty comments are both stored as SQL NULL, so an empty string
                    // never reaches the column.
                    if (String.IsNullOrEmpty(transactionIxririoToGUL.Comments))
                    {
                        cmd.Parameters.AddWithValue("@Comments", (DBNull.Value));
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@Comments", (transactionIxririoToGUL.Comments));
                    }

                    // The reversal row is written as already reconciled.
                    cmd.Parameters.AddWithValue("@isReconciled", (int)isReconciled.YES);

                    int result = cmd.ExecuteNonQuery();

                    // ExecuteNonQuery returns the number of rows affected; anything other than
                    // exactly 1 marks the whole reversal as failed.
                    if (!(result == 1))
                    {
                        err = true;
                    }

                    if (!err)
                    {
                        // The OUTPUT clause returns the new balance of every row that was updated,
                        // so an empty result means no SysAccounts row matched both the description
                        // and the account number. For example, a balance of 500 and an Amount of
                        // 120 returns 380.
                        cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@Balance", transactionIxririoToGUL.Amount);
                        cmd.Parameters.AddWithValue("@Description", GULDescription);
                        cmd.Parameters.AddWithValue("@AccountNo", GULAccountNo);
                        cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                        SqlDataReader reader = cmd.ExecuteReader();

                        // The reader is closed on both branches before cmd is reused; unless the
                        // connection string enables MARS, a connection allows only one open reader
                        // at a time.
                        if (!reader.HasRows) { err = true; reader.Close(); }
                        else
                        {
                            reader.Read();

                            // strLog gathers the amount and the resulting balance of each account,
                            // and it is logged only after a commit with tracing on.
                            strLog = strLog + "/GUL Account, Credit:" + transactionIxririoToGUL.Amount + ", Balance:" + reader[0];

                            reader.Close();
                        }

                        if (!err)
                        {

                            // The second account gains the same Amount the first one lost, so the
                            // two balance changes cancel out.
                            cmd.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Balance output inserted.balance where description=@Description and AccountNo=@AccountNo";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Balance", transactionIxririoToGUL.Amount);
                            cmd.Parameters.AddWithValue("@Description", IXRIRIODescription);
                            cmd.Parameters.AddWithValue("@AccountNo", IXRIRIOAccountNo);
                            cmd.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                            SqlDataReader reader2 = cmd.ExecuteReader();

                            if (!reader2.HasRows) { err = true; reader2.Close(); }
                            else
                            {
                                reader2.Read();

                                strLog = strLog + "/GUL Account, Debit:" + transactionIxririoToGUL.Amount + ", Balance:" + reader2[0];

                                reader2.Close();
                            }


                        }
 
                    }

                    // The commit happens only on this path. Every failure branch below calls
                    // Rollback instead, so no partial balance change is left behind.
                    if (!err)
                    {
                        tran.Commit();
                        Conn.Close();

                        if (isTrace) { Log("reverseIxririoToGUL", "DBConnection", "Closed", DateTime.Now); Log("reverseIxririoToGUL", "LOG BALANCE", strLog, DateTime.Now); }

                        reply = "success";

                    }
                    else
                    {
                        tran.Rollback();
                        // The log entry carries the ReferenceNo so the failed reversal can be
                        // matched to its source transaction.
                        Log("reverseIxririoToGUL", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Wrong Number Of RowsAffected", DateTime.Now);



                        // The notification goes out after the rollback, so it reports a state in
                        // which no balance was changed.
                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back-Ixririo To GUL  Reversed";
                        moduleNotification.body = "Wrong Number Of RowsAffected during Ixririo To GUL  Transaction reversal sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;

                        string notifyResult = pushBOModuleNotification(moduleNotification);

                        // A notifier reply counts as not delivered when it is "false" after
                        // trimming or exactly "error", both ignoring case. Any other reply is
                        // logged as notified.
                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("reverseIxririoToGUL", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during Ixririo To GUL  Transaction reversal sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseIxririoToGUL", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during Ixririo To GUL  Transaction reversal sql transaction. Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }

                        reply = "error";
                    }


                }
                catch (Exception ex)
                {
                    // Rollback can itself throw, for example when the connection is already
                    // broken. That case goes to the inner catch, which still closes the connection
                    // and sends its own notification.
                    try
                    {
                        tran.Rollback();
                        Conn.Close(); 
                        Log("reverseIxririoToGUL", "ERROR-Transaction RollBack. Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Exception Message : " + ex.Message, DateTime.Now);


                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back-Ixririo To GUL  Reversed";
                        // ex.Message is placed in both the log and the notification body, so the
                        // cause is visible without the service log.
                        moduleNotification.body = "Exception occurred during Ixririo To GUL  Transaction reversal sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;

                        string notifyResult = pushBOModuleNotification(moduleNotification);

                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("reverseIxririoToGUL", "ERROR", "NOT NOTIFIED => Exception occurred during Ixririo To GUL  Transaction reversal sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseIxririoToGUL", "ERROR", "NOTIFIED => Exception occurred during Ixririo To GUL  Transaction reversal sql transaction : " + ex.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }

                        reply = "error";

                    }
                    catch (Exception ex2)
                    {
                        // Here the rollback state is unknown, so the notification text says the
                        // transaction could not be rolled back.
                        Conn.Close();
                        Log("reverseIxririoToGUL", "ERROR-Could Not Roll Back Transaction, Reference Number : " + transactionIxririoToGUL.ReferenceNo, "Exception Message : " + ex2.Message, DateTime.Now);

                        ModuleNotification moduleNotification = new ModuleNotification();
                        moduleNotification.subject = "Transaction Roll Back-Ixririo To GUL  Reversed";
                        moduleNotification.body = "Exception occurred during Ixririo To GUL  Transaction reversal sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo;
                        moduleNotification.date = DateTime.Now;
                        moduleNotification.module_name = "RECONCILIATION";
                        moduleNotification.priority = 1;

                        string notifyResult = pushBOModuleNotification(moduleNotification);

                        if (notifyResult.ToLower().Trim().Equals("false") || notifyResult.ToLower().Equals("error"))
                        {
                            Log("reverseIxririoToGUL", "ERROR", "NOT NOTIFIED => Exception occurred during Ixririo To GUL  Transaction reversal sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }
                        else
                        {
                            Log("reverseIxririoToGUL", "ERROR", "NOTIFIED => Exception occurred during Ixririo To GUL  Transaction reversal sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + transactionIxririoToGUL.ReferenceNo, DateTime.Now);
                        }

                        reply = "error";
                    }

                }

                // The END entry logs the final reply, whichever of the three branches set it.
                Log("reverseIxririoToGUL", "END", "Update Status : " + reply, DateTime.Now);

                return reply;
            }
            catch (Exception ex)
            {
                // The outer catch handles failures before or outside the inner try, such as
                // opening the connection, BeginTransaction, or an exception thrown while notifying
                // inside a catch block.
                Log("reverseIxririoToGUL", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // This runs on every exit, so the connection is closed even when a return or
                // exception skipped the explicit Close calls.
                if (Conn != null) { if (Conn.State == System.Data.ConnectionState.Open) { Conn.Close(); } }
            }
        }


        //---------------------------------------------------------------------SMS Sender--------------------------------------------------------------------------//
        public bool SendDirectSMS(string strMobile, string Message)
        {
            // ServicePointManager.SecurityProtocol applies to the whole process, so every later
            // outgoing HTTPS call made through it also uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                if (isTrace) { Log("SendSmS", "START", "Sending SMS : " + Message + " to MobileNo: " + strMobile, DateTime.Now); }

                ValsanoService WS = new ValsanoService();
                WS.Url = SMSSender;

                AuthHeader header = new AuthHeader();
                header.username = SMSUsername;
                AESEncDecryption aesEnc = new AESEncDecryption();
                // The stored SMSPassword is passed through AESEncDecryption before it goes into
                // the SOAP auth header.
                header.password = aesEnc.AesDecryptString(SMSPassword, "");
                WS.AuthHeaderValue = header;
                string[] resultSeparator = { "#!#" };
                Sms lobjSMS = new Sms();
                // Messages of up to 160 characters are sent as type 1 with the plain text only.
                // Longer ones are sent as type 2 and also carry the hex payload from
                // GetLongMessage, while message still holds the full text.
                if (Message.Length <= 160)
                {
                    lobjSMS.sms_type_id = "1";
                }
                else
                {

                    lobjSMS.unicodeMessage = GetLongMessage(Message);
                    lobjSMS.sms_type_id = "2";
                }
                lobjSMS.phoneNumber = strMobile;
                lobjSMS.message = Message;
                lobjSMS.priority = "1";
                lobjSMS.notify = "1";
                lobjSMS.senderId = SMSSenderID;
                lobjSMS.vbApp = "SoapRequest";
                // vbIdTime uses a four-digit year down to milliseconds, unlike the two-digit-year
                // stamps written to the database.
                lobjSMS.vbIdTime = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                if (isTrace) { Log("SendSmS", "lobjSMS", serializeToJSON(lobjSMS), DateTime.Now); }
                string[] result;
                // A comma in the recipient string is taken as a list of numbers and sent through
                // broadcast; a single number goes through templateSMS.
                if (strMobile.Contains(","))
                {

                    // The service reply is split on "#!#" with empty parts removed; only the first
                    // field is checked.
                    result = WS.broadcast(lobjSMS).Split(resultSeparator, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {

                    result = WS.templateSMS(lobjSMS).Split(resultSeparator, StringSplitOptions.RemoveEmptyEntries);
                }
                bool sent;
                // A first field of "0" means sent, so "0#!#..." gives true and any other code
                // gives false. An empty reply leaves an empty array, so result[0] throws and the
                // catch returns false.
                if (result[0] == "0")
                {
                    sent = true;
                }
                else
                {
                    sent = false;
                }

                if (isTrace) { Log("SendSmS", "END", "SMS Sent to MobileNo: " + strMobile, DateTime.Now); }

                return sent;
            }
            catch (Exception ex)
            {
                // Exceptions are logged only when tracing is on; otherwise a failed send is seen
                // only through the false result.
                if (isTrace) { Log("SendSmS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now); }
                return false;
            }
        }

        /// <summary>
        /// Builds a hex string from the message in slices of up to 153 characters: 1–153, 154–306,
        /// 307–459, 460–612, 613–765, and everything from 766 on. Each character becomes its
        /// character code in hex, padded to at least two digits. Each slice is prefixed with
        /// headerUDH, "0" plus the total part count, and a two-digit part number; only the first
        /// slice also gets "000040". Messages shorter than 153 characters produce an empty string,
        /// and any exception returns an empty string after logging.
        /// </summary>
        public string GetLongMessage(string strMessage)
        {
            //headerUDH = "050003C8", 00=first 1-2 hex digits  03=Total 2 hex digits  C8=second 1-2 hex digits
            string headerUDH = "050003C8";
            int i;
            string[] partCount;
            partCount = null;
            string part1Hex,
            currentChar,
            part2Hex,
            part3Hex,
            part4Hex,
            part5Hex,
            part6Hex,
            charHex;
            part1Hex = "";
            currentChar = "";
            part2Hex = "";
            part3Hex = "";
            part4Hex = "";
            part5Hex = "";
            part6Hex = "";
            charHex = "";
            try
            {
                int x = Strings.Len(strMessage);
                // Math.Ceiling gives the number of 153-character parts, and its string has no
                // decimal point, so element 0 is the whole count. For a 200-character message,
                // 200/153 ≈ 1.31 rounds up to 2, and each slice header holds "02".
                partCount = Math.Ceiling(x / 153d).ToString().Split('.');
                // For a 200-character message, this block yields "000040" + "050003C8" + "02" +
                // "01" followed by 306 hex digits for characters 1–153.
                if (strMessage.Length >= 153)
                {
                    for (i = 1; i <= 153; i++)
                    {
                        // The loop index is 1-based, so i - 1 converts it to the zero-based
                        // Substring position.
                        currentChar = strMessage.Substring(i - 1, 1);
                        var asc = Strings.Asc(currentChar);
                        charHex = Conversion.Hex(asc);
                        // Conversion.Hex drops leading zeros, so codes below 0x10 would give one
                        // digit; padding keeps every character at least two digits.
                        if (charHex.Length < 2)
                        {
                            charHex = "0" + charHex;
                        }
                        part1Hex = part1Hex + charHex;
                    }
                    part1Hex = "000040" + headerUDH + "0" + partCount[0] + "01" + part1Hex;
                }
                if (strMessage.Length > 153)
                {
                    int partEnd;
                    // partEnd stops at the message end for a short last slice. For 200 characters
                    // it is 200, so characters 154–200 give 94 hex digits behind "050003C8" + "02"
                    // + "02".
                    if (strMessage.Length < 306)
                    {
                        partEnd = strMessage.Length;
                    }
                    else
                    {
                        partEnd = 306;
                    }
                    for (i = 154; i <= partEnd; i++)
                    {
                        currentChar = strMessage.Substring(i - 1, 1);
                        var asc = Strings.Asc(currentChar);
                        charHex = Conversion.Hex(asc);
                        if (charHex.Length < 2)
                        {
                            charHex = "0" + charHex;
                        }
                        part2Hex = part2Hex + charHex;
                    }
                    part2Hex = headerUDH + "0" + partCount[0] + "02" + part2Hex;
                }
                if (strMessage.Length > 306)
                {
                    int partEnd;
                    if (strMessage.Length < 459)
                    {
                        partEnd = strMessage.Length;
                    }
                    else
                    {
                        partEnd = 459;
                    }
                    for (i = 307; i <= partEnd; i++)
                    {
                        currentChar = strMessage.Substring(i - 1, 1);
                        var asc = Strings.Asc(currentChar);
                        charHex = Conversion.Hex(asc);
                        if (charHex.Length < 2)
                        {
                            charHex = "0" + charHex;
                        }
                        part3Hex = part3Hex + charHex;
                    }
                    part3Hex = headerUDH + "0" + partCount[0] + "03" + part3Hex;
                }
                if (strMessage.Length > 459)
                {
                    int partEnd;
                    if (strMessage.Length < 612)
                    {
                        partEnd = strMessage.Length;
                    }
                    else
                    {
                        partEnd = 612;
                    }
                    for (i = 460; i <= partEnd; i++)
                    {
                        currentChar = strMessage.Substring(i - 1, 1);
                        var asc = Strings.Asc(currentChar);
                        charHex = Conversion.Hex(asc);
                        if (charHex.Length < 2)
                        {
                            charHex = "0" + charHex;
                        }
                        part4Hex = part4Hex + charHex;
                    }
                    part4Hex = headerUDH + "0" + partCount[0] + "04" + part4Hex;
                }
                if (strMessage.Length > 612)
                {
                    int partEnd;
                    if (strMessage.Length < 765)
                    {
                        partEnd = strMessage.Length;
                    }
                    else
                    {
                        partEnd = 765;
                    }
                    for (i = 613; i <= partEnd; i++)
                    {
                        currentChar = strMessage.Substring(i - 1, 1);
                        var asc = Strings.Asc(currentChar);
                        charHex = Conversion.Hex(asc);
                        if (charHex.Length < 2)
                        {
                            charHex = "0" + charHex;
                        }
                        part5Hex = part5Hex + charHex;
                    }
                    part5Hex = headerUDH + "0" + partCount[0] + "05" + part5Hex;
                }
                // The sixth slice has no 918-character cap and takes every remaining character.
                if (strMessage.Length > 765)
                {
                    for (i = 766; i <= strMessage.Length; i++)
                    {
                        currentChar = strMessage.Substring(i - 1, 1);
                        var asc = Strings.Asc(currentChar);
                        charHex = Conversion.Hex(asc);
                        if (charHex.Length < 2)
                        {
                            charHex = "0" + charHex;
                        }
                        part6Hex += charHex;
                    }
                    part6Hex = headerUDH + "0" + partCount[0] + "06" + part6Hex;
                }
                return (part1Hex + part2Hex + part3Hex + part4Hex + part5Hex + part6Hex).TrimEnd();
            }
            catch (Exception ex)
            {
                Log("GetLongMessage", "Error", "Exception Message : " + ex.Message, DateTime.Now);
                return "";
            }
        }

        /// <summary>
        /// Returns the number in international form, returns the raw input for allow-listed users,
        /// or returns null. Non-digits are dropped and leading zeros skipped, so "00 12-345" cleans
        /// to "12345" and an all-zero or digit-free input gives null. The first MobilesConfig row
        /// that matches wins, and any exception also returns null.
        /// </summary>
        public string FormatMobile(string strMobile)
        {

            try
            {

                if (isTrace) { Log("FormatMobile", "FormatMobile", "FormatMobile for " + strMobile, DateTime.Now); }

                string strCleanedMobileNumber = null;

                foreach (char ch in strMobile)
                {
                    if (ch >= '0' && ch <= '9')
                    {
                        // A zero is kept only once a non-zero digit has started the cleaned
                        // number, which strips every leading zero.
                        if ((strCleanedMobileNumber != null) || (ch != '0'))
                            strCleanedMobileNumber += ch;
                    }

                }

                if (strCleanedMobileNumber == null) return null;


                // The rules are read from the database on every call, and a null or empty result
                // leads to the null return in the else branch.
                List<MobilesConfig> lstMobilesConfig = getMobilesConfigs();

                if (lstMobilesConfig != null && lstMobilesConfig.Count > 0)
                {

                    for (int i = 0; i <= lstMobilesConfig.Count - 1; i++)
                    {
                        // This match covers local numbers: the number starts with AreaCode and has
                        // exactly AreaCode's length plus MobileLength digits. With
                        // InternationalCode 44, AreaCode 7 and MobileLength 9, "7123456789"
                        // becomes "447123456789".
                        if (strCleanedMobileNumber.StartsWith(lstMobilesConfig[i].AreaCode.ToString()) && (strCleanedMobileNumber.Length == lstMobilesConfig[i].AreaCode.ToString().Length + lstMobilesConfig[i].MobileLength))
                        {
                            if (isTrace) { Log("FormatMobile", "FormatMobile", "FormatMobile for MobileNo: " + strMobile + " return: " + lstMobilesConfig[i].InternationalCode + strCleanedMobileNumber, DateTime.Now); }
                            return lstMobilesConfig[i].InternationalCode + strCleanedMobileNumber;
                        }
                        else if (strCleanedMobileNumber.StartsWith(lstMobilesConfig[i].InternationalCode.ToString()) && (strCleanedMobileNumber.Substring(lstMobilesConfig[i].InternationalCode.ToString().Length, strCleanedMobileNumber.Length - lstMobilesConfig[i].InternationalCode.ToString().Length).StartsWith(lstMobilesConfig[i].AreaCode.ToString())) && (strCleanedMobileNumber.Substring(lstMobilesConfig[i].InternationalCode.ToString().Length + lstMobilesConfig[i].AreaCode.ToString().Length, strCleanedMobileNumber.Length - (lstMobilesConfig[i].InternationalCode.ToString().Length + lstMobilesConfig[i].AreaCode.ToString().Length)).Length == lstMobilesConfig[i].MobileLength))
                        {
                            if (isTrace) { Log("FormatMobile", "FormatMobile", "FormatMobile for MobileNo: " + strMobile + " return: " + strCleanedMobileNumber, DateTime.Now); }
                            return strCleanedMobileNumber;
                        }
                    }
                    // When no rule matches, the original input, not the cleaned digits, is
                    // encrypted and checked with isUserAllowed.
                    AESEncDecryption aesEnc = new AESEncDecryption();

                    string reply;
                    reply = isUserAllowed(aesEnc.AesEncryptString(strMobile, "YOUR_AES_KEY_HERE"));

                    // Only a reply of "true", trimmed and ignoring case, lets the number through,
                    // and it is returned exactly as the caller passed it.
                    if (reply.ToLower().Trim().Equals("true"))
                    {
                        if (isTrace) { Log("FormatMobile", "FormatMobile", "FormatMobile for MobileNo: " + strMobile + " return: " + strMobile + ". User in allow list", DateTime.Now); }
                        return strMobile;
                    }
                    else
                    {
                        //User not allowed in SMS
                        if (isTrace) { Log("FormatMobile", "FormatMobile", "FormatMobile for MobileNo: " + strMobile + " return: NULL. User not allowed in SMS", DateTime.Now); }
                        return null;
                    }


                }
                else
                {
                    // services down
                    if (strCleanedMobileNumber.Length < 10)
                        return null;

                    return null;
                }

            }
            catch (Exception ex)
            {
                if (isTrace) { Log("FormatMobile", "ERROR", "Exception Message : " + ex.Message, DateTime.Now); }
                return null;
            }


        }

        //-------------------------------------------DB Interaction--------------------------------------------//


        public List<MobilesConfig> getMobilesConfigs()
        {
            // Loads every MobilesConfig row into a list. It returns null both when the table has
            // no rows and when any exception occurs, never an empty list.
            List<MobilesConfig> lstMobilesConfig = null;

            MobilesConfig mobilesConfig = null;

            SqlCommand sqlCommSearch = null;
            SqlConnection Conn = null;

            SqlDataReader myDataReader = null;

            try
            {

                Log("getMobilesConfigs", "START", "No Parameters are available", DateTime.Now);

                Conn = new SqlConnection(conString);
                sqlCommSearch = new SqlCommand();

                string sqlQuery = "select * from MobilesConfig";

                sqlCommSearch.Connection = Conn;

                // Conn was just created, so it is never open here; the connection is opened on the
                // next line.
                if (Conn != null) { if (Conn.State == System.Data.ConnectionState.Open) { Conn.Close(); } }

                if (isTrace) { Log("getMobilesConfigs", "DBConnection", "Opened", DateTime.Now); Conn.Open(); } else { Conn.Open(); }

                sqlCommSearch.CommandText = sqlQuery;

                sqlCommSearch.Parameters.Clear();

                myDataReader = sqlCommSearch.ExecuteReader();

                if (myDataReader.HasRows)
                {
                    lstMobilesConfig = new List<MobilesConfig>();

                    while (myDataReader.Read())
                    {

                        mobilesConfig = new MobilesConfig();

                        // NULL columns become 0. Other values are parsed as int, so a non-integer
                        // value throws and the catch makes the whole call return null.
                        mobilesConfig.ID = myDataReader["ID"] == DBNull.Value ? 0 : int.Parse(myDataReader["ID"].ToString());
                        mobilesConfig.InternationalCode = myDataReader["InternationalCode"] == DBNull.Value ? 0 : int.Parse(myDataReader["InternationalCode"].ToString());
                        mobilesConfig.AreaCode = myDataReader["AreaCode"] == DBNull.Value ? 0 : int.Parse(myDataReader["AreaCode"].ToString());
                        mobilesConfig.MobileLength = myDataReader["MobileLength"] == DBNull.Value ? 0 : int.Parse(myDataReader["MobileLength"].ToString());
                        lstMobilesConfig.Add(mobilesConfig);
                    }


                }
                // Closing the connection here also closes myDataReader, which is never closed on
                // its own.
                Conn.Close();

                if (isTrace) { Log("getMobilesConfigs", "DBConnection", "Closed", DateTime.Now); }

                Log("getMobilesConfigs", "END", "Returned list : " + serializeToJSON(lstMobilesConfig), DateTime.Now);

                return lstMobilesConfig;
            }
            catch (Exception ex)
            {
                Log("getMobilesConfigs", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (Conn != null) { if (Conn.State == System.Data.ConnectionState.Open) { Conn.Close(); } }
            }

        }

        /// <summary>
        /// Sets ErrCode and ErrDesc on the row with the given TranID. It returns "True" when
        /// exactly one row changed, "False" otherwise (including an unknown TranID), and "error" on
        /// any exception. The True and False strings come from bool.ToString, so they are
        /// capitalised, unlike the "error" string.
        /// </summary>
        public string updateTransactionErrCodeDesc(int ErrCode, string ErrDesc, int TranID)
        {
            SqlCommand cmd = null;
            SqlConnection Conn = null;
            try
            {
                Log("updateTransactionErrCodeDesc", "START", "Parameters : ErrCode= " + ErrCode + ", ErrDesc = " + ErrDesc + ", TranID : " + TranID, DateTime.Now);

                Conn = new SqlConnection(conString);
                cmd = new SqlCommand();

                string sqlQuery = "update  Transactions set ErrCode=@ErrCode, ErrDesc=@ErrDesc where TranID=@TranID";

                cmd.Connection = Conn;

                if (Conn != null) { if (Conn.State == System.Data.ConnectionState.Open) { Conn.Close(); } }

                if (isTrace) { Log("updateTransactionErrCodeDesc", "DBConnection", "Opened", DateTime.Now); Conn.Open(); } else { Conn.Open(); }

                cmd.CommandText = sqlQuery;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@ErrCode", ErrCode);           
                // If ErrDesc is null, AddWithValue creates a parameter whose value is not sent.
                // The server then rejects the statement, and the method returns "error".
                cmd.Parameters.AddWithValue("@ErrDesc", ErrDesc);
                cmd.Parameters.AddWithValue("@TranID", TranID);
                int result = cmd.ExecuteNonQuery();
                Conn.Close();

                // Exactly one affected row counts as success; zero rows, or more than one if
                // TranID is not unique, gives "False".
                string reply = (result == 1).ToString();

                if (isTrace) { Log("updateTransactionErrCodeDesc", "DBConnection", "Closed", DateTime.Now); }
                Log("updateTransactionErrCodeDesc", "END", "TranID : " + TranID + " updated : " + reply, DateTime.Now);

                return reply;

            }
            catch (Exception ex)
            {
                Log("updateTransactionErrCodeDesc", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (Conn != null) { if (Conn.State == System.Data.ConnectionState.Open) { Conn.Close(); } }
            }

        }

        /// <summary>
        /// Sets timestamptreated on the row with the given TranID to the current time. Replies
        /// follow updateTransactionErrCodeDesc: "True" for exactly one updated row, "False"
        /// otherwise, and "error" on any exception.
        /// </summary>
        public string updateTransactionTimestamp(int TranID)
        {
            SqlCommand cmd = null;
            SqlConnection Conn = null;
            try
            {
                Log("updateTransactionTimestamp", "START", "Parameters :  TranID : " + TranID, DateTime.Now);

                Conn = new SqlConnection(conString);
                cmd = new SqlCommand();

                string sqlQuery = "update  Transactions set timestamptreated=@TimeStamp where TranID=@TranID";

                cmd.Connection = Conn;

                if (Conn != null) { if (Conn.State == System.Data.ConnectionState.Open) { Conn.Close(); } }

                if (isTrace) { Log("updateTransactionTimestamp", "DBConnection", "Opened", DateTime.Now); Conn.Open(); } else { Conn.Open(); }

                cmd.CommandText = sqlQuery;
                cmd.Parameters.Clear();
                // The stamp uses the same 15-character two-digit-year format that
                // reverseIxririoToGUL writes into TimeStampTreated.
                cmd.Parameters.AddWithValue("@TimeStamp", DateTime.Now.ToString("yyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@TranID", TranID);
                int result = cmd.ExecuteNonQuery();
                Conn.Close();

                string reply = (result == 1).ToString();

                if (isTrace) { Log("updateTransactionTimestamp", "DBConnection", "Closed", DateTime.Now); }
                Log("updateTransactionTimestamp", "END", "TranID : " + TranID + " updated : " + reply, DateTime.Now);

                return reply;
                
            }
            catch (Exception ex)
            {
                Log("updateTransactionTimestamp", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (Conn != null) { if (Conn.State == System.Data.ConnectionState.Open) { Conn.Close(); } }
            }

        }
    }
}
