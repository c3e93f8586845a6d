// SQL Server stand-in: rewrites the T-SQL the service sends into PostgreSQL, and creates a missing
// database from the T-SQL script of its name in sql/, with the functions the rewritten text calls.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace System.Data.SqlClient
{
    internal static class TSql
    {
        private static readonly ConcurrentDictionary<string, string> rewritten = new ConcurrentDictionary<string, string>();
        private static readonly Regex token = new Regex(@"\s+|--[^\n]*|'(?:[^']|'')*'|\[[^\]]*\]|@\w+|[A-Za-z_#][\w#$]*|\d+(?:\.\d+)?|<>|<=|>=|!=|.", RegexOptions.Compiled);
        /// <summary>
        /// Unlike SQL Server, which splits statements by its grammar, only a line break before
        /// UPDATE, INSERT or DELETE at the outer level starts a new statement; a SELECT on a new
        /// line stays joined to the one before.
        /// </summary>
        private static readonly string[] statementStarts = { "update", "insert", "delete" };

        /// <summary>
        /// One frame a parenthesis level: the statement itself is the outermost one. TOP n becomes
        /// LIMIT n where its level closes, OUTPUT inserted.x becomes RETURNING x at the statement's end.
        /// </summary>
        private class Frame
        {
            public string Limit;
            public string Returning;
            public bool HasContent;
        }

        internal static string ToPostgres(string sql)
        {
            return rewritten.GetOrAdd(sql, Rewrite);
        }

        private static string Rewrite(string sql)
        {
            List<string> tokens = new List<string>();
            foreach (Match m in token.Matches(sql))
            {
                if (m.Value.StartsWith("--"))
                {
                    tokens.Add(" ");
                }
                else if (m.Value.StartsWith("["))
                {
                    // The brackets are dropped rather than turned into double quotes, so unlike
                    // SQL Server a bracketed name is sent unquoted: PostgreSQL folds it to lower
                    // case, and a bracketed reserved word, or a name with a space, is not read as
                    // one identifier.
                    tokens.Add(m.Value.Substring(1, m.Value.Length - 2));
                }
                else
                {
                    tokens.Add(m.Value);
                }
            }

            StringBuilder output = new StringBuilder();
            Stack<Frame> frames = new Stack<Frame>();
            frames.Push(new Frame());
            for (int i = 0; i < tokens.Count; i++)
            {
                string t = tokens[i];
                string lower = t.ToLowerInvariant();
                Frame frame = frames.Peek();
                if (t.Trim().Length == 0)
                {
                    // T-SQL runs statements separated by a line break alone one after the other.
                    int next = Next(tokens, i);
                    if (frames.Count == 1 && frame.HasContent && t.Contains("\n") && next < tokens.Count && Array.IndexOf(statementStarts, tokens[next].ToLowerInvariant()) >= 0)
                    {
                        EndStatement(output, frame);
                        frames.Pop();
                        frames.Push(new Frame());
                    }
                    output.Append(t);
                    continue;
                }
                frame.HasContent = true;
                if (lower == "dbo" && At(tokens, i, "."))
                {
                    i = Next(tokens, i);
                }
                else if (lower == "top" && Previous(tokens, i) == "select")
                {
                    int n = Next(tokens, i);
                    frame.Limit = tokens[n];
                    i = n;
                }
                else if (lower == "output" && Next(tokens, i) < tokens.Count && tokens[Next(tokens, i)].ToLowerInvariant() == "inserted")
                {
                    List<string> columns = new List<string>();
                    int j = Next(tokens, i);
                    while (true)
                    {
                        j = Next(tokens, Next(tokens, j));
                        columns.Add(tokens[j]);
                        if (!At(tokens, j, ",") || tokens[Next(tokens, Next(tokens, j))].ToLowerInvariant() != "inserted")
                        {
                            break;
                        }
                        j = Next(tokens, Next(tokens, j));
                    }
                    frames.Peek().Returning = string.Join(", ", columns);
                    i = j;
                }
                else if (lower == "convert" && At(tokens, i, "(") && tokens[Next(tokens, Next(tokens, i))].ToLowerInvariant() == "datetime")
                {
                    output.Append("sqlclient_convert_datetime(");
                    frames.Push(new Frame());
                    i = Next(tokens, Next(tokens, Next(tokens, i)));
                }
                else if (lower == "dateadd" && At(tokens, i, "("))
                {
                    int part = Next(tokens, Next(tokens, i));
                    output.Append("dateadd('").Append(tokens[part]).Append("'");
                    frames.Push(new Frame());
                    i = part;
                }
                else if (lower == "format" && At(tokens, i, "("))
                {
                    output.Append("sqlclient_format");
                }
                else if (lower == "nvarchar")
                {
                    output.Append("varchar");
                }
                else if (lower == "datetime")
                {
                    output.Append("timestamp");
                }
                else if (t == "(")
                {
                    frames.Push(new Frame());
                    output.Append(t);
                }
                else if (t == ")")
                {
                    Frame closed = frames.Pop();
                    if (closed.Limit != null)
                    {
                        output.Append(" limit ").Append(closed.Limit);
                    }
                    output.Append(t);
                }
                else if (t == "+" && (Previous(tokens, i).StartsWith("'") || tokens[Next(tokens, i)].StartsWith("'")))
                {
                    output.Append("||");
                }
                else if (t == ";" && frames.Count == 1)
                {
                    EndStatement(output, frame);
                    frames.Pop();
                    frames.Push(new Frame());
                }
                else
                {
                    output.Append(t);
                }
            }
            EndStatement(output, frames.Peek());
            return output.ToString();
        }

        private static void EndStatement(StringBuilder output, Frame frame)
        {
            if (!frame.HasContent)
            {
                return;
            }
            if (frame.Limit != null)
            {
                output.Append(" limit ").Append(frame.Limit);
            }
            if (frame.Returning != null)
            {
                output.Append(" returning ").Append(frame.Returning);
            }
            output.Append(";");
        }

        private static int Next(List<string> tokens, int i)
        {
            do
            {
                i++;
            }
            while (i < tokens.Count && tokens[i].Trim().Length == 0);
            return i;
        }

        private static string Previous(List<string> tokens, int i)
        {
            do
            {
                i--;
            }
            while (i >= 0 && tokens[i].Trim().Length == 0);
            return i < 0 ? "" : tokens[i].ToLowerInvariant();
        }

        private static bool At(List<string> tokens, int i, string expected)
        {
            int next = i < 0 ? -1 : Next(tokens, i);
            return next >= 0 && next < tokens.Count && tokens[next] == expected;
        }
    }

    /// <summary>
    /// Creates a database that the connection string names and PostgreSQL lacks: under a temporary
    /// name, with the functions and the procedure table the rewritten T-SQL uses, then the batches
    /// of sql/NAME.sql; it takes its real name only when all of that has run.
    /// </summary>
    internal static class TSqlDatabase
    {
        private static readonly object creating = new object();

        /// <summary>
        /// sqlclient_format translates only yyyy, yy, dd, HH, mm, ss and fff for to_char, while SQL
        /// Server's FORMAT reads the whole .NET format string; any other letters reach to_char as
        /// they stand.
        /// </summary>
        private const string Functions = @"
create collation ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
create table sqlclient_procedures (name varchar collate ci primary key, body varchar not null);
create function getdate() returns timestamp language sql as 'select localtimestamp';
create function len(s text) returns int language sql as 'select length(rtrim(s))';
create function stuff(s text, start int, n int, ins text) returns varchar language sql
    as 'select case when start < 1 or start > length(s) then null else overlay(s placing ins from start for n) end';
create function dateadd(part text, n int, d timestamp) returns timestamp language sql
    as 'select d + (n || '' '' || part)::interval';
create function sqlclient_format(d timestamp, pattern text) returns varchar language sql
    as 'select to_char(d, replace(replace(replace(replace(replace(replace(replace(pattern, ''yyyy'', ''YYYY''), ''yy'', ''YY''), ''dd'', ''DD''), ''HH'', ''HH24''), ''mm'', ''MI''), ''ss'', ''SS''), ''fff'', ''MS''))';
create function sqlclient_convert_datetime(s text) returns timestamp language sql
    as 'select (case when (s collate ""C"") ~ ''^\d{6}( |$)'' then (case when left(s, 2) < ''50'' then ''20'' else ''19'' end) || s else s end)::timestamp';
";

        internal static void Create(string connectionString)
        {
            lock (creating)
            {
                NpgsqlConnectionStringBuilder target = new NpgsqlConnectionStringBuilder(connectionString) { Pooling = false };
                string name = target.Database;
                if (!Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    throw new ArgumentException("Invalid database name " + name);
                }
                string script = File.ReadAllText(FindScript(name));
                NpgsqlConnectionStringBuilder server = new NpgsqlConnectionStringBuilder(target.ConnectionString) { Database = "postgres" };
                using (NpgsqlConnection admin = new NpgsqlConnection(server.ConnectionString))
                {
                    admin.Open();
                    using (NpgsqlCommand exists = new NpgsqlCommand("select count(*) from pg_database where datname = @name", admin))
                    {
                        exists.Parameters.AddWithValue("name", name);
                        if ((long)exists.ExecuteScalar() > 0)
                        {
                            return;
                        }
                    }
                    Run(admin, "drop database if exists " + name + "_setup");
                    Run(admin, "create database " + name + "_setup");
                    target.Database = name + "_setup";
                    using (NpgsqlConnection setup = new NpgsqlConnection(target.ConnectionString))
                    {
                        setup.Open();
                        Run(setup, Functions);
                        foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        {
                            RunBatch(setup, batch);
                        }
                        Run(setup, @"do $$ declare c record; begin
                            for c in select table_name, column_name from information_schema.columns where table_schema = 'public' and is_identity = 'YES' loop
                                execute format('select setval(pg_get_serial_sequence(%L, %L), coalesce(max(%I), 0) + 1, false) from %I', c.table_name, c.column_name, c.column_name, c.table_name);
                            end loop; end $$");
                    }
                    Run(admin, "alter database " + name + "_setup rename to " + name);
                }
            }
        }

        private static string FindScript(string database)
        {
            string assembly = new Uri(typeof(TSqlDatabase).Assembly.CodeBase).LocalPath;
            for (DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(assembly)); dir != null; dir = dir.Parent)
            {
                string script = Path.Combine(dir.FullName, "sql", database + ".sql");
                if (File.Exists(script))
                {
                    return script;
                }
            }
            throw new FileNotFoundException("No sql/" + database + ".sql above " + assembly);
        }

        private static void RunBatch(NpgsqlConnection connection, string batch)
        {
            batch = Regex.Replace(batch, @"^(\s*--[^\n]*\n)+", "");
            Match procedure = Regex.Match(batch, @"^\s*create\s+proc(?:edure)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?.*?\bas\s+begin\b(.*)\bend\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Multiline);
            if (procedure.Success)
            {
                using (NpgsqlCommand command = new NpgsqlCommand("insert into sqlclient_procedures (name, body) values (@name, @body)", connection))
                {
                    command.Parameters.AddWithValue("name", procedure.Groups[1].Value);
                    command.Parameters.AddWithValue("body", procedure.Groups[2].Value);
                    command.ExecuteNonQuery();
                }
            }
            else if (Regex.IsMatch(batch, @"^\s*create\s+table\b", RegexOptions.IgnoreCase))
            {
                Run(connection, TSql.ToPostgres(Table(batch)));
            }
            else if (batch.Trim().Length > 0)
            {
                Run(connection, TSql.ToPostgres(batch));
            }
        }

        /// <summary>
        /// Maps the column types of a CREATE TABLE to PostgreSQL's: text gets the case-insensitive
        /// collation, bit becomes boolean, datetime timestamp, IDENTITY a generated identity.
        /// </summary>
        private static string Table(string batch)
        {
            RegexOptions ignoreCase = RegexOptions.IgnoreCase;
            batch = Regex.Replace(batch, @"\bn?varchar\s*\(\s*max\s*\)", "varchar collate ci", ignoreCase);
            batch = Regex.Replace(batch, @"\bn?varchar\s*\(\s*(\d+)\s*\)", "varchar($1) collate ci", ignoreCase);
            batch = Regex.Replace(batch, @"\bbit\b((?:\s+not)?\s+null)?\s+default\s*(?:\(\s*([01])\s*\)|([01]))", m => "boolean" + m.Groups[1].Value + " default " + (m.Groups[2].Value + m.Groups[3].Value == "1" ? "true" : "false"), ignoreCase);
            batch = Regex.Replace(batch, @"\bbit\b", "boolean", ignoreCase);
            batch = Regex.Replace(batch, @"\btinyint\b", "smallint", ignoreCase);
            batch = Regex.Replace(batch, @"\bvarbinary\s*\(\s*max\s*\)", "bytea", ignoreCase);
            return Regex.Replace(batch, @"\bidentity\s*\(\s*\d+\s*,\s*\d+\s*\)", "generated by default as identity", ignoreCase);
        }

        private static void Run(NpgsqlConnection connection, string sql)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
