/*
 * Pairs a column's name with its position in a buffer, as plain settable properties over private
 * fields.
 */
namespace CalsaNex.Technical.ETL.Pipeline.Common
{
    public class ColumnInformation
    {
        private int _bufferIndex;
        /// <summary>
        /// Setter stores any int unchanged, including negative values.
        /// </summary>
        public int BufferIndex
        {
            get
            {
                return _bufferIndex;
            }
            set
            {
                _bufferIndex = value;
            }
        }
        private string columnName;
        /// <summary>
        /// Null is accepted and stored as given.
        /// </summary>
        public string ColumnName
        {
            get
            {
                return columnName;
            }
            set
            {
                columnName = value;
            }
        }
        
    }
}
