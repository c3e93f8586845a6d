// SQL Server stand-in: SqlConnection and SqlTransaction with only the members the service calls,
// handing the work on to PostgreSQL through Npgsql. Compiled in where SQL Server can't run; on
// Windows the framework's SqlClient and a real SQL Server are used.
using System.Data;
using Npgsql;

namespace System.Data.SqlClient
{
    internal sealed class SqlConnection : IDisposable
    {
        private readonly string connectionString;
        internal NpgsqlConnection Npgsql;
        internal SqlDataReader OpenReader;

        public SqlConnection(string connectionString)
        {
            this.connectionString = connectionString;
            Npgsql = new NpgsqlConnection(connectionString);
        }

        public ConnectionState State
        {
            get { return Npgsql.State == ConnectionState.Closed ? ConnectionState.Closed : ConnectionState.Open; }
        }

        /// <summary>
        /// A database that does not exist yet is created from the script of its name in sql/.
        /// </summary>
        public void Open()
        {
            try
            {
                Npgsql.Open();
            }
            catch (PostgresException ex) when (ex.SqlState == "3D000")
            {
                TSqlDatabase.Create(connectionString);
                Npgsql = new NpgsqlConnection(connectionString);
                Npgsql.Open();
            }
        }

        public void Close()
        {
            CloseReader();
            Npgsql.Close();
        }

        public void Dispose()
        {
            Close();
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(null, this);
        }

        /// <summary>
        /// The name SQL Server gives the transaction is not needed by PostgreSQL.
        /// </summary>
        public SqlTransaction BeginTransaction(string transactionName)
        {
            return new SqlTransaction(this, Npgsql.BeginTransaction());
        }

        /// <summary>
        /// As SqlClient does, a commit or rollback is refused while a reader is still open.
        /// </summary>
        internal void RefuseOpenReader()
        {
            if (OpenReader != null)
            {
                throw new InvalidOperationException("There is already an open DataReader associated with this Command which must be closed first.");
            }
        }

        internal void CloseReader()
        {
            if (OpenReader != null)
            {
                OpenReader.Close();
            }
        }
    }

    internal sealed class SqlTransaction
    {
        private readonly SqlConnection connection;
        internal readonly NpgsqlTransaction Npgsql;

        internal SqlTransaction(SqlConnection connection, NpgsqlTransaction transaction)
        {
            this.connection = connection;
            Npgsql = transaction;
        }

        public void Commit()
        {
            connection.RefuseOpenReader();
            Npgsql.Commit();
        }

        public void Rollback()
        {
            connection.RefuseOpenReader();
            Npgsql.Rollback();
        }
    }
}
