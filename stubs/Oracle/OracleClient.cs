// Replacement of the Oracle client members that LISPrintManager calls
// (Oracle.ManagedDataAccess.Client), handing on to PostgreSQL through Npgsql. The connect
// descriptor's HOST, PORT and SID and the User Id and Password become the PostgreSQL host, port,
// database, user and password. A stored procedure runs as "SELECT * FROM <name>(...)" with its
// input parameters in order; its RefCursor output is the rows that the function returns.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// The library's OracleDbType has many more members; this stub declares only Varchar2 and
    /// RefCursor.
    /// </summary>
    public enum OracleDbType { Varchar2, RefCursor }

    public sealed class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Connection;

        public OracleConnection(string connectionString)
        {
            Connection = new NpgsqlConnection(ToNpgsql(connectionString));
        }

        public ConnectionState State { get { return Connection.State; } }

        public void Open() { Connection.Open(); }
        public void Close() { Connection.Close(); }
        public void Dispose() { Connection.Dispose(); }

        private static string ToNpgsql(string oracle)
        {
            Func<string, string> find = pattern =>
            {
                Match m = Regex.Match(oracle, pattern, RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value.Trim() : null;
            };
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder
            {
                Host = find(@"\(HOST=([^)]*)\)"),
                Port = int.Parse(find(@"\(PORT=([^)]*)\)") ?? "1521"),
                Database = find(@"\((?:SID|SERVICE_NAME)=([^)]*)\)"),
                Username = find(@"User Id=([^;]*)"),
                Password = find(@"Password=([^;]*)"),
            };
            return builder.ConnectionString;
        }
    }

    public sealed class OracleParameter
    {
        public string ParameterName { get; set; }
        public OracleDbType OracleDbType { get; set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    public sealed class OracleParameterCollection : List<OracleParameter>
    {
        public OracleParameter Add(string name, OracleDbType type)
        {
            OracleParameter parameter = new OracleParameter { ParameterName = name, OracleDbType = type };
            Add(parameter);
            return parameter;
        }
    }

    public sealed class OracleCommand : IDisposable
    {
        public OracleConnection Connection { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        internal NpgsqlCommand ToNpgsql()
        {
            NpgsqlCommand command = new NpgsqlCommand { Connection = Connection.Connection };
            if (CommandType != CommandType.StoredProcedure)
            {
                command.CommandText = CommandText;
                return command;
            }
            List<OracleParameter> inputs = Parameters.Where(p => p.Direction == ParameterDirection.Input && p.OracleDbType != OracleDbType.RefCursor).ToList();
            for (int i = 0; i < inputs.Count; i++)
                command.Parameters.Add(new NpgsqlParameter("p" + i, NpgsqlTypes.NpgsqlDbType.Text) { Value = inputs[i].Value ?? DBNull.Value });
            command.CommandText = string.Format("SELECT * FROM {0}({1})", CommandText, string.Join(", ", inputs.Select((p, i) => "@p" + i)));
            return command;
        }

        /// <summary>
        /// Disposing the command does nothing in this stub, while the library's
        /// OracleCommand.Dispose releases the command.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class OracleDataAdapter
    {
        private readonly OracleCommand command;

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            command = selectCommand;
        }

        public int Fill(DataSet dataSet)
        {
            using (NpgsqlCommand npgsqlCommand = command.ToNpgsql())
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(npgsqlCommand))
            {
                return adapter.Fill(dataSet);
            }
        }
    }
}
