// SQL Server stand-in: SqlCommand, its parameters and SqlDataReader with only the members the
// service calls. The T-SQL text is rewritten for PostgreSQL and parameters are sent untyped, so
// PostgreSQL converts them where SQL Server would convert them implicitly.
using System.Collections.Generic;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.SqlClient
{
    internal sealed class SqlCommand
    {
        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }
        public CommandType CommandType { get; set; }
        public SqlParameterCollection Parameters { get; private set; }

        public SqlCommand() : this(null, null)
        {
        }

        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            CommandType = CommandType.Text;
            Parameters = new SqlParameterCollection();
        }

        public int ExecuteNonQuery()
        {
            using (NpgsqlCommand command = Prepare())
            {
                return command.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar()
        {
            using (NpgsqlCommand command = Prepare())
            {
                // When the query returns no rows, Npgsql gives null and this stub returns
                // DBNull.Value, unlike SqlClient, which returns null for an empty result set.
                return command.ExecuteScalar() ?? DBNull.Value;
            }
        }

        public SqlDataReader ExecuteReader()
        {
            Connection.OpenReader = new SqlDataReader(Connection, Prepare().ExecuteReader());
            return Connection.OpenReader;
        }

        private NpgsqlCommand Prepare()
        {
            // As SqlClient does, an empty command text is refused rather than run as no statement.
            if (string.IsNullOrEmpty(CommandText))
            {
                throw new InvalidOperationException("CommandText property has not been initialized");
            }
            string sql = CommandType == CommandType.StoredProcedure ? ProcedureBody() : CommandText;
            NpgsqlCommand command = new NpgsqlCommand(TSql.ToPostgres(sql), Connection.Npgsql);
            if (Transaction != null)
            {
                command.Transaction = Transaction.Npgsql;
            }
            foreach (KeyValuePair<string, object> parameter in Parameters.Values)
            {
                // As SqlClient does, a parameter whose value is null (not DBNull) is not sent.
                if (parameter.Value == null)
                {
                    throw new InvalidOperationException("The parameterized query expects the parameter '" + parameter.Key + "', which was not supplied.");
                }
                command.Parameters.Add(new NpgsqlParameter(parameter.Key, NpgsqlDbType.Unknown) { Value = AsText(parameter.Value) });
            }
            return command;
        }

        /// <summary>
        /// CREATE PROCEDURE in the scripts of sql/ keeps the procedure's body in sqlclient_procedures.
        /// </summary>
        private string ProcedureBody()
        {
            using (NpgsqlCommand command = new NpgsqlCommand("select body from sqlclient_procedures where name = @name", Connection.Npgsql))
            {
                command.Parameters.AddWithValue("name", CommandText.Trim());
                object body = command.ExecuteScalar();
                if (body == null)
                {
                    throw new InvalidOperationException("Could not find stored procedure '" + CommandText + "'.");
                }
                return (string)body;
            }
        }

        private static object AsText(object value)
        {
            if (value == DBNull.Value)
            {
                return value;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    internal sealed class SqlParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Returns nothing here, unlike SqlClient, whose AddWithValue returns the SqlParameter it
        /// added.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(new KeyValuePair<string, object>(parameterName, value));
        }

        public void Clear()
        {
            Values.Clear();
        }
    }

    internal sealed class SqlDataReader
    {
        private readonly SqlConnection connection;
        private readonly NpgsqlDataReader reader;

        internal SqlDataReader(SqlConnection connection, NpgsqlDataReader reader)
        {
            this.connection = connection;
            this.reader = reader;
        }

        public bool HasRows
        {
            get { return reader.HasRows; }
        }

        public object this[string name]
        {
            get { return reader[name]; }
        }

        public object this[int ordinal]
        {
            get { return reader[ordinal]; }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public void Close()
        {
            reader.Close();
            if (connection.OpenReader == this)
            {
                connection.OpenReader = null;
            }
        }
    }
}
