/*
 * Tests Global's approval calls and balance posts against the database through Db. Each test
 * builds its own users and legs, takes a snapshot of every SysAccounts balance, and calls one
 * Global method. It then checks the return string, the rows in transactions and gl_tranhistory,
 * and the exact change on each account. The success cases come first and the failure cases follow.
 * Every failure case checks that no balance moved and that the rows kept their state. All but the
 * unknown-bank case also check that one notification was written. Balances and Moved compare the
 * whole account table, so a movement on any account that was not named also fails the test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ReconciliationService;
using ReconciliationService.Model;
using Xunit;

namespace tests
{
    /// <summary>
    /// Global's approvals by type and balance posts on the SQL Server stand-in: the rows and balances
    /// of each job, then the failures their comments describe. Users 7100-7199.
    /// </summary>
    public class ApprovalTests
    {
        /// <summary>
        /// Read once for each test, because xUnit creates a new instance of the class for every
        /// test.
        /// </summary>
        private readonly Global global = Db.Global;

        // A user of this class's range with a fresh balance row, or with no rows when add is false.
        private static int User(int userID, bool add = true)
        {
            // The user's rows are cleared in all four tables first, so a rerun starts from the
            // same state. With add false the user is left without a balance row, which the
            // rollback test for user 7199 depends on.
            Db.Scalar(Db.Main, "delete from user_master where userid = @p0; delete from user_lite where userid = @p0; delete from user_balance where userid = @p0; delete from wallets where userid = @p0", userID);
            if (add)
            {
                Db.AddUser(userID, 0);
            }
            return userID;
        }

        // A leg as a caller hands it over. Its ReferenceNo, and TranSimID, is a fresh number, by
        // which the rows and notifications of one call are found.
        private static Transaction Leg(string type, decimal amount, long receiverID = 0, string receiverAccount = "EXT0001")
        {
            // One new number serves as both TranSimID and ReferenceNo. Notified later parses the
            // text back into that number.
            long reference = Db.NewTranSimID();
            return new Transaction { Type = type, Status = "APPROVED", TranSimID = reference, ReferenceNo = reference.ToString(), Amount = amount, DrAmount = amount,
                CrAmount = amount, ReceiverID = receiverID, SenderName = "Sender", ReceiverName = "Receiver", SenderAccount = "EXT0001",
                ReceiverAccount = receiverAccount, ReceiverPhone = "", Currency = "EUR", DrCurrency = "EUR", CrCurrency = "EUR", AuthenticationCode = "" };
        }

        // A leg that is also a Transactions row, with the row's TranID.
        private static Transaction Added(string type, string status, decimal amount, long receiverID = 0, string bankID = null)
        {
            Transaction leg = Leg(type, amount, receiverID);
            leg.Status = status;
            leg.SenderBankID = bankID;
            // The row is written under the leg's own TranSimID so that its TranID can be read back
            // by it. The tranid queries in the tests then rely on that TranID.
            Db.AddLeg(type, status, 0, amount, receiverID, bankID, leg.TranSimID);
            leg.TranID = (int)Db.Scalar(Db.Main, "select tranid from transactions where transimid = @p0", leg.TranSimID);
            return leg;
        }

        /// <summary>
        /// Marks a row as finished by an approval. It is appended with "and" to the conditions
        /// given to Rows, Legs and Db.Count.
        /// </summary>
        private const string Approved = "status = 'APPROVED' and isreconciled = 1";

        /// <summary>
        /// With the default condition true, only the reference filter applies. Legs that share a
        /// ReferenceNo are counted together.
        /// </summary>
        private static long Rows(Transaction leg, string condition = "true") => Db.Count("transactions where referenceno = @p0 and " + condition, leg.ReferenceNo);

        /// <summary>
        /// Counts by TranSimID, so a leg added under the same TranSimID as the original is counted
        /// with it.
        /// </summary>
        private static long Legs(long tranSimID, string condition = "true") => Db.Count("transactions where transimid = @p0 and " + condition, tranSimID);

        /// <summary>
        /// Looks the notice up under the number the reference holds. For a leg whose ReferenceNo
        /// was overwritten with another leg's, that is the other leg's number.
        /// </summary>
        private static long Notified(Transaction leg) => Db.Notifications(long.Parse(leg.ReferenceNo));

        // The balance of every SysAccounts row, by description.
        private static Dictionary<string, decimal> Balances()
        {
            // The table comes back as one text, such as "GL Account=100.00;IXRIRIO Account=50.00",
            // and is split into a dictionary keyed by description. ToDictionary throws if two rows
            // share a description. The invariant culture reads "." as the decimal point whatever
            // the machine's culture is.
            string rows = (string)Db.Scalar(Db.Main, "select string_agg(description || '=' || balance, ';') from sysaccounts");
            return rows.Split(';').Select(row => row.Split('=')).ToDictionary(row => row[0], row => decimal.Parse(row[1], CultureInfo.InvariantCulture));
        }

        // Runs call while a Global account field names an account that does not exist.
        private static void Missing(Action<string> set, string account, Action call)
        {
            set("NO-SUCH-ACCOUNT");
            // The finally restores the real account number even when an assertion inside call
            // throws, so the swap never outlives the call.
            try
            {
                call();
            }
            finally
            {
                set(account);
            }
        }

        // Asserts that the accounts named (description, change, ...) moved by their change since
        // before, and no other account.
        private static void Moved(Dictionary<string, decimal> before, params object[] changes)
        {
            // Changes come in description and amount pairs, and an odd count throws on the missing
            // amount. Each change is added to before in place, and then the whole dictionaries are
            // compared. For example, GL Account at 100 with a change of -40 must read 60, and
            // every unnamed account must read as before. Moved(before) with no pairs asserts that
            // nothing moved.
            for (int i = 0; i < changes.Length; i += 2)
            {
                before[(string)changes[i]] += Convert.ToDecimal(changes[i + 1]);
            }
            Assert.Equal(before, Balances());
        }

        [Fact]
        public void AccountToWalletSingleLegDebitsTheBankAndCreditsTheWallet()
        {
            // The leg starts PENDING with sender bank BANK01. The checks below expect that bank's
            // ASTRO PSD2 Bank account to pay.
            Transaction leg = Added("AccountToWallet", "PENDING", 40m, User(7100), "BANK01");
            var before = Balances();

            Assert.Equal("success", global.approveAccountToWalletSingleLeg(leg));
            // The leg's own row, found by TranID, must now be approved and reconciled.
            Assert.Equal(1L, Db.Count("transactions where tranid = @p0 and " + Approved, leg.TranID));
            // The bank account falls by 40 and wallet 7100 is credited 40.
            Moved(before, "ASTRO PSD2 Bank", -40m);
            Assert.Equal(40m, Db.Credited(7100));
        }

        [Fact]
        public void IxririoToGLSingleLegRecordsItsLegCreditsTheBankAndDebitsIxririo()
        {
            // Already approved, so the check below looks for a second leg of type IXRIRIOToGL
            // under the same TranSimID, naming the bank's account as receiver.
            Transaction leg = Added("AccountToWallet", "APPROVED", 45m, 0, "BANK01");
            var before = Balances();

            Assert.Equal("success", global.approveIxririoToGLSingleLeg(leg));
            Assert.Equal(1L, Legs(leg.TranSimID, "type = 'IXRIRIOToGL' and receivername = 'ASTRO PSD2 Bank' and receiveraccount = 'BANK01ACC0001' and " + Approved));
            // The bank account rises by 45 while the IXRIRIO account falls by 45.
            Moved(before, "ASTRO PSD2 Bank", 45m, "IXRIRIO Account", -45m);
        }

        [Fact]
        public void ExternalAccountToWalletBooksTwoLinkedLegsThroughGUL()
        {
            Transaction toGUL = Leg("IXRIRIOToGUL", 50m), toWallet = Leg("GULToWallet", 50m, User(7101));
            // Sharing a ReferenceNo links the two legs, so Rows(toGUL) counts both.
            toWallet.ReferenceNo = toGUL.ReferenceNo;
            var before = Balances();

            Assert.Equal("success", global.approveExternalAccountToWallet(toGUL, toWallet));
            Assert.Equal(2L, Rows(toGUL, Approved));
            // The two legs were built with different TranSimIDs, yet all stored rows of the
            // reference must carry a single one.
            Assert.Equal(1L, (long)Db.Scalar(Db.Main, "select count(distinct transimid) from transactions where referenceno = @p0", toGUL.ReferenceNo));
            // Only IXRIRIO falls by 50 and the wallet gets 50, so the GUL account must show no net
            // change over the two legs.
            Moved(before, "IXRIRIO Account", -50m);
            Assert.Equal(50m, Db.Credited(7101));
        }

        [Fact]
        public void IxririoToGULSingleTransactionRecordsItsLegCreditsGULAndDebitsIxririo()
        {
            Transaction leg = Leg("IXRIRIOToGUL", 55m);
            var before = Balances();

            Assert.Equal("success", global.approveIxririoToGULSingleTransaction(leg));
            Assert.Equal(1L, Rows(leg, "type = 'IXRIRIOToGUL' and " + Approved));
            // GUL rises by 55 and IXRIRIO falls by 55.
            Moved(before, "GUL Account", 55m, "IXRIRIO Account", -55m);
        }

        [Fact]
        public void GULToWalletSingleTransactionRecordsItsLegDebitsGULAndCreditsTheWallet()
        {
            Transaction leg = Leg("GULToWallet", 60m, User(7102));
            var before = Balances();

            Assert.Equal("success", global.approveGULToWalletSingleTransaction(leg));
            // The one row under the TranSimID must name receiver 7102.
            Assert.Equal(1L, Legs(leg.TranSimID, "receiverid = 7102 and type = 'GULToWallet' and " + Approved));
            Moved(before, "GUL Account", -60m);
            Assert.Equal(60m, Db.Credited(7102));
        }

        [Fact]
        public void ExternalAccountToIxririoAccountLeavesTheDifferenceOnGUL()
        {
            Transaction toGUL = Leg("IXRIRIOToGUL", 250m), toAccount = Leg("GULToAccount", 240m, 0, "IXR00001");
            // Links the legs as before, with 250 in and 240 out.
            toAccount.ReferenceNo = toGUL.ReferenceNo;
            var before = Balances();

            Assert.Equal("success", global.approveExternalAccountToInternalAccount(toGUL, toAccount));
            Assert.Equal(2L, Rows(toGUL, Approved));
            // Worked example: GUL keeps 250 - 240 = 10, IXRIRIO falls by 10, and no other
            // SysAccounts row moves.
            Moved(before, "GUL Account", 10m, "IXRIRIO Account", -10m);
        }

        [Fact]
        public void ExternalAccountToAnotherInternalAccountCreditsThatAccount()
        {
            // Recreates the account with balance 0 so every run starts alike. Its description is
            // the key that Moved uses.
            Db.Scalar(Db.Main, "delete from sysaccounts where accountno = 'INT7103'; insert into sysaccounts (description, accountno, balance) values ('Internal 7103', 'INT7103', 0)");
            Transaction toGUL = Leg("IXRIRIOToGUL", 70m), toAccount = Leg("GULToAccount", 70m, 0, "INT7103");
            toAccount.ReceiverPhone = null; // an internal account has no phone
            var before = Balances();

            Assert.Equal("success", global.approveExternalAccountToInternalAccount(toGUL, toAccount));
            // ReferenceNo is not shared here, so each leg is counted under its own reference, and
            // one row each gives 2.
            Assert.Equal(2L, Rows(toGUL) + Rows(toAccount));
            Moved(before, "IXRIRIO Account", -70m, "Internal 7103", 70m);
        }

        [Fact]
        public void UnknownCashInIsTaggedCreditsGULAndDebitsIxririo()
        {
            Transaction leg = Leg("IXRIRIOToGUL", 35m);
            var before = Balances();

            Assert.Equal("success", global.approveIxririoToGULUnknown(leg));
            // The leg carries errcode -1001 and errdesc UNKNOWN CASH IN, yet is still approved and
            // reconciled.
            Assert.Equal(1L, Rows(leg, "errcode = -1001 and errdesc = 'UNKNOWN CASH IN' and " + Approved));
            Moved(before, "GUL Account", 35m, "IXRIRIO Account", -35m);
        }

        // GL moves one way and back, the counterpart account takes the movement, the leg is marked
        // reconciled and, but for cashback, a mirror leg is added.
        private void Internal(string type, string status, string mirror, string account, decimal change, string transferType, string keyType = "")
        {
            // The amount is always 25, which is why the history and mirror checks match amount =
            // 25.
            Transaction leg = Added(type, status, 25m);
            var before = Balances();

            Assert.Equal("success", global.approveInternalTransaction(leg, keyType));
            Moved(before, account, change);
            // gl_tranhistory is queried with the TranSimID as text. The row must carry the leg's
            // type as trantype and the expected transfer type.
            Assert.Equal(1L, Db.Count("gl_tranhistory where transimid = @p0 and trantype = @p1 and transfertype = @p2 and amount = 25", leg.TranSimID.ToString(), type, transferType));
            Assert.Equal(1L, Db.Count("transactions where tranid = @p0 and isreconciled = 1", leg.TranID));
            // Expects the original alone, plus one added leg when mirror is given. Cashback passes
            // null and so expects only the original.
            Assert.Equal(mirror == null ? 1L : 2L, Legs(leg.TranSimID));
            if (mirror != null)
            {
                Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and type = @p1 and amount = 25 and " + Approved, leg.TranSimID, mirror));
            }
        }

        [Fact]
        public void InvitationIsPaidFromTheInvitationAccount()
        {
            Internal("InvitationToWallet", "APPROVED", "InvitationToGL", "Invitation Account", -25m, "debit");
        }

        [Fact]
        public void CashBackIsPaidFromTheCashBackAccountAndReversedIntoIt()
        {
            // Run twice on fresh legs. The approved leg pays out 25 and the reversed one puts 25
            // back, both recorded as debit with keyType CashBack.
            Internal("CashBack", "APPROVED", null, "CashBack Account", -25m, "debit", "CashBack");
            Internal("CashBack", "REVERSED", null, "CashBack Account", 25m, "debit", "CashBack");
        }

        [Fact]
        public void WalletToVeltavelIsPaidIntoTheVeltavelAccount()
        {
            // Unlike the payouts, the Veltavel account rises by 25 and the history row says
            // credit.
            Internal("WalletToVeltavel", "APPROVED", "GLToVeltavel", "Veltavel Account", 25m, "credit");
        }

        // One post to the account of a branch, with its GL_TranHistory row.
        private void GLPost(decimal amount, string transferType, string bankID, string account, decimal change)
        {
            // A new TranSimID as text. No transactions row is needed for a balance post.
            string tranSimID = Db.NewTranSimID().ToString();
            var before = Balances();

            // updateGLBalance answers with the text "true" rather than "success". With an empty
            // bankID, the tests below expect transferType to choose the account.
            Assert.Equal("true", global.updateGLBalance(amount, transferType, tranSimID, "GLToWallet", "APPROVED", bankID));
            Moved(before, account, change);
            Assert.Equal(1L, Db.Count("gl_tranhistory where transimid = @p0 and trantype = 'GLToWallet' and transtatus = 'APPROVED' and transfertype = @p1 and amount = @p2", tranSimID, transferType, amount));
        }

        [Fact]
        public void GLBalanceCreditPostsToGL()
        {
            // A credit with no bank raises GL Account by 15.
            GLPost(15m, "credit", "", "GL Account", 15m);
        }

        [Fact]
        public void GLBalanceJCCDebitPostsToTheJCCGLAccount()
        {
            // jccdebit lowers JCC GL Account by 16.
            GLPost(16m, "jccdebit", "", "JCC GL Account", -16m);
        }

        [Fact]
        public void GLBalanceWithABankIdPostsToThatBankWhateverTheIdsCase()
        {
            // The lower-case id bank02 must still reach BOC PSD2 Bank, which falls by 17 for a
            // debit.
            GLPost(17m, "debit", "bank02", "BOC PSD2 Bank", -17m);
        }

        [Fact]
        public void ReconcileGLPostsToABankGivenInLowerCaseAndFlagsTheLeg()
        {
            Transaction leg = Added("GLToWallet", "APPROVED", 18m);
            var before = Balances();
            // The lower-case id bank01 must credit ASTRO PSD2 Bank by 18, the account the first
            // test ties to BANK01. The TranID is passed as text.
            Assert.Equal("true", global.reconcileGL(18m, "credit", leg.TranSimID.ToString(), leg.Type, leg.Status, 1, "bank01", true, leg.TranID.ToString()));
            Moved(before, "ASTRO PSD2 Bank", 18m);
            Assert.Equal(1L, Legs(leg.TranSimID, "isreconciled = 1"));
        }

        [Fact]
        public void PointsBalanceMovesTheTotalLessTheDebitAndRecordsAllFigures()
        {
            string tranSimID = Db.NewTranSimID().ToString();
            var before = Balances();

            // Worked example: total 100 less debit 30 gives the 70 that the points account must
            // rise by. Credit 20 and tips 5 leave that figure alone, but all four figures are
            // stored in the history row.
            Assert.Equal("true", global.updatePointsBalance(100m, 30m, 20m, 5m, "credit", tranSimID, "WalletToMerchant", "APPROVED"));
            Moved(before, "Loyalty Points Account", 70m);
            Assert.Equal(1L, Db.Count("loyaltypoints_accounthistory where transimid = @p0 and type = 'WalletToMerchant' and status = 'APPROVED' and amount = 100 and dramount = 30 and cramount = 20 and tips = 5", tranSimID));
        }

        [Fact]
        public void IxririoBalanceOverwritesTheOnlineAccountOnly()
        {
            var before = Balances();
            // The call overwrites the balance rather than adding to it, so the expected change is
            // the new value less the old. With 1000 before, the change is +3321.09.
            decimal online = before["IXRIRIO Online Account"];
            try
            {
                global.updateIXRIRIOBalance(4321.09m);
                Moved(before, "IXRIRIO Online Account", 4321.09m - online);
            }
            finally
            {
                // Puts the old balance back so the overwrite does not reach other tests.
                Db.Scalar(Db.Main, "update sysaccounts set balance = @p0 where description = 'IXRIRIO Online Account'", online);
            }
        }

        [Fact]
        public void UnknownSenderBankFailsBeforeAnyDatabaseWork()
        {
            // NOBANK is a sender bank that no account is tied to.
            Transaction leg = Added("AccountToWallet", "PENDING", 41m, 0, "NOBANK");
            var before = Balances();

            // Both single-leg calls reject it. The row stays PENDING and unreconciled, nothing
            // moves, and unlike the later failures no notification is written.
            Assert.Equal("error", global.approveAccountToWalletSingleLeg(leg));
            Assert.Equal("error", global.approveIxririoToGLSingleLeg(leg));
            Assert.Equal(1L, Legs(leg.TranSimID, "status = 'PENDING' and isreconciled = 0"));
            Moved(before);
            Assert.Equal(0L, Notified(leg));
        }

        [Fact]
        public void WalletApprovalsWithoutABalanceRowRollBackAndNotify()
        {
            // User 7199 has no rows at all, so every wallet credit below has no balance row to
            // land on.
            int nobody = User(7199, false);
            Transaction single = Added("AccountToWallet", "PENDING", 42m, nobody, "BANK01");
            Transaction toWallet = Leg("GULToWallet", 43m, nobody);
            Transaction toGUL = Leg("IXRIRIOToGUL", 44m), secondLeg = Leg("GULToWallet", 44m, nobody);
            Transaction card = Added("CardToWallet", "SIMULATING", 45m, nobody);
            card.ReasonForTransfer = "";
            var before = Balances();

            // All four calls must fail. Legs that existed keep their status, legs the calls would
            // write are absent, and each leg gets exactly one notification under its reference.
            Assert.Equal("error", global.approveAccountToWalletSingleLeg(single));
            Assert.Equal("error", global.approveGULToWalletSingleTransaction(toWallet));
            Assert.Equal("error", global.approveExternalAccountToWallet(toGUL, secondLeg));
            Assert.Equal("error", global.approveCardToWalletTransaction(card));
            Assert.Equal(1L, Legs(single.TranSimID, "status = 'PENDING' and isreconciled = 0"));
            Assert.Equal(1L, Legs(card.TranSimID, "status = 'SIMULATING' and isreconciled = 0"));
            // toWallet and toGUL had no rows before the calls, so 0 means none of their writes
            // stayed.
            Assert.Equal(0L, Legs(toWallet.TranSimID));
            Assert.Equal(0L, Rows(toGUL));
            Moved(before);
            Assert.All(new[] { single, toWallet, toGUL, card }, leg => Assert.Equal(1L, Notified(leg)));
        }

        [Fact]
        public void TransfersToAMissingAccountRollBackAndNotify()
        {
            // A bank leg for NOBANK. Legs expects 1 below, so no added leg may remain.
            Transaction bankLeg = Added("WalletToWallet", "APPROVED", 46m, 0, "NOBANK");
            Transaction toGUL = Leg("IXRIRIOToGUL", 47m), toAccount = Leg("GULToAccount", 47m, 0, "NOACCOUNT");
            Transaction single = Leg("IXRIRIOToGUL", 48m), unknown = Leg("IXRIRIOToGUL", 49m);
            var before = Balances();

            Assert.Equal("error", global.approveIxririoToGLSingleLeg(bankLeg));
            Assert.Equal("error", global.approveExternalAccountToInternalAccount(toGUL, toAccount));
            // GULAccountNo points at a missing account only for these two calls.
            Missing(account => global.GULAccountNo = account, global.GULAccountNo, () =>
            {
                Assert.Equal("error", global.approveIxririoToGULSingleTransaction(single));
                Assert.Equal("error", global.approveIxririoToGULUnknown(unknown));
            });
            Assert.Equal(1L, Legs(bankLeg.TranSimID));
            // No row may remain under any of the four references.
            Assert.Equal(0L, Rows(toGUL) + Rows(toAccount) + Rows(single) + Rows(unknown));
            Moved(before);
            Assert.All(new[] { bankLeg, toGUL, single, unknown }, leg => Assert.Equal(1L, Notified(leg)));
        }

        [Fact]
        public void InternalTransactionOfAnotherTypeOrWithoutItsCounterpartRollsBackAndNotifies()
        {
            // WalletToWallet is not an internal type in the sense of the test name, and the
            // invitation leg fails once its account is missing.
            Transaction other = Added("WalletToWallet", "APPROVED", 26m), invitation = Added("InvitationToWallet", "APPROVED", 27m);
            var before = Balances();

            Assert.Equal("error", global.approveInternalTransaction(other));
            Missing(account => global.InvitationAccountNo = account, global.InvitationAccountNo, () => Assert.Equal("error", global.approveInternalTransaction(invitation)));
            Moved(before);
            // Neither leg may leave a gl_tranhistory row, and both must stay unreconciled, with
            // one notification each.
            Assert.Equal(0L, Db.Count("gl_tranhistory where transimid in (@p0, @p1)", other.TranSimID.ToString(), invitation.TranSimID.ToString()));
            Assert.Equal(2L, Db.Count("transactions where transimid in (@p0, @p1) and isreconciled = 0", other.TranSimID, invitation.TranSimID));
            Assert.All(new[] { other, invitation }, leg => Assert.Equal(1L, Notified(leg)));
        }

        [Fact]
        public void BalancePostsToAMissingAccountRollBackAndNotify()
        {
            // Two fresh ids with no transactions rows. Only history rows and notices are checked.
            string glID = Db.NewTranSimID().ToString(), pointsID = Db.NewTranSimID().ToString();
            var before = Balances();

            // NOBANK makes the GL post fail. The loyalty post fails on its missing account.
            Assert.Equal("error", global.updateGLBalance(18m, "credit", glID, "AccountToWallet", "APPROVED", "NOBANK"));
            Missing(account => global.LoyaltyPointsAccountNo = account, global.LoyaltyPointsAccountNo, () =>
                Assert.Equal("error", global.updatePointsBalance(100m, 30m, 20m, 5m, "credit", pointsID, "WalletToMerchant", "APPROVED")));
            Moved(before);
            // Zero across both history tables means neither post left a record.
            Assert.Equal(0L, Db.Count("gl_tranhistory where transimid in (@p0, @p1)", glID, pointsID) + Db.Count("loyaltypoints_accounthistory where transimid = @p0", pointsID));
            // Each failed post is noticed once, under its own id.
            Assert.Equal(1L, Db.Notifications(long.Parse(glID)));
            Assert.Equal(1L, Db.Notifications(long.Parse(pointsID)));
        }
    }
}
