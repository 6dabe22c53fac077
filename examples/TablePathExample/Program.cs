/*
 * Lists the server's databases, connects to the named database with integrated authentication and,
 * only if that succeeds, prints the TablePath tree that AnalyseDatabaseBy returns for the table
 * and schema, one line per node.
 */
using System;
using CALSANEX.Business.History.Core;

namespace TablePathExample
{
    // Usage: TablePathExample <server> <database> <table> <schema>
    class Program
    {
        static void Main(string[] args)
        {
            TablePath path = new TablePath();
            Console.WriteLine("Databases: " + string.Join(", ", path.GetDatabaseList(args[0], ServerAuthMode.Integrated, null, null)));
            bool connected = path.ConnectToDatabase(args[0], args[1], ServerAuthMode.Integrated, null, null);
            Console.WriteLine("Connected: " + connected);
            if (!connected)
            {
                return;
            }
            print(path.AnalyseDatabaseBy(args[2], args[3]), "");
        }

        /// <summary>
        /// Walks the tree depth first, printing a node before its Childs and indenting each level
        /// two more spaces.
        /// </summary>
        static void print(TablePath node, string indent)
        {
            Console.WriteLine(indent + node.Schema + "." + node.TableName + " PrimaryKey=" + node.PrimaryKey + " ParentKey=" + node.ParentKey + " Depth=" + node.Depth);
            foreach (TablePath child in node.Childs)
            {
                print(child, indent + "  ");
            }
        }
    }
}
