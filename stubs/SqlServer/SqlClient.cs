// Stand-in for System.Data.SqlClient: the real package is served, but no SQL Server can run here, so
// the members that the parts call run their SQL on the stand-in store (stubs/StandInStore), in the
// catalog that the connection string's Initial Catalog names. The SQL runs on SQLite as written; only
// the T-SQL that SQLite lacks is bridged: [Catalog].[dbo].[Table] names the table in the connection's
// catalog, and CONVERT(type, value, style) gives the value.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : StandIn.CatalogConnection
    {
        public SqlConnection(string connectionString) : base(connectionString)
        {
        }
    }

    public class SqlCommand
    {
        private SqlConnection _connection;
        private string _commandText;
        private SqlParameterCollection _parameters = new SqlParameterCollection();

        public SqlCommand()
        {
        }

        public SqlCommand(string commandText, SqlConnection connection)
        {
            _commandText = commandText;
            _connection = connection;
        }

        public SqlConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }

        public string CommandText
        {
            get { return _commandText; }
            set { _commandText = value; }
        }

        public SqlParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public object ExecuteScalar()
        {
            return toStore().ExecuteScalar();
        }

        public int ExecuteNonQuery()
        {
            return toStore().ExecuteNonQuery();
        }

        private SqliteCommand toStore()
        {
            SqliteCommand command = _connection.Catalog.CreateCommand();
            string sql = Regex.Replace(_commandText, @"\[[^\]]+\]\.\[dbo\]\.", "dbo.", RegexOptions.IgnoreCase);
            command.CommandText = Regex.Replace(sql, @"convert\s*\(\s*\w+\s*,\s*([^,()]+?)\s*,\s*\d+\s*\)", "$1", RegexOptions.IgnoreCase);
            foreach (KeyValuePair<string, object> parameter in _parameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }
            return command;
        }
    }

    public class SqlParameterCollection : List<KeyValuePair<string, object>>
    {
        public void AddWithValue(string parameterName, object value)
        {
            Add(new KeyValuePair<string, object>(parameterName, value));
        }
    }
}
