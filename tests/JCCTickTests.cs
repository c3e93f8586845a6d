/*
 * Drives the card acquirer reconciliation through one WorkProcess tick, using acquirer rows staged
 * in jcc_temp_reconciliation and a window held in jccpay_config. Each test starts from Db.Reset
 * and a window that ended four days ago; one test moves that end to today instead. A past window
 * gets its staged rows matched to legs by TranSimID and settled into ledger balances and one
 * payment row, and the window then moves on. A window ending today is left untouched.
 */
using System;
using Xunit;

namespace tests
{
    /// <summary>
    /// The tick's card acquirer reconciliation, through the service's own WorkProcess.
    /// </summary>
    public class JCCTickTests
    {
        /// <summary>
        /// The window runs from ten days ago to four days ago, in yyyyMMdd form.
        /// </summary>
        private readonly string from = DateTime.Today.AddDays(-10).ToString("yyyyMMdd");
        private readonly string to = DateTime.Today.AddDays(-4).ToString("yyyyMMdd");
        /// <summary>
        /// Legs are created five days ago, inside the window, in the service's yyMMdd form followed
        /// by a fixed time of day.
        /// </summary>
        private readonly string created = DateTime.Today.AddDays(-5).ToString("yyMMdd") + "101500000";

        public JCCTickTests()
        {
            Db.Reset();
            Db.Scalar(Db.Main, "update jccpay_config set lastrecdatefrom = @p0, lastrecdateto = @p1", from, to);
        }

        /// <summary>
        /// Stages one acquirer row whose mnemonic is the TranSimID as text, with net amount equal
        /// to amount minus msc; for example, 100 and 2 give 98.
        /// </summary>
        private void Stage(long mnemonic, decimal amount, decimal msc)
        {
            Db.Scalar(Db.Main, "insert into jcc_temp_reconciliation (cardnumber, mnemonic, transamount, msc, netamount, transdate) values ('4111111111111111', @p0, @p1, @p2, @p3, @p4)",
                mnemonic.ToString(), amount, msc, amount - msc, DateTime.Today.AddDays(-5).ToString("yyyyMMdd") + "1015");
        }

        [Fact]
        public void PastWindowIsReconciledSettledAndMovedOn()
        {
            Db.AddUser(601, 0);
            Db.AddUser(602, 0);
            decimal jccGL = Db.Balance("JCC GL Account"), ixririo = Db.Balance("IXRIRIO Account"), charges = Db.Balance("Charges Account");
            // One leg is already APPROVED and reconciled, and the other is still SIMULATING; both
            // belong to users whose wallets have a zero max balance.
            long approved = Db.AddLeg("CardToWallet", "APPROVED", 1, 100m, 601, created: created);
            // The service approved this top-up already and debited the JCC GL account then.
            Db.Scalar(Db.Main, "update sysaccounts set balance = balance - 100 where description = 'JCC GL Account'");
            long simulating = Db.AddLeg("CardToWallet", "SIMULATING", 0, 40m, 602, created: created);
            Stage(approved, 100m, 2m);
            Stage(simulating, 40m, 1m);

            Db.Tick();
            Assert.Equal(2L, Db.Count("jcc_temp_reconciliation where status = 'RECONCILED'"));
            // The tick approves the simulating leg, tags it with the card type and number, and
            // credits user 602 its 40.
            Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and type = 'CardToWallet' and status = 'APPROVED' and reasonfortransfer = 'VISA!#!4111111111111111'", simulating));
            Assert.Equal(40m, Db.Credited(602));
            // Each staged TranSimID also gets an IXRIRIOToGL leg.
            Assert.Equal(2L, Db.Count("transactions where transimid in (@p0, @p1) and type = 'IXRIRIOToGL'", approved, simulating));
            // JCC GL ends at the balance read before the manual 100 debit above.
            Assert.Equal(jccGL, Db.Balance("JCC GL Account"));
            // IXRIRIO pays out the net amounts, 100 - 2 = 98 and 40 - 1 = 39, and Charges loses
            // the fees, 2 + 1 = 3.
            Assert.Equal(ixririo - 98m - 39m, Db.Balance("IXRIRIO Account"));
            Assert.Equal(charges - 3m, Db.Balance("Charges Account"));
            // One payment row joins both TranSimIDs with a comma and records a total of 100 + 40 =
            // 140 and charges of 3, together with the old window start.
            Assert.Equal(1L, Db.Count("syspayments where maptotrans = @p0 and totalcharges = 3 and totalamount = 140 and interval_from = @p1", approved + "," + simulating, from));
            string nextTo = DateTime.Today.AddDays(4).ToString("yyyyMMdd");
            // With the old end at today - 4, the next window runs from today - 3 to today + 4.
            Assert.Equal(1L, Db.Count("jccpay_config where lastrecdatefrom = @p0 and lastrecdateto = @p1", DateTime.Today.AddDays(-3).ToString("yyyyMMdd"), nextTo));
        }

        [Fact]
        public void StagedRowWithoutFirstLegIsMismatched()
        {
            Db.AddUser(603, 0);
            long leg = Db.AddLeg("CardToWallet", "APPROVED", 1, 25m, 603, created: created);
            Stage(leg, 25m, 1m);
            // leg + 1 is a TranSimID with no leg, so its staged row becomes MISMATCHED while the
            // matching row still becomes RECONCILED.
            Stage(leg + 1, 60m, 1m);

            Db.Tick();
            Assert.Equal(1L, Db.Count("jcc_temp_reconciliation where mnemonic = @p0 and status = 'RECONCILED'", leg.ToString()));
            Assert.Equal(1L, Db.Count("jcc_temp_reconciliation where mnemonic = @p0 and status = 'MISMATCHED'", (leg + 1).ToString()));
        }

        [Fact]
        public void WindowEndingTodayIsLeftAlone()
        {
            string today = DateTime.Today.ToString("yyyyMMdd");
            // With the window ending today, the tick leaves the staged row's status null and
            // leaves both window dates as they were.
            Db.Scalar(Db.Main, "update jccpay_config set lastrecdateto = @p0", today);
            Db.AddUser(604, 0);
            Stage(Db.AddLeg("CardToWallet", "APPROVED", 1, 25m, 604, created: created), 25m, 1m);

            Db.Tick();
            Assert.Equal(1L, Db.Count("jcc_temp_reconciliation where status is null"));
            Assert.Equal(1L, Db.Count("jccpay_config where lastrecdatefrom = @p0 and lastrecdateto = @p1", from, today));
        }
    }
}
