/*
 * Holds one pipeline column's buffer index, name and SQL Server Integration Services wrapper data
 * type as plain settable properties, with no checks on assigned values.
 */
using Microsoft.SqlServer.Dts.Runtime;

namespace CalsaNex.Technical.BI.ETL.Pipeline.Common
{
    public class ColumnInformation
    {
        private int _bufferIndex;
        /// <summary>
        /// Any int, including a negative one, is stored as given.
        /// </summary>
        public int BufferIndex
        { 
            get { return _bufferIndex; } 
            set { _bufferIndex = value; }
        }

        private string columnName;
        public string ColumnName
        { 
            get { return columnName; }
            set { columnName = value; }
        }

        private Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType _dataType;

        /// <summary>
        /// Fully qualified because the using directive imports Runtime, not its Wrapper namespace.
        /// </summary>
        public Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }

    }
}
