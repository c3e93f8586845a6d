/*
 * Tests the bank API calls of Global against the database through Db: reference lookups, the
 * reversal check, standing order execution and reconciliation, instant cash and payment request
 * reads and updates, and the file fallback of Log. Leg writes a transactions row for receiver 7400
 * and tags it with a reference. Each test seeds its own rows under a new TranSimID. The checks pin
 * down the exact strings Global returns, such as "True", "False", "error", "reverse" and the
 * standing order pairs, together with the flags and balances that must change or stay put.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ReconciliationService;
using ReconciliationService.Model;
using Xunit;

namespace tests
{
    /// <summary>
    /// The bank API's bookkeeping calls of Global (reference checks, standing orders, instant cash,
    /// payments) and the log's text-file fallback, against the SQL Server stand-in.
    /// </summary>
    public class BankApiTests
    {
        private readonly Global global = Db.Global;

        private static string Reference(long tranSimID)
        {
            // REF plus a new TranSimID gives each test its own reference.
            return "REF" + tranSimID;
        }

        private static long Leg(string type, string status, decimal amount, string referenceNo, long tranSimID = 0)
        {
            // The caller uses the TranSimID returned by AddLeg. A nonzero tranSimID lets a second
            // leg share the first leg's id.
            tranSimID = Db.AddLeg(type, status, 0, amount, 7400, null, tranSimID);
            // The type filter matters because two legs can share one TranSimID, and only the new
            // leg should get this reference.
            Db.Scalar(Db.Main, "update transactions set referenceno = @p0 where transimid = @p1 and type = @p2", referenceNo, tranSimID, type);
            return tranSimID;
        }

        [Fact]
        public void AddedCheckTellsAKnownReferenceFromANewOne()
        {
            string reference = Reference(Db.NewTranSimID());
            Leg("IXRIRIOToGUL", "APPROVED", 10m, reference);
            // The answers are the capitalized texts True and False, and a null reference gives
            // error.
            Assert.Equal("True", global.isAPITransactionAlreadyAdded(reference));
            Assert.Equal("False", global.isAPITransactionAlreadyAdded("NONE-" + reference));
            Assert.Equal("error", global.isAPITransactionAlreadyAdded(null));
        }

        [Fact]
        public void ReversalCheckReturnsTheApprovedLegToReverse()
        {
            string reference = Reference(Db.NewTranSimID());
            long tranSimID = Leg("IXRIRIOToGUL", "APPROVED", 21.5m, reference);

            // The key is reverse, and the approved leg is read back as Value. ReceiverID 7400
            // comes from Leg.
            KeyValuePair<string, Transaction> result = global.isAPITransactionAlreadyReversed(reference);
            Assert.Equal("reverse", result.Key);
            Assert.Equal(tranSimID, result.Value.TranSimID);
            Assert.Equal(21.5m, result.Value.Amount);
            Assert.Equal(7400L, result.Value.ReceiverID);
        }

        [Fact]
        public void ReversalCheckTellsAlreadyReversedNoReversalAndError()
        {
            string reversed = Reference(Db.NewTranSimID());
            long tranSimID = Leg("IXRIRIOToGUL", "APPROVED", 5m, reversed);
            // A REVERSED leg under the same reference and TranSimID turns the answer into already
            // Reversed.
            Leg("GULToIXRIRIO", "REVERSED", 5m, reversed, tranSimID);
            Assert.Equal("already Reversed", global.isAPITransactionAlreadyReversed(reversed).Key);

            string pending = Reference(Db.NewTranSimID());
            // Neither a PENDING leg nor an unknown reference counts as reversible.
            Leg("IXRIRIOToGUL", "PENDING", 5m, pending);
            Assert.Equal("no reversal", global.isAPITransactionAlreadyReversed(pending).Key);
            Assert.Equal("no reversal", global.isAPITransactionAlreadyReversed("NONE-" + pending).Key);

            // A stamp that is not yyMMddHHmmssfff throws while the row is read.
            string badStamp = Reference(Db.NewTranSimID());
            long bad = Leg("IXRIRIOToGUL", "APPROVED", 5m, badStamp);
            Db.Scalar(Db.Main, "update transactions set timestampcreated = 'x' where transimid = @p0", bad);
            KeyValuePair<string, Transaction> error = global.isAPITransactionAlreadyReversed(badStamp);
            Assert.Equal("error", error.Key);
            Assert.Null(error.Value);
        }

        [Fact]
        public void StandingOrderMovesItsLegsToIXRIRIOAndIsThenExecuted()
        {
            long first = Leg("MerchantToIXRIRIO", "APPROVED", 11m, "");
            long second = Leg("MerchantToIXRIRIO", "APPROVED", 4m, "");
            // The so_history row maps the order to the comma-joined TranSimIDs of its legs and
            // starts unexecuted.
            string ids = first + "," + second, unique = "SO" + first;
            Db.Scalar(Db.Main, "insert into so_history (souniquenumber, maptotrans, isexecuted) values (@p0, @p1, 'False')", unique, ids);
            decimal gl = Db.Balance("GL Account"), ixririo = Db.Balance("IXRIRIO Account");

            // Before reconciling, the key is False and the value is the mapped id list.
            Assert.Equal(new KeyValuePair<string, string>("False", ids), global.isStandingOrderAlreadyExecuted(unique));
            // Spaces around the list are accepted. GL falls and IXRIRIO rises by 11 + 4 = 15, and
            // both legs become reconciled.
            Assert.Equal("success", global.reconcileStandingOrder(" " + ids + " "));
            Assert.Equal(gl - 15m, Db.Balance("GL Account"));
            Assert.Equal(ixririo + 15m, Db.Balance("IXRIRIO Account"));
            Assert.Equal(2L, Db.Count("transactions where transimid in (@p0, @p1) and isreconciled = 1", first, second));
            // The key is True afterwards, so reconciling also marks the order executed. An unknown
            // order gives lower-case false with an empty value, unlike the False of a known
            // unexecuted order.
            Assert.Equal(new KeyValuePair<string, string>("True", ids), global.isStandingOrderAlreadyExecuted(unique));
            Assert.Equal(new KeyValuePair<string, string>("false", ""), global.isStandingOrderAlreadyExecuted("SO-NONE-" + first));
        }

        [Fact]
        public void StandingOrderWithNothingToReconcileRollsBackAndNotifies()
        {
            long done = Leg("MerchantToIXRIRIO", "APPROVED", 7m, "");
            // The only leg is already reconciled, which leaves the order nothing to reconcile.
            Db.Scalar(Db.Main, "update transactions set isreconciled = 1 where transimid = @p0", done);
            Db.Scalar(Db.Main, "insert into so_history (souniquenumber, maptotrans, isexecuted) values (@p0, @p1, 'False')", "SO" + done, done.ToString());
            decimal gl = Db.Balance("GL Account"), ixririo = Db.Balance("IXRIRIO Account");

            // The call gives error and one notice under the leg's TranSimID, and the order stays
            // unexecuted.
            Assert.Equal("error", global.reconcileStandingOrder(done.ToString()));
            Assert.Equal(1L, Db.Notifications(done));
            Assert.Equal("False", global.isStandingOrderAlreadyExecuted("SO" + done).Key);

            // A null list throws inside the transaction and takes the same rollback and notice.
            string nullNotice = "select count(*) from modules_notifications where body collate \"C\" like '%Reconciliation sql transaction : %. TranSimIDs Number : '";
            // The pattern matches notices whose list after "TranSimIDs Number : " is empty, as a
            // null list leaves it. Counting before and after keeps notices from earlier runs out
            // of the check.
            long notices = (long)Db.Scalar(Db.Logs, nullNotice);
            Assert.Equal("error", global.reconcileStandingOrder(null));
            Assert.Equal(notices + 1, (long)Db.Scalar(Db.Logs, nullNotice));

            // Balances are checked once, after both failing calls.
            Assert.Equal(gl, Db.Balance("GL Account"));
            Assert.Equal(ixririo, Db.Balance("IXRIRIO Account"));
        }

        [Fact]
        public void InstantCashIDAndStatusAreReadAndTheStatusUpdated()
        {
            string tranSimID = Db.NewTranSimID().ToString();
            // One request row with status 0 and withdrawalwithin 24.
            Db.Scalar(Db.Main, "insert into api_cashout_payment_requests (transimid, instantcashid, instantcashstatus, withdrawalwithin) values (@p0, @p1, 0, 24)", tranSimID, "IC" + tranSimID);

            Assert.Equal("IC" + tranSimID, global.getInstaCashIDByTranSimID(tranSimID));
            // The status comes back as status and withdrawalwithin joined by a comma.
            Assert.Equal("0,24", global.getInstantCashStatusByTranSimID(tranSimID));
            // True for the one row updated. The read after it shows 2,24.
            Assert.Equal("True", global.updateInstantCashStatus(tranSimID, 2));
            Assert.Equal("2,24", global.getInstantCashStatusByTranSimID(tranSimID));
        }

        [Fact]
        public void InstantCashCallsWithoutOneRow()
        {
            string none = Db.NewTranSimID().ToString();
            // With no row, both reads give null and the update gives False.
            Assert.Null(global.getInstaCashIDByTranSimID(none));
            Assert.Null(global.getInstantCashStatusByTranSimID(none));
            Assert.Equal("False", global.updateInstantCashStatus(none, 1));

            string twice = Db.NewTranSimID().ToString();
            Db.Scalar(Db.Main, "insert into api_cashout_payment_requests (transimid, instantcashstatus, withdrawalwithin) values (@p0, 0, 24), (@p0, 0, 48)", twice);
            // The expected answer is False, yet the check below expects both rows to carry status
            // 3. The return value therefore does not tell whether rows were written.
            Assert.Equal("False", global.updateInstantCashStatus(twice, 3));
            Assert.Equal(2L, Db.Count("api_cashout_payment_requests where transimid = @p0 and instantcashstatus = 3", twice));
        }

        [Fact]
        public void ExternalPaymentIsFoundByMapToTransAndItsStatusStamped()
        {
            string tranSimID = Db.NewTranSimID().ToString(), paymentID = "EP" + tranSimID;
            // External payments are found by maptotrans. The calls below pass the table name in
            // three different cases.
            Db.Scalar(Db.Main, "insert into external_payments (paymentid, paymentstatus, maptotrans) values (@p0, 'PENDING', @p1)", paymentID, tranSimID);

            Assert.Equal("PENDING", global.getPaymentStatusByTranSimID(tranSimID, "External_Payments"));
            Assert.Equal(paymentID, global.getPaymentIdByTranSimID(tranSimID, "EXTERNAL_PAYMENTS"));
            Assert.Equal("True", global.updatePaymentStatus(paymentID, "PAID", "external_payments"));
            // datemodified must start with today's yyyyMMdd followed by nine more characters, each
            // _ matching one character.
            Assert.Equal(1L, Db.Count("external_payments where paymentid = @p0 and paymentstatus = 'PAID' and datemodified collate \"C\" like @p1", paymentID, DateTime.Now.ToString("yyyyMMdd") + "_________"));
        }

        [Fact]
        public void ApiPaymentRequestIsFoundByTranSimIDAndItsStatusSet()
        {
            string tranSimID = Db.NewTranSimID().ToString(), paymentID = "AP" + tranSimID;
            Db.Scalar(Db.Main, "insert into api_payment_requests (paymentid, transimid, status) values (@p0, @p1, 'PENDING')", paymentID, tranSimID);

            // This table is found by transimid, and its status column is named status.
            Assert.Equal("PENDING", global.getPaymentStatusByTranSimID(tranSimID, "api_payment_requests"));
            Assert.Equal(paymentID, global.getPaymentIdByTranSimID(tranSimID, "API_Payment_Requests"));
            Assert.Equal("True", global.updatePaymentStatus(paymentID, "FAILED", "api_payment_requests"));
            Assert.Equal("FAILED", global.getPaymentStatusByTranSimID(tranSimID, "api_payment_requests"));
        }

        [Fact]
        public void PaymentCallsWithoutARowOrWithAnUnknownTable()
        {
            string none = Db.NewTranSimID().ToString();
            // With no row, the reads give an empty string and the update gives False.
            Assert.Equal("", global.getPaymentStatusByTranSimID(none, "external_payments"));
            Assert.Equal("", global.getPaymentIdByTranSimID(none, "api_payment_requests"));
            Assert.Equal("False", global.updatePaymentStatus("EP" + none, "PAID", "external_payments"));
            // An unknown table name and a null name both give error from all three calls.
            foreach (string table in new[] { "payments", null })
            {
                Assert.Equal("error", global.getPaymentStatusByTranSimID(none, table));
                Assert.Equal("error", global.getPaymentIdByTranSimID(none, table));
                Assert.Equal("error", global.updatePaymentStatus("EP" + none, "PAID", table));
            }
        }

        [Fact]
        public void LogFallsBackToTheDatedTextFile()
        {
            // The Guid ties both the text in the file and the absent rec_logs row to this run.
            string description = "file log test " + Guid.NewGuid();
            string logs = global.LogConString;
            // Pointing the log connection at reconciliation_nolog makes the database write fail
            // and sends Log to the file. The finally restores the real string.
            global.LogConString = Db.Logs.Replace("reconciliation_logs", "reconciliation_nolog");
            try
            {
                global.Log("BankApiTests", "TEST", description, DateTime.Now);
            }
            finally
            {
                global.LogConString = logs;
            }
            // The log folder sits beside the executable path that System.Windows.Forms reports,
            // which is read by reflection.
            string executable = (string)Type.GetType("System.Windows.Forms.Application, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").GetProperty("ExecutablePath").GetValue(null);
            // The file path is built from year, month and day, and the file is named by the day.
            // In a custom format, / is the current culture's date separator.
            string file = Path.GetDirectoryName(executable) + "/ReconciliationLogs/" + DateTime.Now.ToString("yyyy/MM/dd/dd") + ".txt";
            Assert.Contains("eventName : BankApiTests, eventType : TEST, description : \"" + description + "\"", File.ReadAllText(file));
            // No rec_logs row may hold the description, so the entry went only to the file.
            Assert.Equal(0L, (long)Db.Scalar(Db.Logs, "select count(*) from rec_logs where description = @p0", description));

            // A dated file that cannot be written either does not hold the caller.
            File.Move(file, file + ".kept");
            Directory.CreateDirectory(file);
            global.LogConString = Db.Logs.Replace("reconciliation_logs", "reconciliation_nolog");
            try
            {
                // Log must return within 30 seconds without throwing. A throw would surface
                // through Wait and fail the test.
                Assert.True(Task.Run(() => global.Log("BankApiTests", "TEST", description, DateTime.Now)).Wait(30000));
            }
            finally
            {
                global.LogConString = logs;
                // The folder must go before the file can return to the same path.
                Directory.Delete(file);
                File.Move(file + ".kept", file);
            }
        }
    }
}
