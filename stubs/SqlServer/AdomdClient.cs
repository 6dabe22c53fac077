// Stand-in for ADOMD.NET (Microsoft.AnalysisServices.AdomdClient): Analysis Services can't run here and
// an MDX engine would outgrow its one caller, so this plain stand-in reads the stand-in store
// (stubs/StandInStore): Initial Catalog names the catalog, and
// "select [Measures].[M] on columns from [C]" reads column M of table C, a cell per value of its first row.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.AnalysisServices.AdomdClient
{
    public class AdomdConnection : StandIn.CatalogConnection
    {
        public AdomdConnection(string connectionString) : base(connectionString)
        {
        }
    }

    public class AdomdCommand
    {
        private string _commandText;
        private AdomdConnection _connection;

        public AdomdCommand(string commandText, AdomdConnection connection)
        {
            _commandText = commandText;
            _connection = connection;
        }

        public CellSet ExecuteCellSet()
        {
            Match mdx = Regex.Match(_commandText, @"select\s+\[Measures\]\.\[([^\]]+)\]\s+on\s+columns\s+from\s+\[([^\]]+)\]", RegexOptions.IgnoreCase);
            if (!mdx.Success)
            {
                throw new System.NotSupportedException("The stand-in reads only: select [Measures].[M] on columns from [C]");
            }
            SqliteCommand command = _connection.Catalog.CreateCommand();
            command.CommandText = "select \"" + mdx.Groups[1].Value + "\" from \"" + mdx.Groups[2].Value + "\" limit 1";
            CellSet cells = new CellSet();
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        cells.Cells.Add(new Cell(reader.GetValue(i)));
                    }
                }
            }
            return cells;
        }
    }

    public class CellSet
    {
        private List<Cell> _cells = new List<Cell>();

        public List<Cell> Cells
        {
            get { return _cells; }
        }
    }

    public class Cell
    {
        private object _value;

        public Cell(object value)
        {
            _value = value;
        }

        public object Value
        {
            get { return _value; }
        }
    }
}
