/*
 * Connects to SQL Server through SQL Server Management Objects to list databases or to build a
 * tree of tables linked by foreign keys, starting from one table. ConnectToDatabase must succeed
 * first, because AnalyseDatabaseBy and its helpers read the stored server and database.
 * AnalyseDatabaseBy fills the root node, then recursively reads each table's EnumForeignKeys rows
 * and adds one child node per related table found there. Each child shares the root's server and
 * database objects, and cycle tracking lives only in the root. Depth is worked out from the
 * finished tree and cached.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Data;

namespace CALSANEX.Business.History.Core
{
    /// <summary>
    /// Chooses how the connection is built: Windows credentials, or the user and password passed
    /// in.
    /// </summary>
    public enum ServerAuthMode
    {
        Integrated,
        SqlServer
    }
    public class TablePath
    {
        /// <summary>
        /// Child nodes, replaced whole by each AnalyseDatabaseBy call and filled by lookForChilds.
        /// </summary>
        private List<TablePath> _childs = new List<TablePath>();
        private Microsoft.SqlServer.Management.Smo.Server _server;
        private Microsoft.SqlServer.Management.Smo.Database _database;
        private static readonly ILog _log =
           LogManager.GetLogger("TablePath");
        private bool _isConnected = false;
        /// <summary>
        /// Only the root's list is used: it holds the "schema.table" keys on the current recursion
        /// path, so a table can appear in separate branches but never twice in one path.
        /// </summary>
        private List<string> _alreadyCaught = new List<string>();
        private string _tableName;
        private string _primaryKey;
        private string _schema;
        private string _parentKey;
        /// <summary>
        /// -1 marks a depth that has not been computed yet.
        /// </summary>
        private int _depth = -1;

        public int Depth
        {
            get
            {
                // Computed once and cached, so later changes to Childs do not update the value.
                if (_depth == -1) { _depth = analyseDepth(); }
                return _depth;
            }
        }
        /// <summary>
        /// Any exception is logged at Debug level and swallowed, so the list returned holds
        /// whatever was gathered before the failure and may be empty. The finally block clears
        /// _server, so this call leaves no server for a later analysis.
        /// </summary>
        public List<string> GetDatabaseList(string server, ServerAuthMode mode, string user, string password)
        {
            List<string> dbs = new List<string>();
            ServerConnection conn = null;
            _log.Info("connecting");
            if (mode == ServerAuthMode.SqlServer)
            { 
                conn = new ServerConnection(server, user, password);
            }
            else 
                if (mode == ServerAuthMode.Integrated)
                {
                    conn = new ServerConnection(server);
                }
            try
            {
                _server = new Microsoft.SqlServer.Management.Smo.Server(conn);

                 _log.Info("Creating db list");
               foreach(Database _db in _server.Databases){
                   _log.Info("adding " + _db.Name + " to the list " );
                   dbs.Add(_db.Name);
               }
            }
            catch (Exception e)
            {

             
                _log.Debug("Error obtaining database list connecting : " + e.Message);
            }
            finally
            {
                 conn=null;
                _server = null;
              
            }
            return dbs;
        }
        public List<TablePath> Childs
        {
            get { return _childs; }
        }
        /// <summary>
        /// Returns true only when the named database exists on the server; any failure along the
        /// way is logged and reported as false.
        /// </summary>
        public bool ConnectToDatabase(string server, string database, ServerAuthMode mode, string user, string password)
        {
            bool output = false;
            ServerConnection conn = new ServerConnection();
            _log.Info("connecting");
            try
            {

                _log.Info("connect to " + server);
                if (mode == ServerAuthMode.SqlServer)
                {
                    conn = new ServerConnection(server, user, password);
                }
                else
                    if (mode == ServerAuthMode.Integrated)
                    {
                        conn = new ServerConnection(server);
                    }
                _server = new Microsoft.SqlServer.Management.Smo.Server(conn);
                _log.Info("obtain database " + database);
                _database = _server.Databases[database];
                _log.Info("Connected to " + server + "\\" + database);
         
            output = _database != null;

            }
            catch (Exception e)
            {
                _log.Debug(e.Message); 
                output = false;
            }



            _isConnected = output;
            return output;

        }
        /// <summary>
        /// Needs a prior successful ConnectToDatabase, because primaryKeyOf and lookForChilds read
        /// _database. Returns this so calls can be chained.
        /// </summary>
        public TablePath AnalyseDatabaseBy(string tableName, string schema)
        {
            TableName = tableName;
            Schema = schema;
            PrimaryKey = primaryKeyOf(tableName, schema);
            _childs = lookForChilds(this, this);
            return this;
        }
   
        private List<TablePath> lookForChilds(TablePath root, TablePath parent)
        {
            List<TablePath> output = new List<TablePath>();
            // Marks the parent as on the path. If A and B refer to each other, A is marked, B is
            // entered and marked, and A is then skipped when B is scanned.
            root._alreadyCaught.Add(parent.Schema + "." + parent.TableName);
             DataTable _keys = _database.Tables[parent.TableName, parent.Schema].EnumForeignKeys();
                 foreach (DataRow row in _keys.Rows)
                {
                    // Column 1 of an EnumForeignKeys row holds the related table's name, and
                    // column 0 holds its schema.
                    String fkTableName = row[1].ToString();
                    String schema = row[0].ToString();
                         if(!root._alreadyCaught.Contains(schema + "." + fkTableName))
                            {
                                _log.Info("scanning now " + fkTableName);
                          
                            
                                TablePath actual = new TablePath();
                                actual._database = parent._database;
                                actual._server=parent._server;
                                actual.TableName = row[1].ToString();
                                actual.Schema= schema;
                                // The child keeps the parent's bracketed primary key string as its
                                // ParentKey.
                                actual.ParentKey = parent.PrimaryKey;
                            
                                actual.PrimaryKey = primaryKeyOf(fkTableName, schema);
                                actual._childs = lookForChilds(root, actual);
                                output.Add(actual);
                            }
                        else
                        {
                            _log.Info("preventing infiniteRecursion on " + fkTableName);
                        }
                }//foreachrow
                // Removing the entry on the way out lets the same table be visited again under a
                // different branch.
                root._alreadyCaught.Remove(parent.Schema + "." + parent.TableName);
                return output;
        }
        /// <summary>
        /// Joins the bracketed primary key column names with no separator, so a key on Id and Line
        /// gives "[Id][Line]". A table with no primary key gives an empty string.
        /// </summary>
        private string primaryKeyOf(string tableName, string schema)
        {
            ColumnCollection _column = _database.Tables[tableName, schema].Columns;
            StringBuilder pk = new StringBuilder();
            foreach (Column col in _column)
            {
                if (col.InPrimaryKey)
                {
                    pk.Append("[");
                    pk.Append(col.Name);
                    pk.Append("]");
                }
            }
            return pk.ToString();
        }

        private int analyseDepth()
        {
            int output = -1;
            // A leaf has depth 0. A root whose child has one leaf child gets 1 + 1 = 2.
            if (Childs.Count == 0) { output = 0; }
            foreach (TablePath child in Childs)
            {
                output = Math.Max(output, child.Depth + 1);
            }

            return output;
        }

        public string ParentKey
        {
            get { return _parentKey; }
            set { _parentKey = value; }
        }

        public string Schema
        {
            get { return _schema; }
            set { _schema = value; }
        }

        public string PrimaryKey
        {
            get { return _primaryKey; }
            set { _primaryKey = value; }
        }

        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

    }
}
