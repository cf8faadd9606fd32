// Stand-in for Oracle's database and its client library, which can't be had here. It hands the
// work on to PostgreSQL through Npgsql: "data source" names the database on localhost.
using System.Collections.Generic;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.OracleClient
{
    public class OracleConnection
    {
        internal NpgsqlConnection Connection;

        public OracleConnection(string connectionString)
        {
            DbConnectionStringBuilder oracle = new DbConnectionStringBuilder();
            oracle.ConnectionString = connectionString;
            NpgsqlConnectionStringBuilder npgsql = new NpgsqlConnectionStringBuilder();
            if (oracle.ContainsKey("data source"))
            {
                npgsql.Host = "localhost";
                npgsql.Database = oracle["data source"].ToString().ToLower();
                npgsql.Username = oracle.ContainsKey("user id") ? oracle["user id"].ToString() : null;
                npgsql.Password = oracle.ContainsKey("password") ? oracle["password"].ToString() : null;
                // Without a pool, each connection ends on the server when its caller closes it.
                npgsql.Pooling = false;
            }
            Connection = new NpgsqlConnection(npgsql.ConnectionString);
        }

        public ConnectionState State
        {
            get { return Connection.State; }
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }
    }

    public class OracleParameter
    {
        public string ParameterName { get; set; }

        public object Value { get; set; }
    }

    public class OracleCommand
    {
        public string CommandText { get; set; }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public OracleConnection Connection { get; set; }

        public List<OracleParameter> Parameters { get; } = new List<OracleParameter>();
    }

    public class OracleDataAdapter
    {
        private OracleCommand SelectCommand;

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        /// <summary>
        /// Runs the command on PostgreSQL. String values go untyped, so the server converts them
        /// as Oracle would.
        /// </summary>
        public int Fill(DataSet dataSet)
        {
            NpgsqlCommand command = new NpgsqlCommand(SelectCommand.CommandText, SelectCommand.Connection.Connection);
            command.CommandType = SelectCommand.CommandType;
            foreach (OracleParameter parameter in SelectCommand.Parameters)
            {
                NpgsqlParameter npgsqlParameter = new NpgsqlParameter(parameter.ParameterName, parameter.Value);
                if (parameter.Value is string)
                {
                    npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Unknown;
                }
                command.Parameters.Add(npgsqlParameter);
            }
            return new NpgsqlDataAdapter(command).Fill(dataSet);
        }
    }
}
