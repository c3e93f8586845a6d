/*
 * Runs Global's reversal, rejection and single-leg update methods against real rows, and checks
 * both the leg rows and the ledger balances they leave. The constructor points Global's GL, GUL
 * and IXRIRIO description and account fields at this class's own accounts, creating them with
 * balance 1000 when they are missing. Dispose puts the six saved values back. Each test therefore
 * reads balances that the other test classes leave alone. Leg mirrors an inserted row in a
 * Transaction object, and User recreates a user from scratch so its balance columns start from a
 * fresh row.
 */
using System;
using ReconciliationService;
using ReconciliationService.Model;
using Xunit;

namespace tests
{
    /// <summary>
    /// Reversals, rejections and leg updates through Global. The ledger accounts are this class's
    /// own SysAccounts rows (GL/GUL/IXRIRIO 7200), so other tests moving the shared ones do not
    /// disturb the balances read here.
    /// </summary>
    public class ReversalTests : IDisposable
    {
        private const string GL = "GL 7200", GUL = "GUL 7200", IXRIRIO = "IXRIRIO 7200";
        private readonly Global global = Db.Global;
        private readonly string[] accounts;

        public ReversalTests()
        {
            // Saved in the order Dispose restores them: description and then account number, for
            // GL, GUL and IXRIRIO in turn.
            accounts = new[] { global.GLDescription, global.GLAccountNo, global.GULDescription, global.GULAccountNo, global.IXRIRIODescription, global.IXRIRIOAccountNo };
            foreach (string account in new[] { GL, GUL, IXRIRIO })
            {
                // Inserts only when the row is missing, so later runs keep the existing row and
                // its current balance instead of adding duplicates.
                Db.Scalar(Db.Main, "insert into sysaccounts (description, accountno, balance) select @p0, @p0, 1000 where not exists (select 1 from sysaccounts where description = @p0)", account);
            }
            // Description and account number both get the class's name, so both fields refer to
            // this class's row.
            global.GLDescription = global.GLAccountNo = GL;
            global.GULDescription = global.GULAccountNo = GUL;
            global.IXRIRIODescription = global.IXRIRIOAccountNo = IXRIRIO;
        }

        public void Dispose()
        {
            global.GLDescription = accounts[0];
            global.GLAccountNo = accounts[1];
            global.GULDescription = accounts[2];
            global.GULAccountNo = accounts[3];
            global.IXRIRIODescription = accounts[4];
            global.IXRIRIOAccountNo = accounts[5];
        }

        /// <summary>
        /// Adds a leg and returns it as the service's readers do, with "" for each empty text column.
        /// </summary>
        private static Transaction Leg(string type, string status, decimal amount, int senderID = 0, long receiverID = 0)
        {
            // The leg is inserted with isReconciled 1. Its senderid is then set to the given
            // sender and its referenceno to the TranSimID, matching the object built next.
            long tranSimID = Db.AddLeg(type, status, 1, amount, receiverID);
            Db.Scalar(Db.Main, "update transactions set senderid = @p1, referenceno = @p0 where transimid = @p0", tranSimID, senderID);
            Transaction leg = new Transaction { TranSimID = tranSimID, Type = type, Status = status, SenderID = senderID, ReceiverID = receiverID, Amount = amount, DrAmount = amount, CrAmount = amount, ReferenceNo = tranSimID.ToString() };
            leg.TranID = (int)Db.Scalar(Db.Main, "select tranid from transactions where transimid = @p0", tranSimID);
            // Reflection sets each string property still null to "", so the methods receive ""
            // rather than null for text the leg does not set.
            foreach (var property in typeof(Transaction).GetProperties())
            {
                if (property.PropertyType == typeof(string) && property.GetValue(leg) == null)
                {
                    property.SetValue(leg, "");
                }
            }
            return leg;
        }

        private static void User(int userID)
        {
            // Deleting first lets the same user ID be added again on every run.
            Db.Scalar(Db.Main, "delete from user_master where userid = @p0; delete from user_lite where userid = @p0; delete from user_balance where userid = @p0; delete from wallets where userid = @p0", userID);
            Db.AddUser(userID, 0);
        }

        private static long Reversed(Transaction leg)
        {
            // Counts the reversal copy: a second row with the same TranSimID, type and amount,
            // status REVERSED, reconciled, channel 6 and a TranID different from the original.
            return Db.Count("transactions where transimid = @p0 and type = @p1 and status = 'REVERSED' and isreconciled = 1 and channelid = 6 and amount = @p2 and tranid <> @p3", leg.TranSimID, leg.Type, leg.Amount, leg.TranID);
        }

        private string CanReverse(string type, string status, string created)
        {
            // Adds a leg of the given type and status with the given creation stamp, then asks
            // whether a walletToPhone with that TranSimID can be reversed.
            return global.canReverseTransaction(Db.AddLeg(type, status, 1, 5m, 0, null, 0, created), "walletToPhone");
        }

        [Fact]
        public void CanReverseWalletToPhoneIsBlockedByItsGLLegsWithinTheSimulationWindow()
        {
            // GL legs created now that are APPROVED, PENDING or SIMULATING give False; a
            // SIMULATING leg ten minutes old or a REJECTED one gives True.
            string now = DateTime.Now.ToString("yyMMddHHmmssfff");
            Assert.Equal("False", CanReverse("GLToWallet", "APPROVED", now));
            Assert.Equal("False", CanReverse("GLToIXRIRIO", "PENDING", now));
            Assert.Equal("False", CanReverse("GLToIXRIRIO", "SIMULATING", now));
            Assert.Equal("True", CanReverse("GLToWallet", "SIMULATING", DateTime.Now.AddMinutes(-10).ToString("yyMMddHHmmssfff")));
            Assert.Equal("True", CanReverse("GLToWallet", "REJECTED", now));
            // A fresh TranSimID with no leg, asked as WalletToCash, gives error.
            Assert.Equal("error", global.canReverseTransaction(Db.NewTranSimID(), "WalletToCash"));
            // A creation stamp in yyyyMMddHHmmssf instead of yyMMddHHmmssfff also gives error.
            Assert.Equal("error", CanReverse("GLToWallet", "SIMULATING", DateTime.Now.ToString("yyyyMMddHHmmssf")));
        }

        [Fact]
        public void WalletToPhoneReversalCreditsTheSenderFromGLOnlyOnce()
        {
            User(7201);
            Transaction leg = Leg("WalletToPhone", "APPROVED", 25m, 7201);
            decimal gl = Db.Balance(GL);

            // The check allows the reversal before it runs and returns False afterwards, so the
            // sender is credited only once.
            Assert.Equal("True", global.canReverseTransaction(leg.TranSimID, leg.Type));
            Assert.Equal("success", global.reverseTransaction(leg));
            Assert.Equal(1L, Reversed(leg));
            // The original leg keeps its TranID and APPROVED status, while the reversal is written
            // as a separate row.
            Assert.Equal(1L, Db.Count("transactions where tranid = @p0 and status = 'APPROVED'", leg.TranID));
            // GL is debited 25 and user 7201's rec_crbalance becomes 25.
            Assert.Equal(gl - 25m, Db.Balance(GL));
            Assert.Equal(25m, Db.Credited(7201));
            Assert.Equal("False", global.canReverseTransaction(leg.TranSimID, leg.Type));
        }

        [Fact]
        public void AccountToWalletReversalDebitsTheReceiverIntoGL()
        {
            User(7202);
            Transaction leg = Leg("AccountToWallet", "APPROVED", 30m, 0, 7202);
            decimal gl = Db.Balance(GL);

            Assert.Equal("success", global.reverseTransaction(leg));
            Assert.Equal(1L, Reversed(leg));
            // This is the opposite direction: GL gains 30 and the receiver's rec_drbalance records
            // 30.
            Assert.Equal(gl + 30m, Db.Balance(GL));
            Assert.Equal(30m, (decimal)Db.Scalar(Db.Main, "select rec_drbalance from user_balance where userid = 7202"));
        }

        [Fact]
        public void ReversalOfAnotherTypeWritesTheReversedCopyOnly()
        {
            // User 7299 is never added here; for CashBack only the reversed copy is written and GL
            // does not move.
            Transaction leg = Leg("CashBack", "APPROVED", 35m, 7299);
            decimal gl = Db.Balance(GL);

            Assert.Equal("success", global.reverseTransaction(leg));
            Assert.Equal(1L, Reversed(leg));
            Assert.Equal(gl, Db.Balance(GL));
        }

        [Fact]
        public void ReversalWithoutTheWalletsBalanceRowRollsBackAndNotifies()
        {
            // With no balance row for user 7299, both reversals return error, leave only the
            // original row for each TranSimID, notify once each and leave GL as it was.
            Transaction cash = Leg("WalletToCash", "APPROVED", 40m, 7299);
            Transaction refill = Leg("AccountToWallet", "APPROVED", 45m, 0, 7299);
            decimal gl = Db.Balance(GL);

            foreach (Transaction leg in new[] { cash, refill })
            {
                Assert.Equal("error", global.reverseTransaction(leg));
                Assert.Equal(1L, Db.Count("transactions where transimid = @p0", leg.TranSimID));
                Assert.Equal(1L, Db.Notifications(leg.TranSimID));
            }
            Assert.Equal(gl, Db.Balance(GL));
        }

        [Fact]
        public void IxririoToGULReversalMovesTheAmountBackFromGULToIXRIRIO()
        {
            Transaction leg = Leg("IXRIRIOToGUL", "APPROVED", 50m);
            decimal gul = Db.Balance(GUL), ixririo = Db.Balance(IXRIRIO);

            // GUL loses 50 and IXRIRIO gains 50.
            Assert.Equal("success", global.reverseIxririoToGUL(leg));
            Assert.Equal(1L, Reversed(leg));
            Assert.Equal(gul - 50m, Db.Balance(GUL));
            Assert.Equal(ixririo + 50m, Db.Balance(IXRIRIO));
        }

        [Fact]
        public void UnknownIxririoToGULReversalMovesTheAmountBackFromGULToIXRIRIO()
        {
            Transaction leg = Leg("IXRIRIOToGUL", "APPROVED", 55m);
            // The leg is given an error code and description first, and the REVERSED row checked
            // below has both of them null.
            Db.Scalar(Db.Main, "update transactions set errcode = -1001, errdesc = 'UNKNOWN CASH IN' where tranid = @p0", leg.TranID);
            decimal gul = Db.Balance(GUL), ixririo = Db.Balance(IXRIRIO);

            Assert.Equal("success", global.reverseIxririoToGULUnknown(leg));
            Assert.Equal(1L, Reversed(leg));
            Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and status = 'REVERSED' and errcode is null and errdesc is null", leg.TranSimID));
            Assert.Equal(gul - 55m, Db.Balance(GUL));
            Assert.Equal(ixririo + 55m, Db.Balance(IXRIRIO));
        }

        [Fact]
        public void IxririoToGULReversalsRollBackAndNotifyWithoutTheIXRIRIOAccount()
        {
            Transaction known = Leg("IXRIRIOToGUL", "APPROVED", 60m), unknown = Leg("IXRIRIOToGUL", "APPROVED", 65m);
            decimal gul = Db.Balance(GUL);
            // Dispose restores this account number after the test.
            global.IXRIRIOAccountNo = "NO-SUCH-ACCOUNT";

            // With the account number missing, both variants return error, write no reversed copy,
            // notify once each and leave GUL unchanged.
            Assert.Equal("error", global.reverseIxririoToGUL(known));
            Assert.Equal("error", global.reverseIxririoToGULUnknown(unknown));
            foreach (Transaction leg in new[] { known, unknown })
            {
                Assert.Equal(1L, Db.Count("transactions where transimid = @p0", leg.TranSimID));
                Assert.Equal(1L, Db.Notifications(leg.TranSimID));
            }
            Assert.Equal(gul, Db.Balance(GUL));
        }

        [Fact]
        public void RejectMarksTheGLToIXRIRIOLegRejectedWithItsError()
        {
            Transaction leg = Leg("GLToIXRIRIO", "PENDING", 70m);

            // Returns the text True and writes REJECTED, the code and the description onto the leg
            // found by TranID.
            Assert.Equal("True", global.rejectGLToIXRIRIO(-7, "cash out expired", leg.TranID));
            Assert.Equal(1L, Db.Count("transactions where tranid = @p0 and status = 'REJECTED' and errcode = -7 and errdesc = 'cash out expired'", leg.TranID));
        }

        [Fact]
        public void ErrCodeDescIsWrittenToTheLeg()
        {
            Transaction leg = Leg("WalletToCash", "PENDING", 75m);

            Assert.Equal("True", global.updateTransactionErrCodeDesc(-8, "limit exceeded", leg.TranID));
            Assert.Equal(1L, Db.Count("transactions where tranid = @p0 and status = 'PENDING' and errcode = -8 and errdesc = 'limit exceeded'", leg.TranID));
        }

        [Fact]
        public void TimestampTreatedIsStampedNow()
        {
            Transaction leg = Leg("WalletToCash", "PENDING", 80m);
            // An older stamp is set first. The >= comparison below, against a time taken before
            // the call, then shows the call wrote a new stamp, because yyMMddHHmmssfff strings
            // order the same way as the times they hold.
            Db.Scalar(Db.Main, "update transactions set timestamptreated = '260101000000000' where tranid = @p0", leg.TranID);
            string before = DateTime.Now.ToString("yyMMddHHmmssfff");

            Assert.Equal("True", global.updateTransactionTimestamp(leg.TranID));
            Assert.True(string.CompareOrdinal((string)Db.Scalar(Db.Main, "select timestamptreated from transactions where tranid = @p0", leg.TranID), before) >= 0);
        }

        [Fact]
        public void UpdatesReturnFalseUnlessExactlyOneLegHasTheTranID()
        {
            // A TranID that matches no leg gives False from each of the three updates.
            Assert.Equal("False", global.rejectGLToIXRIRIO(-7, "none", -7200));
            Assert.Equal("False", global.updateTransactionErrCodeDesc(-8, "none", -7200));
            Assert.Equal("False", global.updateTransactionTimestamp(-7200));

            Transaction leg = Leg("GLToIXRIRIO", "PENDING", 85m);
            // A second leg with the same TranSimID is given the first leg's TranID, so two rows
            // match. Reject then returns False, yet both rows end up REJECTED.
            Db.AddLeg("GLToIXRIRIO", "PENDING", 1, 85m, 0, null, leg.TranSimID);
            Db.Scalar(Db.Main, "update transactions set tranid = @p1 where transimid = @p0", leg.TranSimID, leg.TranID);
            Assert.Equal("False", global.rejectGLToIXRIRIO(-7, "duplicate", leg.TranID));
            Assert.Equal(2L, Db.Count("transactions where tranid = @p0 and status = 'REJECTED'", leg.TranID));
        }
    }
}
