using System;
using Npgsql;
using ReconciliationService;
using ReconciliationService.handlers;

namespace tests
{
    /// <summary>
    /// Direct access to the two PostgreSQL databases behind the SQL Server stand-in, to set up rows
    /// and read what the service's own code changed.
    /// </summary>
    public static class Db
    {
        public const string Main = "Host=127.0.0.1;Database=reconciliation;Username=reconciliation;Password=reconciliation";
        public const string Logs = "Host=127.0.0.1;Database=reconciliation_logs;Username=reconciliation;Password=reconciliation";
        private static int serial;

        static Db()
        {
            // The first settings read creates both databases from sql/ and fills Global.
            new SettingsHandler().loadSettings(Global.getInstance());
        }

        public static Global Global
        {
            get { return Global.getInstance(); }
        }

        public static object Scalar(string connectionString, string sql, params object[] args)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < args.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public static long Count(string sql, params object[] args)
        {
            return (long)Scalar(Main, "select count(*) from " + sql, args);
        }

        public static decimal Balance(string description)
        {
            return (decimal)Scalar(Main, "select balance from sysaccounts where description = @p0", description);
        }

        public static decimal Credited(int userID)
        {
            return (decimal)Scalar(Main, "select rec_crbalance from user_balance where userid = @p0", userID);
        }

        // A notice of a rollback that failed on a reader left open is not counted.
        public static long Notifications(long tranSimID)
        {
            return (long)Scalar(Logs, "select count(*) from modules_notifications where body collate \"C\" like @p0 and body collate \"C\" not like '%open DataReader%'", "%" + tranSimID + "%");
        }

        /// <summary>
        /// A new 18-digit TranSimID, as the service makes them: yyMMddHHmmssfff and three digits.
        /// </summary>
        public static long NewTranSimID()
        {
            return long.Parse(DateTime.Now.ToString("yyMMddHHmmssfff") + (++serial % 1000).ToString("000"));
        }

        /// <summary>
        /// Adds one transaction leg with a TranID from the SystemIDs counter and returns its TranSimID.
        /// </summary>
        public static long AddLeg(string type, string status, int isReconciled, decimal amount, long receiverID = 0, string senderBankID = null, long tranSimID = 0, string created = null)
        {
            tranSimID = tranSimID == 0 ? NewTranSimID() : tranSimID;
            object tranID = Scalar(Main, "update systemids set lasttransactionid = lasttransactionid + 1 returning lasttransactionid");
            Scalar(Main, "insert into transactions (tranid, transimid, type, status, senderid, receiverid, senderbankid, amount, cramount, dramount, currency, timestampcreated, timestamptreated, referenceno, isreconciled) "
                + "values (@p0, @p1, @p2, @p3, 0, @p4, @p5, @p6, @p6, @p6, 'EUR', @p7, @p7, '', @p8)",
                tranID, tranSimID, type, status, receiverID, senderBankID, amount, created ?? DateTime.Now.ToString("yyMMddHHmmssfff"), isReconciled);
            return tranSimID;
        }

        /// <summary>
        /// Adds a user with a balance row and an active wallet whose balance may reach maxBalance.
        /// </summary>
        public static void AddUser(int userID, decimal maxBalance)
        {
            Scalar(Main, "insert into user_master (userid, fname, lname) values (@p0, 'Test', 'User')", userID);
            Scalar(Main, "insert into user_lite (userid, gender) values (@p0, 'F')", userID);
            Scalar(Main, "insert into user_balance (userid, userbalance) values (@p0, 0)", userID);
            Scalar(Main, "insert into wallets (userid, number, type, status, maxbalanceamount) values (@p0, @p1, 'full', 'ACTIVE', @p2)", userID, "WAL" + userID, maxBalance);
        }

        /// <summary>
        /// Removes the transactions, users and staged acquirer rows the tests add, so that a tick
        /// only sees the rows of the test that runs it.
        /// </summary>
        public static void Reset()
        {
            Scalar(Main, "delete from transactions; delete from jcc_temp_reconciliation; delete from user_master; delete from user_lite; delete from user_balance; delete from wallets");
        }

        public static void Tick()
        {
            new ixriRio_Reconciliation().WorkProcess(null, null);
        }
    }
}
