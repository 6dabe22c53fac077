// Stand-in for SQL Server Management Objects (SMO): SQL Server can't run here, so the members that
// TablePath calls read the stand-in store (stubs/StandInStore). Both authentication modes connect:
// the stand-in has no logins.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>
    /// The constructors ignore their arguments and connect to nothing, unlike SMO, which keeps the
    /// instance and login to connect with.
    /// </summary>
    public class ServerConnection
    {
        public ServerConnection()
        {
        }

        public ServerConnection(string serverInstance)
        {
        }

        public ServerConnection(string serverInstance, string userName, string password)
        {
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        private DatabaseCollection _databases = new DatabaseCollection();

        public Server(Microsoft.SqlServer.Management.Common.ServerConnection connection)
        {
        }

        public DatabaseCollection Databases
        {
            get { return _databases; }
        }
    }

    public class DatabaseCollection : IEnumerable
    {
        public Database this[string name]
        {
            get { return StandIn.Store.Catalogs().Contains(name) ? new Database(name) : null; }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (string name in StandIn.Store.Catalogs())
            {
                yield return new Database(name);
            }
        }
    }

    public class Database
    {
        private string _name;
        private TableCollection _tables;

        public Database(string name)
        {
            _name = name;
            _tables = new TableCollection(this);
        }

        public string Name
        {
            get { return _name; }
        }

        public TableCollection Tables
        {
            get { return _tables; }
        }

        internal DataTable Query(string sql, string table)
        {
            using (SqliteConnection connection = StandIn.Store.Open(_name))
            {
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddWithValue("@table", table);
                DataTable result = new DataTable();
                result.Load(command.ExecuteReader());
                return result;
            }
        }
    }

    public class TableCollection
    {
        private Database _database;

        public TableCollection(Database database)
        {
            _database = database;
        }

        public Table this[string name, string schema]
        {
            get
            {
                DataTable found = _database.Query("select name from dbo.sqlite_master where type = 'table' and name = @table collate nocase", name);
                // Any schema but dbo gives null here, where SMO finds tables of every schema; the
                // name matches without case, and the table keeps the store's spelling.
                return schema == "dbo" && found.Rows.Count == 1 ? new Table(_database, (string)found.Rows[0][0]) : null;
            }
        }
    }

    public class Table
    {
        private Database _database;
        private string _name;

        public Table(Database database, string name)
        {
            _database = database;
            _name = name;
        }

        public ColumnCollection Columns
        {
            get
            {
                ColumnCollection columns = new ColumnCollection();
                foreach (DataRow row in _database.Query("select name, pk from pragma_table_info(@table, 'dbo') order by cid", _name).Rows)
                {
                    columns.Add(new Column((string)row[0], (long)row[1] > 0));
                }
                return columns;
            }
        }

        /// <summary>a row per foreign key of another table that references this one: its schema, its name</summary>
        public DataTable EnumForeignKeys()
        {
            // The third column is SQLite's key number, id, where SMO gives the key's name.
            return _database.Query("select distinct 'dbo' as TableSchema, m.name as TableName, f.id from dbo.sqlite_master m, pragma_foreign_key_list(m.name, 'dbo') f " +
                "where m.type = 'table' and f.\"table\" = @table collate nocase order by m.name, f.id", _name);
        }
    }

    public class ColumnCollection : List<Column>
    {
    }

    public class Column
    {
        private string _name;
        private bool _inPrimaryKey;

        public Column(string name, bool inPrimaryKey)
        {
            _name = name;
            _inPrimaryKey = inPrimaryKey;
        }

        public string Name
        {
            get { return _name; }
        }

        public bool InPrimaryKey
        {
            get { return _inPrimaryKey; }
        }
    }
}
