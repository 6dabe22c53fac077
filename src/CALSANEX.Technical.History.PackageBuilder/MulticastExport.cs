/*
 * Builds and saves an SSIS package whose single Data Flow reads a sales fact table and a product
 * dimension from the same OLE DB connection. The fact rows are multicast into two branches. One
 * branch is sorted on ProductKey and merge-joined with the product rows, which are sorted on the
 * same key. The other branch is written to a comma-delimited flat file. The private fields carry
 * each component from the step that creates it to the later steps that connect to it, so Export
 * must call the add methods in the order shown.
 */
using System;
using System.Data.SqlClient;

using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;

namespace CALSANEX.Technical.History.PackageBuilder
{
    public class MulticastExport
    {
        private Package _p;
        private TaskHost _taskhost;
        private MainPipe _mainpipe;
        private ConnectionManager _sourceCM;
        private IDTSComponentMetaData100 _oledbDatasource;
        private CManagedComponentWrapper _sourceInstance;
        /// <summary>
        /// The fact source feeds this component. Output 0 goes to the first sort and output 1 goes
        /// to the flat file destination.
        /// </summary>
        private IDTSComponentMetaData100 _multicast1;
        private CManagedComponentWrapper _multicastInstance1;
        private IDTSPath100 _path1;
        private IDTSComponentMetaData100 _mergeJoin;
        private CManagedComponentWrapper _mergeJoinInstance;
        private IDTSComponentMetaData100 _pdtDatasource; 
        private CManagedComponentWrapper _pdtSourceInstance;
        private IDTSComponentMetaData100 _firstSort;
        private IDTSComponentMetaData100 _secondSort;
        private IDTSComponentMetaData100 _flatfileDestination;
        
        
        
        /// <summary>
        /// The order is required: the pipeline and connection come first, then both sources,
        /// because later steps attach paths from their outputs. The sorts must exist before the
        /// merge join, and addSort must run before addFactDestination, which takes the multicast's
        /// second output after the first one is connected.
        /// </summary>
        public void Export()
        {
            _p = new Package();
            _p.Name = "MulticastExport";
            // The machine and user names of the process running the builder are recorded as the
            // package's creator.
            _p.CreatorComputerName = Environment.MachineName;
            _p.CreatorName = Environment.UserName;

            addDataflow();
            addSourceCM();
            addSourceConnection();
            addMulticast();
            addPdtSource();
            addSort();
            addMerge();
            addFactDestination();
            
            Application app1 = new Application();
            
            // Saves to a fixed relative file name in the current directory.
            app1.SaveToXml("ZBILAB.History.dtsx", _p, null);
        }

        private void linkMulticastToFlatfile()
        {
            _mainpipe.PathCollection.New().AttachPathAndPropagateNotifications(_multicast1.OutputCollection[1], _flatfileDestination.InputCollection[0]);
        }

        /// <summary>
        /// Creates the flat file connection and destination and connects them to the multicast's
        /// second output. It then defines one file column per upstream column and maps every
        /// destination input column to the external column of the same name.
        /// </summary>
        private void addFactDestination()
        {
            ConnectionManager cm = _p.Connections.Add("FLATFILE");
            cm.Properties["ConnectionString"].SetValue(cm, "facts.txt");
            cm.Properties["Format"].SetValue(cm, "Delimited");
            cm.Properties["DataRowsToSkip"].SetValue(cm, 0);
            cm.Properties["ColumnNamesInFirstDataRow"].SetValue(cm, false);
            // This name is used below to look the connection up in the package's collection, so
            // the two must stay the same.
            cm.Properties["Name"].SetValue(cm, "FlatFileConnection");
            cm.Properties["RowDelimiter"].SetValue(cm, "\r\n");
            cm.Properties["TextQualifier"].SetValue(cm, "\"");
            
            _flatfileDestination = _mainpipe.ComponentMetaDataCollection.New();
            _flatfileDestination.ComponentClassID = "DTSAdapter.FlatFileDestination";
            CManagedComponentWrapper destInstance = _flatfileDestination.Instantiate();
            destInstance.ProvideComponentProperties();
            _flatfileDestination.Name = "FLF Fact Destination";
            _flatfileDestination.RuntimeConnectionCollection[0].ConnectionManagerID = _p.Connections["FlatFileConnection"].ID;
            _flatfileDestination.RuntimeConnectionCollection[0].ConnectionManager = Microsoft.SqlServer.Dts.Runtime.DtsConvert.GetExtendedInterface(_p.Connections["FlatFileConnection"]);
            
            _mainpipe.PathCollection.New().AttachPathAndPropagateNotifications(_multicast1.OutputCollection[1], _flatfileDestination.InputCollection[0]);
            // The virtual input lists the columns that reach this input through the path just
            // attached, so the path must exist before this line.
            IDTSVirtualInputColumnCollection100 inputCollection = _flatfileDestination.InputCollection[0].GetVirtualInput().VirtualInputColumnCollection;
            Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSConnectionManagerFlatFile100 cmff = (cm.InnerObject as Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSConnectionManagerFlatFile100);

            for (int i=0; i< inputCollection.Count; i++)
            {
                Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSConnectionManagerFlatFileColumn100 cffc = cmff.Columns.Add();
                // Every column ends with a comma except the last, which ends the row. With three
                // input columns, i = 0 and 1 get "," and i = 2 gets "\r\n". With no columns the
                // file gets no column definitions.
                if (i == inputCollection.Count - 1)
                {
                    cffc.ColumnDelimiter = "\r\n";
                }
                else
                {
                    cffc.ColumnDelimiter = ",";
                }
                cffc.ColumnType = "Delimited";
                
                cffc.DataType = inputCollection[i].DataType;
                cffc.DataPrecision = inputCollection[i].Precision;
                cffc.DataScale = inputCollection[i].Scale;
                Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSName100 o = (cffc as Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSName100);
                o.Name = inputCollection[i].Name;
                // Read-only usage puts each upstream column into the input column collection,
                // which the mapping loop below iterates.
                destInstance.SetUsageType(_flatfileDestination.InputCollection[0].ID, _flatfileDestination.InputCollection[0].GetVirtualInput(), inputCollection[i].LineageID, DTSUsageType.UT_READONLY);
            }
            
            destInstance.AcquireConnections(null);
            // The file columns defined above must already exist here, because this call builds the
            // external metadata columns from them. The mapping loop looks those columns up by
            // input column name.
            destInstance.ReinitializeMetaData();
            

            
            foreach (IDTSInputColumn100 ic in _flatfileDestination.InputCollection[0].InputColumnCollection)
            {
                IDTSExternalMetadataColumn100 exMd = _flatfileDestination.InputCollection[0].ExternalMetadataColumnCollection[ic.Name];
                destInstance.MapInputColumn(_flatfileDestination.InputCollection[0].ID, ic.ID, exMd.ID);
            }
            
            destInstance.ReleaseConnections();
        }

        /// <summary>
        /// Builds a Merge Join with two inputs. The sorted fact branch goes to input 0, the sorted
        /// product rows go to input 1, and both are ordered by ProductKey.
        /// </summary>
        private void addMerge()
        {
            _mergeJoin = _mainpipe.ComponentMetaDataCollection.New();
            _mergeJoin.ComponentClassID = "DTSTransform.MergeJoin";
            _mergeJoinInstance = _mergeJoin.Instantiate();
            _mergeJoinInstance.ProvideComponentProperties();
            _mergeJoin.Name = "MRG Join Fact with Ref";
            
            IDTSPath100 path1 = _mainpipe.PathCollection.New();
            path1.AttachPathAndPropagateNotifications(_firstSort.OutputCollection[0], _mergeJoin.InputCollection[0]);
            
            IDTSPath100 path2 = _mainpipe.PathCollection.New();
            
            path2.AttachPathAndPropagateNotifications(_secondSort.OutputCollection[0], _mergeJoin.InputCollection[1]);

            // This call runs after both paths are attached, so the join's metadata is built from
            // the columns of both sorted inputs.
            _mergeJoinInstance.ReinitializeMetaData();
        }

        /// <summary>
        /// Adds two Sort components. One is fed by the multicast's first output and the other by
        /// the product source. Each uses ProductKey as sort key position 1, which gives the merge
        /// join two inputs ordered on the same key.
        /// </summary>
        private void addSort()
        {
            _firstSort = _mainpipe.ComponentMetaDataCollection.New();
            _firstSort.ComponentClassID = "DTSTransform.Sort";
            CManagedComponentWrapper sort = _firstSort.Instantiate();
            sort.ProvideComponentProperties();            
            _firstSort.Name = "SRT First Sort";
            _mainpipe.PathCollection.New().AttachPathAndPropagateNotifications(_multicast1.OutputCollection[0], _firstSort.InputCollection[0]);
            
            IDTSVirtualInput100 vInput = _firstSort.InputCollection[0].GetVirtualInput();
            // The lookup is by column name, so both queries must return a column named ProductKey.
            IDTSVirtualInputColumn100 vColumn = vInput.VirtualInputColumnCollection["ProductKey"];
            IDTSInputColumn100 sortcol = sort.SetUsageType(_firstSort.InputCollection[0].ID, vInput, vColumn.LineageID, DTSUsageType.UT_READONLY);
            // Position 1 makes ProductKey the first and only sort key. Any column left without a
            // position is only passed through.
            sort.SetInputColumnProperty(_firstSort.InputCollection[0].ID, sortcol.ID, "NewSortKeyPosition", 1);
            
            _secondSort = _mainpipe.ComponentMetaDataCollection.New();
            _secondSort.ComponentClassID = "DTSTransform.Sort";
            CManagedComponentWrapper sort2 = _secondSort.Instantiate();
            sort2.ProvideComponentProperties();
            _secondSort.Name = "SRT Second Sort";
            _mainpipe.PathCollection.New().AttachPathAndPropagateNotifications(_pdtDatasource.OutputCollection[0], _secondSort.InputCollection[0]);

            IDTSVirtualInput100 vInput2 = _secondSort.InputCollection[0].GetVirtualInput();
            IDTSVirtualInputColumn100 vColumn2 = vInput2.VirtualInputColumnCollection["ProductKey"];
            IDTSInputColumn100 sortcol2 = sort2.SetUsageType(_secondSort.InputCollection[0].ID, vInput2, vColumn2.LineageID, DTSUsageType.UT_READONLY);
            sort2.SetInputColumnProperty(_secondSort.InputCollection[0].ID, sortcol2.ID, "NewSortKeyPosition", 1);
        }

        /// <summary>
        /// Adds a second OLE DB source on the same connection manager as the fact source, so both
        /// queries run against the same database.
        /// </summary>
        private void addPdtSource()
        {
            _pdtDatasource = _mainpipe.ComponentMetaDataCollection.New();
            _pdtDatasource.ComponentClassID = "DTSAdapter.OLEDBSource";
            _pdtSourceInstance = _pdtDatasource.Instantiate();
            _pdtSourceInstance.ProvideComponentProperties();
            _pdtDatasource.RuntimeConnectionCollection[0].ConnectionManagerID = _sourceCM.ID;
            _pdtDatasource.RuntimeConnectionCollection[0].ConnectionManager = Microsoft.SqlServer.Dts.Runtime.DtsConvert.GetExtendedInterface(_sourceCM);
            _pdtSourceInstance.SetComponentProperty("AccessMode", (int)AccessMode.SQLCommand);
            _pdtSourceInstance.SetComponentProperty("SqlCommand", "Select * from DimProduct");
            _pdtDatasource.Name = "OLE select Product";
            _pdtDatasource.Description = "OLE select Product";
            _pdtSourceInstance.AcquireConnections(null);
            // This needs the open connection to read the column list of the product query, and the
            // sort attached later looks up ProductKey in that list.
            _pdtSourceInstance.ReinitializeMetaData();
            _pdtSourceInstance.ReleaseConnections();
            
        }

        private void addMulticast()
        {
            _multicast1 = _mainpipe.ComponentMetaDataCollection.New();
            _multicast1.ComponentClassID = "DTSTransform.Multicast";
            _multicastInstance1 = _multicast1.Instantiate();
            _multicastInstance1.ProvideComponentProperties();
            _multicast1.Name = "MLT FactInternetSales";
            // The path is kept in a field, but nothing else in the class reads it.
            _path1 = _mainpipe.PathCollection.New();

            // The fact source must already exist, because its first output becomes the multicast's
            // input.
            _path1.AttachPathAndPropagateNotifications(_oledbDatasource.OutputCollection[0], _multicast1.InputCollection[0]);
        }

        /// <summary>
        /// Sets up the fact source. ReinitializeMetaData runs its query while the connection is
        /// held open, which gives the source output columns before the multicast and the flat file
        /// columns are derived from them.
        /// </summary>
        private void addSourceConnection()
        {
            _oledbDatasource = _mainpipe.ComponentMetaDataCollection.New();
            _oledbDatasource.ComponentClassID = "DTSAdapter.OLEDBSource";
            _sourceInstance = _oledbDatasource.Instantiate();
            _sourceInstance.ProvideComponentProperties();
            _oledbDatasource.RuntimeConnectionCollection[0].ConnectionManagerID = _sourceCM.ID;
            _oledbDatasource.RuntimeConnectionCollection[0].ConnectionManager = Microsoft.SqlServer.Dts.Runtime.DtsConvert.GetExtendedInterface(_sourceCM);
            _sourceInstance.SetComponentProperty("AccessMode", (int)AccessMode.SQLCommand);
            _sourceInstance.SetComponentProperty("SqlCommand", "Select * from FactInternetSales");
            _oledbDatasource.Name = "OLE select from Fact InternetSales";
            _oledbDatasource.Description = "OLE select from Fact InternetSales";
            _sourceInstance.AcquireConnections(null);
            _sourceInstance.ReinitializeMetaData();
            _sourceInstance.ReleaseConnections();
        }

        private void addSourceCM()
        {
            // Both OLE DB sources bind to this single connection manager through the _sourceCM
            // field.
            _sourceCM = _p.Connections.Add("OLEDB");
            _sourceCM.Name = "AdventureDWSource";
            _sourceCM.ConnectionString = "Provider=SQLOLEDB.1;Password=<password>;Persist Security Info=True;User ID=myuser;Initial Catalog=AdventureWorksDW;Data Source=dbserver.example";
        }

        private void addDataflow()
        {
            // The task host wraps the Data Flow task. Its inner object is the pipeline that every
            // component and path in this class is added to.
            _taskhost = (TaskHost)_p.Executables.Add("DTS.Pipeline");
            _taskhost.Name = "DFT History";
            _mainpipe = (MainPipe)_taskhost.InnerObject;
        }
    }
}
