/*
 * Drives the service's reconciliation tick against a freshly reset database and checks legs,
 * account balances, wallet credits and notifications after each pass. Db.Reset in the constructor
 * gives every test the same starting state. Db.Tick runs one pass, so tests call it several times
 * to watch a leg move from approval through counter-entry to reconciliation.
 */
using Xunit;

namespace tests
{
    /// <summary>
    /// The tick's wallet reconciliation, through the service's own WorkProcess.
    /// </summary>
    public class WalletTickTests
    {
        public WalletTickTests()
        {
            Db.Reset();
        }

        [Fact]
        public void WalletToCashGetsItsCounterEntryThenAllLegsReconciled()
        {
            // An APPROVED leg with isreconciled 0; the first tick adds its GLToIXRIRIO
            // counter-entry and moves 50 from GL to IXRIRIO.
            long tranSimID = Db.AddLeg("WalletToCash", "APPROVED", 0, 50m);
            decimal gl = Db.Balance("GL Account"), ixririo = Db.Balance("IXRIRIO Account");
            int lastID = (int)Db.Scalar(Db.Main, "select lasttransactionid from systemids");

            Db.Tick();
            // The counter-entry's TranID is taken from SystemIDs while approveTransaction's own
            // transaction is open.
            Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and type = 'GLToIXRIRIO' and tranid = @p1", tranSimID, lastID + 1));
            Assert.Equal(gl - 50m, Db.Balance("GL Account"));
            Assert.Equal(ixririo + 50m, Db.Balance("IXRIRIO Account"));

            // The second tick marks both legs reconciled, and a third leaves two legs and the GL
            // balance unchanged, so no counter-entry is added twice.
            Db.Tick();
            Assert.Equal(0L, Db.Count("transactions where transimid = @p0 and isreconciled <> 1", tranSimID));

            Db.Tick();
            Assert.Equal(2L, Db.Count("transactions where transimid = @p0", tranSimID));
            Assert.Equal(gl - 50m, Db.Balance("GL Account"));
        }

        [Fact]
        public void PendingAccountToWalletIsApprovedAndCreditsTheReceiver()
        {
            Db.AddUser(501, 0);
            long tranSimID = Db.AddLeg("AccountToWallet", "PENDING", 0, 80m, 501, "BANK01");
            decimal bank = Db.Balance("ASTRO PSD2 Bank"), ixririo = Db.Balance("IXRIRIO Account");

            Db.Tick();
            Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and type = 'AccountToWallet' and status = 'APPROVED' and isreconciled = 1", tranSimID));
            Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and type = 'IXRIRIOToGL'", tranSimID));
            // The bank is debited for the approval and credited back by the counter-entry.
            Assert.Equal(bank, Db.Balance("ASTRO PSD2 Bank"));
            Assert.Equal(ixririo - 80m, Db.Balance("IXRIRIO Account"));
            // The receiver's wallet is credited with the full 80 in the same tick.
            Assert.Equal(80m, Db.Credited(501));
        }

        [Fact]
        public void ReconciledWalletToPhoneGetsItsGLToWalletLegThenDebitsGL()
        {
            Db.AddUser(502, 0);
            long tranSimID = Db.AddLeg("WalletToPhone", "APPROVED", 1, 30m, 502);
            decimal gl = Db.Balance("GL Account");

            Db.Tick();
            // The first tick adds an unreconciled GLToWallet leg and credits the receiver while GL
            // stays put; the second tick debits GL, reconciles both legs and writes one
            // gl_tranhistory row keyed by the transimid as text.
            Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and type = 'GLToWallet' and isreconciled = 0", tranSimID));
            Assert.Equal(30m, Db.Credited(502));
            Assert.Equal(gl, Db.Balance("GL Account"));

            Db.Tick();
            Assert.Equal(gl - 30m, Db.Balance("GL Account"));
            Assert.Equal(0L, Db.Count("transactions where transimid = @p0 and isreconciled <> 1", tranSimID));
            Assert.Equal(1L, Db.Count("gl_tranhistory where transimid = @p0", tranSimID.ToString()));
        }

        [Fact]
        public void HeldLegIsApprovedOnlyWithinTheReceiversMaxBalance()
        {
            Db.AddUser(503, 100m);
            Db.AddUser(504, 1000m);
            // Receiver 503 has a 100 limit, so its 150 held leg stays PENDING with isreconciled 2;
            // receiver 504, with 1000, is approved and credited 150.
            long over = Db.AddLeg("AccountToWallet", "PENDING", 2, 150m, 503, "BANK02");
            long within = Db.AddLeg("AccountToWallet", "PENDING", 2, 150m, 504, "BANK02");

            Db.Tick();
            Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and status = 'PENDING' and isreconciled = 2", over));
            Assert.Equal(0m, Db.Credited(503));
            Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and type = 'AccountToWallet' and status = 'APPROVED' and isreconciled = 1", within));
            Assert.Equal(150m, Db.Credited(504));
        }

        [Fact]
        public void FailedApprovalRollsBackNotifiesAndIsTriedAgain()
        {
            // Receiver 999 is not added as a user, so approval fails: the bank debit is rolled
            // back, the leg stays PENDING, one notification is recorded, and the next tick retries
            // and records a second.
            long tranSimID = Db.AddLeg("AccountToWallet", "PENDING", 0, 70m, 999, "BANK01");
            decimal bank = Db.Balance("ASTRO PSD2 Bank");

            Db.Tick();
            Assert.Equal(bank, Db.Balance("ASTRO PSD2 Bank"));
            Assert.Equal(1L, Db.Count("transactions where transimid = @p0 and status = 'PENDING'", tranSimID));
            Assert.Equal(1L, Db.Notifications(tranSimID));

            Db.Tick();
            Assert.Equal(2L, Db.Notifications(tranSimID));
        }
    }
}
