/*
 * Builds a SQLite catalog in a fresh temporary folder, points the store's folder variable at it,
 * and checks that TablePath lists catalogs, connects to one and walks a table's foreign keys into
 * a tree. xUnit constructs the class anew for every test, so each test gets its own folder. The
 * last test repoints the variable at a folder that does not exist.
 */
using System;
using System.IO;
using CALSANEX.Business.History.Core;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CALSANEX.Business.History.Core.Tests
{
    public class TablePathTests
    {
        // Customer <- Orders (composite key) <- Line, which also references itself; Husband and Wife reference each other.
        private const string Schema =
            "create table Customer(Id integer primary key, Name text);" +
            "create table Orders(Region text, Number int, CustomerId int references Customer(Id), primary key(Region, Number));" +
            "create table Line(Id int primary key, Region text, Number int, Parent int references Line(Id), foreign key(Region, Number) references Orders(Region, Number));" +
            "create table Husband(Id int primary key, WifeId int references Wife(Id));" +
            "create table Wife(Id int primary key, HusbandId int references Husband(Id));";

        public TablePathTests()
        {
            // A new folder per construction keeps one test's catalogs from reaching another.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // The variable is process-wide, so it stays set after the test until the next
            // constructor overwrites it.
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DATA", folder);
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "Shop.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = Schema;
                command.ExecuteNonQuery();
            }
            File.WriteAllBytes(Path.Combine(folder, "Archive.db"), new byte[0]);
        }

        [Fact]
        public void GetDatabaseListListsTheCatalogs()
        {
            // Archive.db is an empty file, yet it still ends in .db, so it is listed as a catalog
            // next to Shop; the expected order is alphabetical.
            Assert.Equal(new[] { "Archive", "Shop" }, new TablePath().GetDatabaseList("localhost", ServerAuthMode.SqlServer, "user", "password"));
        }

        [Fact]
        public void ConnectToDatabaseConnects()
        {
            Assert.True(new TablePath().ConnectToDatabase("localhost", "Shop", ServerAuthMode.Integrated, null, null));
            // There is no Missing.db in the folder, so connecting must answer false rather than
            // throw.
            Assert.False(new TablePath().ConnectToDatabase("localhost", "Missing", ServerAuthMode.Integrated, null, null));
        }

        [Fact]
        public void AnalyseDatabaseByBuildsTheForeignKeyTree()
        {
            TablePath path = new TablePath();
            path.ConnectToDatabase("localhost", "Shop", ServerAuthMode.Integrated, null, null);

            TablePath root = path.AnalyseDatabaseBy("Customer", "dbo");

            // A key is written as its column names, each in brackets, concatenated in key order.
            Assert.Equal("[Id]", root.PrimaryKey);
            // Depth counts the levels below a node: Line has 0, Orders 1 and Customer 2.
            Assert.Equal(2, root.Depth);
            TablePath orders = Assert.Single(root.Childs);
            Assert.Equal("Orders", orders.TableName);
            Assert.Equal("[Region][Number]", orders.PrimaryKey);
            // Orders references Customer through its CustomerId column, yet ParentKey is [Id], so
            // it names the parent's referenced columns, not the child's.
            Assert.Equal("[Id]", orders.ParentKey);
            Assert.Equal(1, orders.Depth);
            TablePath line = Assert.Single(orders.Childs);
            Assert.Equal("Line", line.TableName);
            Assert.Equal("[Region][Number]", line.ParentKey);
            // Line's Parent column references Line itself, yet Line still gets no child.
            Assert.Empty(line.Childs);
            Assert.Equal(0, line.Depth);
        }

        [Fact]
        public void AnalyseDatabaseByStopsAtATableAlreadyOnThePath()
        {
            TablePath path = new TablePath();
            path.ConnectToDatabase("localhost", "Shop", ServerAuthMode.Integrated, null, null);

            // Husband references Wife and Wife references Husband; Wife gets no child because
            // Husband is already on the path from the root, which keeps the walk from looping.
            TablePath wife = Assert.Single(path.AnalyseDatabaseBy("Husband", "dbo").Childs);

            Assert.Equal("Wife", wife.TableName);
            Assert.Empty(wife.Childs);
        }

        [Fact]
        public void WithoutTheStoreFolderNothingConnects()
        {
            // Points the variable at a folder that is never created; the test expects an empty
            // list and false, not an exception.
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DATA", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

            Assert.Empty(new TablePath().GetDatabaseList("localhost", ServerAuthMode.Integrated, null, null));
            Assert.False(new TablePath().ConnectToDatabase("localhost", "Shop", ServerAuthMode.Integrated, null, null));
        }
    }
}
