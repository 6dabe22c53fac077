/*
 * Builds an SSIS package in memory with one Data Flow task and one OLE DB connection, adds an OLE
 * DB source that reads one table with an optional filter, and can save the package as a .dtsx
 * file. CreatePackage must run first, because it creates the package, the pipeline and the
 * connection that InitialiseDataFlow and rootAddParentable read. SavePackage writes out whatever P
 * holds when it is called. Each connection, source metadata object and source wrapper that gets
 * created is also kept in a public list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;

namespace CALSANEX.Technical.History.PackageBuilder
{
    /// <summary>
    /// The values match the OLE DB source's AccessMode property: 0 reads a table or view by name,
    /// and 2 runs the text in the SqlCommand property.
    /// </summary>
    public enum AccessMode { Rowset = 0, SQLCommand = 2 };
        
    internal class HistoryExport
    {
        /// <summary>
        /// rootAddParentable always binds its source to the first entry, so this list must hold at
        /// least one connection before InitialiseDataFlow runs.
        /// </summary>
        public List<ConnectionManager> SourceCMs
        {
            get { return _sourceCMs; }
            set { _sourceCMs = value; }
        }
        private List<ConnectionManager> _sourceCMs = new List<ConnectionManager>();

        public List<IDTSComponentMetaData100> OleDBsources
        {
            get { return _oleDBsources; }
            set { _oleDBsources = value; }
        }
        private List<IDTSComponentMetaData100> _oleDBsources = new List<IDTSComponentMetaData100>();

        public List<CManagedComponentWrapper> SourceInstances
        {
            get { return _sourceInstances; }
            set { _sourceInstances = value; }
        }
        private List<CManagedComponentWrapper> _sourceInstances = new List<CManagedComponentWrapper>();

        public Package P
        {
            get { return _p; }
            set { _p = value; }
        }
        private Package _p;

        private TaskHost _taskhost;

        public MainPipe Mainpipe
        {
            get { return _mainpipe; }
            set { _mainpipe = value; }
        }
        private MainPipe _mainpipe;

        /// <summary>
        /// The Data Flow task is added before the connection, and both must exist before
        /// InitialiseDataFlow, which reads Mainpipe and SourceCMs[0].
        /// </summary>
        public void CreatePackage(string connectionstring)
        {
            P = new Package();
            P.Name = "HistoryExport";
            P.CreatorComputerName = "MyPC";
            P.CreatorName = "ExampleUser";

            addDataflow();
            addSourceCM(connectionstring);
        }

        /// <summary>
        /// Saves to a fixed relative file name, so the file lands in the process's current
        /// directory; no event sink is passed.
        /// </summary>
        public void SavePackage()
        {
            Application app1 = new Application();
            app1.SaveToXml("_CALSANEX.History.dtsx", P, null);
        }

        private void addSourceCM(string connectionstring)
        {   
            ConnectionManager sourceCM = P.Connections.Add("OLEDB");
            sourceCM.Name = "DatabaseSource";
            sourceCM.ConnectionString = connectionstring;
            SourceCMs.Add(sourceCM);
        }

        private void addDataflow()
        {
            _taskhost = (TaskHost)P.Executables.Add("DTS.Pipeline");
            _taskhost.Name = "DFT History";
            Mainpipe = (MainPipe)_taskhost.InnerObject;
        }

        public void InitialiseDataFlow(string rootTable, string rootPrimaryKey, string where, string child, string primaryKey)
        {
            rootAddParentable(rootTable, rootPrimaryKey, where);
        }

        /// <summary>
        /// Each call adds a new OLE DB source to the same pipeline and appends it and its wrapper
        /// to the public lists, so repeated calls leave several sources side by side.
        /// </summary>
        private void rootAddParentable(string parentTable, string parentPrimaryKey, string where)
        {
            IDTSComponentMetaData100 oledbDatasource = _mainpipe.ComponentMetaDataCollection.New();
            oledbDatasource.ComponentClassID = "DTSAdapter.OLEDBSource";
            CManagedComponentWrapper sourceInstance = oledbDatasource.Instantiate();
            sourceInstance.ProvideComponentProperties();
            oledbDatasource.RuntimeConnectionCollection[0].ConnectionManagerID = SourceCMs[0].ID;
            // The ID and the extended interface must both be set so the source can open the
            // connection at design time for ReinitializeMetaData below.
            oledbDatasource.RuntimeConnectionCollection[0].ConnectionManager = Microsoft.SqlServer.Dts.Runtime.DtsConvert.GetExtendedInterface(SourceCMs[0]);
            sourceInstance.SetComponentProperty("AccessMode", (int)AccessMode.SQLCommand);
            // The filter is appended exactly as given. For example, table "dbo.Orders" with where
            // "Id > 5" gives "Select * from [dbo].[Orders] where Id > 5"; a null or empty where
            // adds nothing.
            sourceInstance.SetComponentProperty("SqlCommand", "Select * from " + quoteTableName(parentTable) + (string.IsNullOrEmpty(where) ? "" : " where " + where));
            oledbDatasource.Name = "OLE " + parentTable;
            // ReinitializeMetaData runs the query against the open connection to build the
            // source's output columns, so it must sit between acquiring and releasing the
            // connection.
            sourceInstance.AcquireConnections(null);
            sourceInstance.ReinitializeMetaData();
            sourceInstance.ReleaseConnections();
            OleDBsources.Add(oledbDatasource);
            SourceInstances.Add(sourceInstance);
        }

        /// <summary>
        /// Splits on dots and brackets each part. Outer brackets are stripped first and inner ']'
        /// characters are doubled, so "dbo.Orders" and "[dbo].[Orders]" both give "[dbo].[Orders]",
        /// and "a]b" gives "[a]]b]". Null or empty input is returned unchanged.
        /// </summary>
        private static string quoteTableName(string tableName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                return tableName;
            }
            string[] parts = tableName.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = "[" + parts[i].Trim('[', ']').Replace("]", "]]") + "]";
            }
            return string.Join(".", parts);
        }

    }
}
