// Stand-in for the SSIS 2008 pipeline object model (Microsoft.SqlServer.Dts.Pipeline.Wrapper): the members
// that a package builder calls to lay out a data flow. SSIS does not run here; the stand-in keeps the
// layout, and knows of each component that it builds only what the layout rests on (see Components).
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using StandIn;
#if !NETFRAMEWORK
using Microsoft.Data.Sqlite;
#endif

namespace Microsoft.SqlServer.Dts.Pipeline.Wrapper
{
    public enum DTSUsageType
    {
        UT_IGNORED,
        UT_READONLY,
        UT_READWRITE
    }

    public class MainPipe
    {
        private DtsCollection<IDTSComponentMetaData100> _componentMetaDataCollection = new DtsCollection<IDTSComponentMetaData100>();
        private DtsCollection<IDTSPath100> _pathCollection = new DtsCollection<IDTSPath100>();

        public DtsCollection<IDTSComponentMetaData100> ComponentMetaDataCollection
        {
            get { return _componentMetaDataCollection; }
        }

        public DtsCollection<IDTSPath100> PathCollection
        {
            get { return _pathCollection; }
        }
    }

    public class IDTSComponentMetaData100 : DtsObject
    {
        private string _componentClassID;
        private string _description;
        private Dictionary<string, object> _customProperties = new Dictionary<string, object>();
        private DtsCollection<IDTSInput100> _inputCollection = new DtsCollection<IDTSInput100>();
        private DtsCollection<IDTSOutput100> _outputCollection = new DtsCollection<IDTSOutput100>();
        private DtsCollection<IDTSRuntimeConnection100> _runtimeConnectionCollection = new DtsCollection<IDTSRuntimeConnection100>();

        public string ComponentClassID
        {
            get { return _componentClassID; }
            set { _componentClassID = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        internal Dictionary<string, object> CustomProperties
        {
            get { return _customProperties; }
        }

        public DtsCollection<IDTSInput100> InputCollection
        {
            get { return _inputCollection; }
        }

        public DtsCollection<IDTSOutput100> OutputCollection
        {
            get { return _outputCollection; }
        }

        public DtsCollection<IDTSRuntimeConnection100> RuntimeConnectionCollection
        {
            get { return _runtimeConnectionCollection; }
        }

        public CManagedComponentWrapper Instantiate()
        {
            return new CManagedComponentWrapper(this);
        }
    }

    public class IDTSRuntimeConnection100 : DtsObject
    {
        private int _connectionManagerID;
        private ConnectionManager _connectionManager;

        public int ConnectionManagerID
        {
            get { return _connectionManagerID; }
            set { _connectionManagerID = value; }
        }

        public ConnectionManager ConnectionManager
        {
            get { return _connectionManager; }
            set { _connectionManager = value; }
        }
    }

    public class IDTSInput100 : DtsObject
    {
        private IDTSComponentMetaData100 _component;
        private IDTSOutput100 _source;
        private DtsCollection<IDTSInputColumn100> _inputColumnCollection = new DtsCollection<IDTSInputColumn100>();
        private DtsCollection<IDTSExternalMetadataColumn100> _externalMetadataColumnCollection = new DtsCollection<IDTSExternalMetadataColumn100>();

        internal IDTSComponentMetaData100 Component
        {
            get { return _component; }
            set { _component = value; }
        }

        /// <summary>The output that a path joins to this input.</summary>
        internal IDTSOutput100 Source
        {
            get { return _source; }
            set { _source = value; }
        }

        public DtsCollection<IDTSInputColumn100> InputColumnCollection
        {
            get { return _inputColumnCollection; }
        }

        public DtsCollection<IDTSExternalMetadataColumn100> ExternalMetadataColumnCollection
        {
            get { return _externalMetadataColumnCollection; }
        }

        /// <summary>The columns that reach this input: those of the output joined to it.</summary>
        public IDTSVirtualInput100 GetVirtualInput()
        {
            IDTSVirtualInput100 virtualInput = new IDTSVirtualInput100();
            if (Source != null)
            {
                foreach (IDTSOutputColumn100 column in Source.OutputColumnCollection)
                {
                    column.CopyTo(virtualInput.VirtualInputColumnCollection.New());
                }
            }
            return virtualInput;
        }
    }

    public class IDTSOutput100 : DtsObject
    {
        private IDTSComponentMetaData100 _component;
        private bool _attached;
        private DtsCollection<IDTSOutputColumn100> _outputColumnCollection = new DtsCollection<IDTSOutputColumn100>();

        internal IDTSComponentMetaData100 Component
        {
            get { return _component; }
            set { _component = value; }
        }

        internal bool Attached
        {
            get { return _attached; }
            set { _attached = value; }
        }

        public DtsCollection<IDTSOutputColumn100> OutputColumnCollection
        {
            get { return _outputColumnCollection; }
        }
    }

    public class IDTSVirtualInput100
    {
        private IDTSVirtualInputColumnCollection100 _virtualInputColumnCollection = new IDTSVirtualInputColumnCollection100();

        public IDTSVirtualInputColumnCollection100 VirtualInputColumnCollection
        {
            get { return _virtualInputColumnCollection; }
        }
    }

    public class IDTSVirtualInputColumnCollection100 : DtsCollection<IDTSVirtualInputColumn100>
    {
    }

    public class IDTSVirtualInputColumn100 : DtsColumn
    {
    }

    public class IDTSOutputColumn100 : DtsColumn
    {
    }

    public class IDTSExternalMetadataColumn100 : DtsColumn
    {
    }

    public class IDTSInputColumn100 : DtsColumn
    {
        private Dictionary<string, object> _properties = new Dictionary<string, object>();
        private int _externalMetadataColumnID;

        internal Dictionary<string, object> Properties
        {
            get { return _properties; }
        }

        internal int ExternalMetadataColumnID
        {
            get { return _externalMetadataColumnID; }
            set { _externalMetadataColumnID = value; }
        }
    }

    public class IDTSPath100 : DtsObject
    {
        private IDTSOutput100 _startPoint;
        private IDTSInput100 _endPoint;

        internal IDTSOutput100 StartPoint
        {
            get { return _startPoint; }
        }

        internal IDTSInput100 EndPoint
        {
            get { return _endPoint; }
        }

        /// <summary>Joins an output to an input; a component that passes its input on then gives its outputs the input's columns.</summary>
        public void AttachPathAndPropagateNotifications(IDTSOutput100 startPoint, IDTSInput100 endPoint)
        {
            _startPoint = startPoint;
            _endPoint = endPoint;
            startPoint.Attached = true;
            endPoint.Source = startPoint;
            IDTSComponentMetaData100 start = startPoint.Component;
            if (Components.Is(start, Components.Multicast) && start.OutputCollection.TrueForAll(output => output.Attached))
            {
                Components.AddOutput(start);
                Components.PassOn(start);
            }
            if (Components.PassesOn(endPoint.Component))
            {
                Components.PassOn(endPoint.Component);
            }
        }
    }

    public class CManagedComponentWrapper
    {
        private IDTSComponentMetaData100 _component;

        public CManagedComponentWrapper(IDTSComponentMetaData100 component)
        {
            _component = component;
        }

        /// <summary>Gives the component the inputs, outputs and runtime connections of its kind.</summary>
        public void ProvideComponentProperties()
        {
            int[] layout = Components.LayoutOf(_component);
            for (int i = 0; i < layout[0]; i++)
            {
                IDTSInput100 input = _component.InputCollection.New();
                input.Name = "Input " + (i + 1);
                input.Component = _component;
            }
            for (int i = 0; i < layout[1]; i++)
            {
                Components.AddOutput(_component);
            }
            for (int i = 0; i < layout[2]; i++)
            {
                _component.RuntimeConnectionCollection.New();
            }
        }

        public void SetComponentProperty(string propertyName, object propertyValue)
        {
            _component.CustomProperties[propertyName] = propertyValue;
        }

        public void AcquireConnections(object transaction)
        {
        }

        public void ReleaseConnections()
        {
        }

        /// <summary>OLE DB source: an output column per column of its SqlCommand's result, read from the stand-in store.
        /// Flat File Destination: an external metadata column per column of its flat-file connection.</summary>
        public void ReinitializeMetaData()
        {
            if (Components.Is(_component, Components.OleDbSource))
            {
#if NETFRAMEWORK
                throw new NotSupportedException("The stand-in store is not served for .NET Framework: build for netstandard2.0");
#else
                string catalog = Store.CatalogOf(_component.RuntimeConnectionCollection[0].ConnectionManager.ConnectionString);
                using (SqliteConnection connection = Store.Open(catalog))
                {
                    SqliteCommand command = connection.CreateCommand();
                    command.CommandText = (string)_component.CustomProperties["SqlCommand"];
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        DtsCollection<IDTSOutputColumn100> columns = _component.OutputCollection[0].OutputColumnCollection;
                        columns.Clear();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            IDTSOutputColumn100 column = columns.New();
                            column.Name = reader.GetName(i);
                            column.LineageID = column.ID;
                            column.DataType = Components.DataTypeOf(reader.GetDataTypeName(i));
                        }
                    }
                }
#endif
            }
            else if (Components.Is(_component, Components.FlatFileDestination))
            {
                IDTSConnectionManagerFlatFile100 flatFile = (IDTSConnectionManagerFlatFile100)_component.RuntimeConnectionCollection[0].ConnectionManager.InnerObject;
                DtsCollection<IDTSExternalMetadataColumn100> columns = _component.InputCollection[0].ExternalMetadataColumnCollection;
                columns.Clear();
                foreach (IDTSConnectionManagerFlatFileColumn100 flatFileColumn in flatFile.Columns)
                {
                    IDTSExternalMetadataColumn100 column = columns.New();
                    column.Name = flatFileColumn.Name;
                    column.DataType = flatFileColumn.DataType;
                    column.Precision = flatFileColumn.DataPrecision;
                    column.Scale = flatFileColumn.DataScale;
                }
            }
            else
            {
                Components.PassOn(_component);
            }
        }

        /// <summary>Makes an input column of the virtual input column with that lineage.</summary>
        public IDTSInputColumn100 SetUsageType(int inputID, IDTSVirtualInput100 virtualInput, int lineageID, DTSUsageType usageType)
        {
            IDTSVirtualInputColumn100 virtualColumn = virtualInput.VirtualInputColumnCollection.Find(column => column.LineageID == lineageID);
            return virtualColumn.CopyTo(inputOf(inputID).InputColumnCollection.New());
        }

        public void SetInputColumnProperty(int inputID, int inputColumnID, string propertyName, object propertyValue)
        {
            inputOf(inputID).InputColumnCollection.Find(column => column.ID == inputColumnID).Properties[propertyName] = propertyValue;
        }

        public void MapInputColumn(int inputID, int inputColumnID, int externalMetadataColumnID)
        {
            inputOf(inputID).InputColumnCollection.Find(column => column.ID == inputColumnID).ExternalMetadataColumnID = externalMetadataColumnID;
        }

        private IDTSInput100 inputOf(int inputID)
        {
            return _component.InputCollection.Find(input => input.ID == inputID);
        }
    }

    /// <summary>What the stand-in knows of the components it builds, by class ID (without case).</summary>
    internal static class Components
    {
        internal const string OleDbSource = "DTSAdapter.OLEDBSource";
        internal const string FlatFileDestination = "DTSAdapter.FlatFileDestination";
        internal const string Multicast = "DTSTransform.Multicast";

        // inputs, outputs, runtime connections
        private static Dictionary<string, int[]> _layouts = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            { OleDbSource, new[] { 0, 1, 1 } },
            { FlatFileDestination, new[] { 1, 0, 1 } },
            { Multicast, new[] { 1, 1, 0 } },
            { "DTSTransform.Sort", new[] { 1, 1, 0 } },
            { "DTSTransform.MergeJoin", new[] { 2, 1, 0 } }
        };

        internal static int[] LayoutOf(IDTSComponentMetaData100 component)
        {
            int[] layout;
            if (!_layouts.TryGetValue(component.ComponentClassID, out layout))
            {
                throw new ArgumentException("The stand-in does not know the component " + component.ComponentClassID);
            }
            return layout;
        }

        internal static bool Is(IDTSComponentMetaData100 component, string classID)
        {
            return string.Equals(component.ComponentClassID, classID, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Multicast, Sort and Merge Join pass their (first) input's columns on.</summary>
        internal static bool PassesOn(IDTSComponentMetaData100 component)
        {
            return component.InputCollection.Count > 0 && component.OutputCollection.Count > 0;
        }

        internal static void PassOn(IDTSComponentMetaData100 component)
        {
            foreach (IDTSOutput100 output in component.OutputCollection)
            {
                output.OutputColumnCollection.Clear();
                foreach (IDTSVirtualInputColumn100 column in component.InputCollection[0].GetVirtualInput().VirtualInputColumnCollection)
                {
                    column.CopyTo(output.OutputColumnCollection.New());
                }
            }
        }

        internal static void AddOutput(IDTSComponentMetaData100 component)
        {
            IDTSOutput100 output = component.OutputCollection.New();
            output.Name = "Output " + component.OutputCollection.Count;
            output.Component = component;
        }

        internal static DataType DataTypeOf(string declaredType)
        {
            string type = (declaredType ?? "").ToUpperInvariant();
            if (type.Contains("BIGINT"))
            {
                return DataType.DT_I8;
            }
            if (type.Contains("INT"))
            {
                return DataType.DT_I4;
            }
            if (type.Contains("DATE") || type.Contains("TIME"))
            {
                return DataType.DT_DBTIMESTAMP;
            }
            if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB"))
            {
                return DataType.DT_R8;
            }
            if (type.Contains("MONEY") || type.Contains("DEC") || type.Contains("NUM"))
            {
                return DataType.DT_NUMERIC;
            }
            return DataType.DT_WSTR;
        }
    }
}
