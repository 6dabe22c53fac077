/*
 * Builds, in a single constructor call, an SSIS package with one Data Flow task that copies every
 * row of a fact table from an OLE DB source into a delimited flat file, then saves it as a .dtsx
 * file named after the package. The steps depend on order. The source's metadata must be read
 * before the path is attached. The path must exist before file columns can be derived from its
 * virtual input. The file columns must exist before the destination reinitialises its metadata and
 * its input columns are mapped by name.
 */
using System;
using System.Linq;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;

namespace CALSANEX.Technical.History.PackageBuilder
{
    public class SimpleExport
    {
        /// <summary>
        /// The name is used both as the package name and as the base of the output file name, for
        /// example "Sales" is saved as "Sales.dtsx" in the current directory.
        /// </summary>
        public SimpleExport(string name)
        {
            Package p = new Package();
            p.Name = name;
            p.CreatorComputerName = Environment.MachineName;
            p.CreatorName = Environment.UserName;
            TaskHost taskhost = (TaskHost)p.Executables.Add("DTS.Pipeline");
            taskhost.Name = "Main Data Flow";
            MainPipe mainpipe = (MainPipe)taskhost.InnerObject;
                        
            ConnectionManager sourceCM =  p.Connections.Add("OLEDB");
            sourceCM.Name = "AdventureDWSource";
            sourceCM.ConnectionString = @"Provider=SQLOLEDB.1;Password=<password>;Persist Security Info=True;User ID=myuser;Initial Catalog=AdventureWorksDW;Data Source=dbserver.example";
            IDTSComponentMetaData100 oledbDatasource = mainpipe.ComponentMetaDataCollection.New();
            oledbDatasource.ComponentClassID = "DTSAdapter.OleDbSource";
            CManagedComponentWrapper sourceInstance = oledbDatasource.Instantiate();
            sourceInstance.ProvideComponentProperties();
            oledbDatasource.RuntimeConnectionCollection[0].ConnectionManagerID = sourceCM.ID;
            oledbDatasource.RuntimeConnectionCollection[0].ConnectionManager = Microsoft.SqlServer.Dts.Runtime.DtsConvert.GetExtendedInterface(sourceCM);
            sourceInstance.SetComponentProperty("AccessMode", (int)AccessMode.SQLCommand);
            sourceInstance.SetComponentProperty("SqlCommand", "Select * from FactInternetSales");
            // The source's output columns are built by running the query over the open connection,
            // and the rest of the constructor derives everything from those columns.
            sourceInstance.AcquireConnections(null);
            sourceInstance.ReinitializeMetaData();
            sourceInstance.ReleaseConnections();
            
            ConnectionManager destinationFile = p.Connections.Add("FLATFILE");
            destinationFile.ConnectionString = "test.txt";
            destinationFile.Name = "destinationFile";
            // These settings describe a file without a header row and with one row per line, with
            // text values wrapped in double quotes.
            destinationFile.Properties["Format"].SetValue(destinationFile, "delimited");
            destinationFile.Properties["DataRowsToSkip"].SetValue(destinationFile, 0);
            destinationFile.Properties["ColumnNamesInFirstDataRow"].SetValue(destinationFile, false);
            destinationFile.Properties["RowDelimiter"].SetValue(destinationFile, "\r\n");
            destinationFile.Properties["TextQualifier"].SetValue(destinationFile, "\"");

            IDTSComponentMetaData100 flatFileDestination = mainpipe.ComponentMetaDataCollection.New();
            flatFileDestination.ComponentClassID = "DTSAdapter.FlatFileDestination";
            flatFileDestination.Name = "Flat File Destination";
            flatFileDestination.Description = "Flat file destination";
            CManagedComponentWrapper destInstance = flatFileDestination.Instantiate();
            destInstance.ProvideComponentProperties();
            
            // The destination writes through the flat file connection above, so its ID and
            // extended interface are bound here.
            flatFileDestination.RuntimeConnectionCollection[0].ConnectionManagerID = destinationFile.ID;
            flatFileDestination.RuntimeConnectionCollection[0].ConnectionManager = Microsoft.SqlServer.Dts.Runtime.DtsConvert.GetExtendedInterface(destinationFile);

            IDTSOutput100 output = oledbDatasource.OutputCollection[0];
            IDTSInput100 destInput = flatFileDestination.InputCollection[0];

            IDTSPath100 path1 = mainpipe.PathCollection.New();
            // Attaching the path makes the source's output columns appear in the destination's
            // virtual input, which the loop below reads.
            path1.AttachPathAndPropagateNotifications(output, destInput);
            path1.Name = "SourceToDestination";

            Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSConnectionManagerFlatFile100 cmff = (Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSConnectionManagerFlatFile100)destinationFile.InnerObject;
            IDTSVirtualInputColumnCollection100 inputCollection = flatFileDestination.InputCollection[0].GetVirtualInput().VirtualInputColumnCollection;
            // Each upstream column becomes one file column with the same name, type, precision and
            // scale. Each column is also marked read-only so it enters the destination's input
            // column collection.
            for (int i = 0; i < inputCollection.Count; i++)
            {
                Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSConnectionManagerFlatFileColumn100 cffc = cmff.Columns.Add();
                cffc.DataType = inputCollection[i].DataType;
                cffc.DataPrecision = inputCollection[i].Precision;
                cffc.DataScale = inputCollection[i].Scale;
                Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSName100 o = (Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSName100)cffc;
                o.Name = inputCollection[i].Name;
                destInstance.SetUsageType(destInput.ID, destInput.GetVirtualInput(), inputCollection[i].LineageID, DTSUsageType.UT_READONLY);
            }

            destInstance.AcquireConnections(null);
            // This call builds the destination's external metadata columns from the file columns
            // just added, so it must come after the loop.
            destInstance.ReinitializeMetaData();
            foreach (IDTSInputColumn100 ic in destInput.InputColumnCollection)
            {
                // Each input column is looked up by name among the external columns, which works
                // because each file column was given the name of its upstream column.
                destInstance.MapInputColumn(destInput.ID, ic.ID, destInput.ExternalMetadataColumnCollection[ic.Name].ID);
            }
            destInstance.ReleaseConnections();

            // The package is saved only after every step above succeeds, so any failure in the
            // constructor leaves no file behind.
            Application app1 = new Application();
            app1.SaveToXml(name + ".dtsx", p, null);
        }
    }
}
