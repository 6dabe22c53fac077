/*
 * Checks the SSIS packages that the package builders save as .dtsx files by loading them as XML
 * and following their components, paths and column mappings. Each test gets a fresh temporary
 * folder that is both the store folder and the current directory. A catalog written under a
 * relative file name is therefore the one the builders read, and the packages they save land
 * beside it, where XDocument.Load finds them by bare name.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CALSANEX.Technical.History.PackageBuilder.Tests
{
    public class PackageBuilderTests
    {
        /// <summary>
        /// Its Initial Catalog, AdventureWorksDW, names the file that createCatalog writes.
        /// </summary>
        private const string Connection = "Provider=SQLOLEDB.1;Initial Catalog=AdventureWorksDW;Data Source=dbserver.example";

        public PackageBuilderTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DATA", folder);
            // The current directory is process-wide too; setting it makes relative paths in both
            // the builders and these helpers resolve into this test's folder.
            Environment.CurrentDirectory = folder;
        }

        private static void createCatalog(string schema)
        {
            // GetFullPath resolves against the current directory set in the constructor, so the
            // file lands in the store folder as catalog AdventureWorksDW.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.GetFullPath("AdventureWorksDW.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = schema;
                command.ExecuteNonQuery();
            }
        }

        private static void createAdventureWorksDW()
        {
            // The schema script is read from the test's output folder, beside the test assembly.
            createCatalog(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AdventureWorksDW.sql")));
        }

        private static XElement component(XDocument package, string name)
        {
            // Single throws unless exactly one component carries this Name.
            return package.Descendants("Component").Single(c => (string)c.Attribute("Name") == name);
        }

        /// <summary>The paths that join an output of one component to an input of the other.</summary>
        private static XElement[] paths(XDocument package, XElement from, XElement to)
        {
            // A path matches when its StartID is the ID of one of from's outputs and its EndID is
            // the ID of one of to's inputs.
            return package.Descendants("Path").Where(path =>
                from.Elements("Output").Any(o => (string)o.Attribute("ID") == (string)path.Attribute("StartID")) &&
                to.Elements("Input").Any(i => (string)i.Attribute("ID") == (string)path.Attribute("EndID"))).ToArray();
        }

        /// <summary>The input columns of a flat-file destination, each mapped to the external metadata column of its name.</summary>
        private static string[] mappedColumns(XElement destination)
        {
            // A column counts only if its ExternalMetadataColumnID points at an external column of
            // the same Name, so a column mapped to a differently named external column is left
            // out.
            return destination.Descendants("InputColumn").Where(column => destination.Descendants("ExternalMetadataColumn").Any(external =>
                (string)external.Attribute("ID") == (string)column.Attribute("ExternalMetadataColumnID") && (string)external.Attribute("Name") == (string)column.Attribute("Name")))
                .Select(column => (string)column.Attribute("Name")).ToArray();
        }

        [Fact]
        public void SimpleExportJoinsTheSourceToTheFlatFile()
        {
            createAdventureWorksDW();

            // The constructor alone builds and saves the package, which is then read from the
            // current directory.
            new SimpleExport("Simple");

            XDocument package = XDocument.Load("Simple.dtsx");
            // The source is found by its class ID rather than by its name.
            XElement source = package.Descendants("Component").Single(c => (string)c.Attribute("ComponentClassID") == "DTSAdapter.OleDbSource");
            XElement destination = component(package, "Flat File Destination");
            Assert.Equal("SourceToDestination", (string)Assert.Single(paths(package, source, destination)).Attribute("Name"));
            Assert.Equal(new[] { "ProductKey", "SalesOrderNumber", "SalesAmount" },
                package.Descendants("FlatFileColumn").Select(c => (string)c.Attribute("Name")));
            // Each flat-file column must carry the data type of the source output column in the
            // same position.
            Assert.Equal(source.Descendants("OutputColumn").Select(c => (string)c.Attribute("DataType")),
                package.Descendants("FlatFileColumn").Select(c => (string)c.Attribute("DataType")));
            Assert.Equal(new[] { "ProductKey", "SalesOrderNumber", "SalesAmount" }, mappedColumns(destination));
        }

        [Fact]
        public void MulticastExportSortsMergesAndWritesTheFacts()
        {
            createAdventureWorksDW();

            new MulticastExport().Export();

            XDocument package = XDocument.Load("ZBILAB.History.dtsx");
            XElement multicast = component(package, "MLT FactInternetSales");
            XElement firstSort = component(package, "SRT First Sort");
            XElement secondSort = component(package, "SRT Second Sort");
            XElement merge = component(package, "MRG Join Fact with Ref");
            Assert.Single(paths(package, component(package, "OLE select from Fact InternetSales"), multicast));
            Assert.Single(paths(package, multicast, firstSort));
            Assert.Single(paths(package, component(package, "OLE select Product"), secondSort));
            Assert.Single(paths(package, multicast, component(package, "FLF Fact Destination")));
            // Different StartIDs show that the multicast feeds the first sort and the destination
            // from two separate outputs.
            Assert.NotEqual(paths(package, multicast, firstSort)[0].Attribute("StartID").Value,
                paths(package, multicast, component(package, "FLF Fact Destination"))[0].Attribute("StartID").Value);
            foreach (XElement sort in new[] { firstSort, secondSort })
            {
                XElement key = Assert.Single(sort.Descendants("InputColumn"));
                Assert.Equal("ProductKey", (string)key.Attribute("Name"));
                // NewSortKeyPosition 1 makes ProductKey the first sort key of each sort, so both
                // inputs of the merge join are ordered on the same column.
                Assert.Equal("1", key.Elements("Property").Single(p => (string)p.Attribute("Name") == "NewSortKeyPosition").Value);
            }
            Assert.Single(paths(package, firstSort, merge));
            Assert.Single(paths(package, secondSort, merge));
            Assert.Equal(2, merge.Elements("Input").Count());
            Assert.Equal("DTSTransform.MergeJoin", (string)merge.Attribute("ComponentClassID"));
            Assert.Equal(new[] { "ProductKey", "SalesOrderNumber", "SalesAmount" }, mappedColumns(component(package, "FLF Fact Destination")));
        }

        [Fact]
        public void HistoryExportSelectsTheFilteredRowsOfTheQuotedRootTable()
        {
            createAdventureWorksDW();
            HistoryExport export = new HistoryExport();
            export.CreatePackage(Connection);

            // The table comes as schema.name without brackets; the test expects each part
            // bracketed separately and the filter placed after where.
            export.InitialiseDataFlow("dbo.FactInternetSales", "ProductKey", "ProductKey > 300", null, null);
            export.SavePackage();

            XElement source = component(XDocument.Load("_CALSANEX.History.dtsx"), "OLE dbo.FactInternetSales");
            Assert.Equal("Select * from [dbo].[FactInternetSales] where ProductKey > 300", source.Elements("Property").Single(p => (string)p.Attribute("Name") == "SqlCommand").Value);
            Assert.Equal(3, source.Descendants("OutputColumn").Count());
        }

        [Fact]
        public void ASourceTableMissingFromTheCatalogFails()
        {
            // The catalog holds only DimProduct, so the table the export selects from is missing,
            // and the SQLite error must reach the caller.
            createCatalog("CREATE TABLE DimProduct (ProductKey INT)");

            Assert.ThrowsAny<SqliteException>(() => new SimpleExport("Simple"));
        }
    }
}
