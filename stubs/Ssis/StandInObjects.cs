// Stand-in for SQL Server Integration Services (SSIS): SSIS, the host that loads and runs the parts'
// components and builds their packages, is not served and does not run here. These are the stand-in's
// own bases: every named object of the object model has an ID and a Name, and its collections make
// new objects with New() and find them by name.
using System.Collections.Generic;
using System.Threading;

namespace StandIn
{
    public class DtsObject : Microsoft.SqlServer.Dts.Runtime.Wrapper.IDTSName100
    {
        private static int _lastID;
        private int _id;
        private string _name;

        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        internal static int NextID()
        {
            return Interlocked.Increment(ref _lastID);
        }
    }

    public class DtsCollection<T> : List<T> where T : DtsObject, new()
    {
        public T New()
        {
            T item = new T();
            item.ID = DtsObject.NextID();
            Add(item);
            return item;
        }

        public T this[string name]
        {
            get { return Find(item => item.Name == name); }
        }
    }

    /// <summary>A column of the data flow as it flows from an output to the inputs that it reaches.</summary>
    public class DtsColumn : DtsObject
    {
        private int _lineageID;
        private Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType _dataType;
        private int _precision;
        private int _scale;

        public int LineageID
        {
            get { return _lineageID; }
            set { _lineageID = value; }
        }

        public Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }

        public int Precision
        {
            get { return _precision; }
            set { _precision = value; }
        }

        public int Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        internal T CopyTo<T>(T column) where T : DtsColumn
        {
            column.Name = Name;
            column.LineageID = LineageID;
            column.DataType = DataType;
            column.Precision = Precision;
            column.Scale = Scale;
            return column;
        }
    }
}
