// Stand-in store for SQL Server and Analysis Services: the helper that every stand-in in stubs/ uses.
// One folder holds every catalog of every server name: SQLSERVER_STANDIN_DATA names it, the current
// folder when it is unset. Catalog N is the SQLite file N.db there; it opens attached as dbo, so that
// its tables answer both as Table and as dbo.Table.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace StandIn
{
    public static class Store
    {
        public static string Folder
        {
            get { return Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DATA") ?? Directory.GetCurrentDirectory(); }
        }

        public static List<string> Catalogs()
        {
            if (!Directory.Exists(Folder))
            {
                throw new IOException("A network-related error occurred: the server was not found (no folder " + Folder + ")");
            }
            List<string> catalogs = new List<string>();
            foreach (string file in Directory.GetFiles(Folder, "*.db"))
            {
                catalogs.Add(Path.GetFileNameWithoutExtension(file));
            }
            catalogs.Sort(StringComparer.OrdinalIgnoreCase);
            return catalogs;
        }

        public static string CatalogOf(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object catalog;
            builder.TryGetValue("Initial Catalog", out catalog);
            return (string)catalog;
        }

        public static SqliteConnection Open(string catalog)
        {
            if (!Catalogs().Contains(catalog))
            {
                throw new IOException("Cannot open database \"" + catalog + "\": there is no " + catalog + ".db in " + Folder);
            }
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            SqliteCommand attach = connection.CreateCommand();
            attach.CommandText = "ATTACH DATABASE @file AS dbo";
            attach.Parameters.AddWithValue("@file", Path.Combine(Folder, catalog + ".db"));
            attach.ExecuteNonQuery();
            return connection;
        }
    }
}

namespace StandIn
{
    /// <summary>A client connection of a stand-in: Open opens the catalog that the connection string's Initial Catalog names.</summary>
    public class CatalogConnection
    {
        private string _connectionString;
        private SqliteConnection _catalog;

        public CatalogConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void Open()
        {
            _catalog = Store.Open(Store.CatalogOf(_connectionString));
        }

        public SqliteConnection Catalog
        {
            get { return _catalog; }
        }
    }
}
