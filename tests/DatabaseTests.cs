/*
 * Exercises Global directly against the two databases that Db reaches. It covers loading settings
 * rows into Global, writing one log row, a money method that either commits or rolls back, and the
 * failover gate that decides whether this service processes. Every test shares the single Global
 * from Db. Tests that change rows or Global fields undo them in finally blocks, because later
 * tests read the same settings and service rows.
 */
using System;
using ReconciliationService;
using ReconciliationService.handlers;
using ReconciliationService.Model;
using Xunit;

namespace tests
{
    /// <summary>
    /// Global against the SQL Server stand-in: the settings step, the log, one money method's
    /// commit and rollback, and the failover gate.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Reading Db.Global runs Db's static constructor first, so settings are loaded once before
        /// any test here uses the instance.
        /// </summary>
        private readonly Global global = Db.Global;

        [Fact]
        public void SettingsStepFillsGlobalFromTheSettingsRows()
        {
            // The delay value 12345 marks this row so that finally can delete it. The delay and
            // expiry asserted below come from this row, while the other values checked are read
            // from settings the databases already hold.
            Db.Scalar(Db.Main, "insert into rec_config (srv_mstimedelay, srv_autoswitch, sendsmstoreceiver, cashin_hourstoexpiry) values (12345, 'True', 'False', 6)");
            try
            {
                new SettingsHandler().loadSettings(global);
                Assert.Equal(12345d, global.srv_TimerDelay);
                Assert.Equal(6d, global.cashIN_HoursToExpiry);
                Assert.Equal(5d, global.TranSimulationTimeMinutely);
                Assert.Equal("http://127.0.0.1:8085/sms", global.SMSSender);
                Assert.Equal("ACQ01", global.JCCAcquiererID);
                Assert.Equal("GL00001", global.GLAccountNo);
                Assert.Equal("http://127.0.0.1:8085/bank", global.PRODUCTION_talvirioBankApiURI);
                Assert.False(global.isProduction);
                Assert.Equal("ASTRO PSD2 Bank", global.BankNamesDB["BANK01"]);
            }
            finally
            {
                Db.Scalar(Db.Main, "delete from rec_config where srv_mstimedelay = 12345");
                // Reloading after the delete puts the shared Global back to the settings that the
                // other tests expect.
                new SettingsHandler().loadSettings(global);
            }
        }

        [Fact]
        public void LogWritesOneRow()
        {
            string description = "log test " + Guid.NewGuid();
            global.Log("DatabaseTests", "TEST", description, DateTime.Now);
            // The Guid makes the description unique, so a count of exactly 1 shows that Log
            // inserted one row into the logs database under this service's name.
            Assert.Equal(1L, (long)Db.Scalar(Db.Logs, "select count(*) from rec_logs where description = @p0 and srv_name = 'REC_SRV_01'", description));
        }

        /// <summary>
        /// Inserts a PENDING GLToIXRIRIO leg and returns a Transaction with the same TranID,
        /// TranSimID, type and amount, which is the input the money method takes.
        /// </summary>
        private Transaction GLToIXRIRIOLeg(decimal amount)
        {
            long tranSimID = Db.AddLeg("GLToIXRIRIO", "PENDING", 0, amount);
            int tranID = (int)Db.Scalar(Db.Main, "select tranid from transactions where transimid = @p0", tranSimID);
            return new Transaction { TranID = tranID, TranSimID = tranSimID, Type = "GLToIXRIRIO", Amount = amount };
        }

        [Fact]
        public void MoneyMethodCommitsStatusAndBothBalances()
        {
            Transaction leg = GLToIXRIRIOLeg(12m);
            // Balances are read before the call, so the test checks the change (12 out of GL and
            // 12 into IXRIRIO) rather than absolute values.
            decimal gl = Db.Balance("GL Account"), ixririo = Db.Balance("IXRIRIO Account");

            Assert.Equal("success", global.approveGLToIXRIRIO(leg));
            Assert.Equal(1L, Db.Count("transactions where tranid = @p0 and status = 'APPROVED'", leg.TranID));
            Assert.Equal(gl - 12m, Db.Balance("GL Account"));
            Assert.Equal(ixririo + 12m, Db.Balance("IXRIRIO Account"));
        }

        [Fact]
        public void MoneyMethodRollsBackEverythingAndNotifies()
        {
            Transaction leg = GLToIXRIRIOLeg(13m);
            decimal gl = Db.Balance("GL Account");
            string account = global.IXRIRIOAccountNo;
            // An account number with no row makes the method return error. The asserts below show
            // that the leg stays PENDING, GL is unchanged and exactly one notification names the
            // TranSimID.
            global.IXRIRIOAccountNo = "NO-SUCH-ACCOUNT";
            try
            {
                Assert.Equal("error", global.approveGLToIXRIRIO(leg));
            }
            finally
            {
                // Restored in finally, so a failed assertion cannot leave the shared Global
                // pointing at the missing account.
                global.IXRIRIOAccountNo = account;
            }
            Assert.Equal(1L, Db.Count("transactions where tranid = @p0 and status = 'PENDING'", leg.TranID));
            Assert.Equal(gl, Db.Balance("GL Account"));
            Assert.Equal(1L, Db.Notifications(leg.TranSimID));
        }

        [Fact]
        public void FailoverGateFollowsThisServicesRowAndTakesOverAStalledOne()
        {
            // With this service's row ON the gate returns true, and after the row is set OFF it
            // returns false.
            Assert.True(global.checkSrvMaintenanceAndProcess());
            try
            {
                Db.Scalar(Db.Main, "update rec_srvdetails set srv_status = 'OFF' where srv_name = 'REC_SRV_01'");
                Assert.False(global.checkSrvMaintenanceAndProcess());

                // A second service row that is ON while this one is OFF makes the gate return true
                // and swaps the two rows: this service becomes ON and the other becomes OFF.
                Db.Scalar(Db.Main, "insert into rec_srvdetails (srv_name, srv_status, srv_datecreated, srv_dateprocessed, srv_treatedby, priority, isproduction) values ('REC_SRV_02', 'ON', '20261201000000000', '20261201000000000', 0, 2, 'False')");
                Assert.True(global.checkSrvMaintenanceAndProcess());
                Assert.Equal(1L, Db.Count("rec_srvdetails where srv_name = 'REC_SRV_01' and srv_status = 'ON'"));
                Assert.Equal(1L, Db.Count("rec_srvdetails where srv_name = 'REC_SRV_02' and srv_status = 'OFF'"));
            }
            finally
            {
                // The update has no where clause, so every service row is set back ON after the
                // extra row is removed.
                Db.Scalar(Db.Main, "delete from rec_srvdetails where srv_name = 'REC_SRV_02'; update rec_srvdetails set srv_status = 'ON'");
            }
        }
    }
}
