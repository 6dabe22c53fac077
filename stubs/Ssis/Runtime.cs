// Stand-in for the SSIS runtime (Microsoft.SqlServer.Dts.Runtime, .Runtime.Wrapper): packages, their data-flow
// tasks and connection managers, as a package builder and a component's editor call them. SSIS does not run
// here: Application.SaveToXml writes the package as plain XML of the stand-in's own, not as SSIS's .dtsx format.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using StandIn;

namespace Microsoft.SqlServer.Dts.Runtime
{
    public class Package : DtsObject
    {
        private string _creatorComputerName;
        private string _creatorName;
        private Executables _executables = new Executables();
        private Connections _connections = new Connections();

        public string CreatorComputerName
        {
            get { return _creatorComputerName; }
            set { _creatorComputerName = value; }
        }

        public string CreatorName
        {
            get { return _creatorName; }
            set { _creatorName = value; }
        }

        public Executables Executables
        {
            get { return _executables; }
        }

        public Connections Connections
        {
            get { return _connections; }
        }
    }

    public class Executables : DtsCollection<TaskHost>
    {
        /// <summary>Adds a task; the stand-in knows the data-flow task, DTS.Pipeline, whose inner object is its MainPipe.</summary>
        public TaskHost Add(string moniker)
        {
            // Any other moniker throws here, where SSIS also accepts others, such as
            // STOCK:PipelineTask.
            if (moniker != "DTS.Pipeline")
            {
                throw new ArgumentException("The stand-in does not know the task " + moniker);
            }
            return New();
        }
    }

    public class TaskHost : DtsObject
    {
        private MainPipe _innerObject = new MainPipe();

        public object InnerObject
        {
            get { return _innerObject; }
        }
    }

    public class Connections : DtsCollection<ConnectionManager>
    {
        public ConnectionManager Add(string connectionType)
        {
            ConnectionManager connectionManager = New();
            connectionManager.CreationName = connectionType;
            return connectionManager;
        }
    }

    public class ConnectionManager : DtsObject
    {
        private string _creationName;
        private string _connectionString;
        private Dictionary<string, object> _properties = new Dictionary<string, object>();
        private IDTSConnectionManagerFlatFile100 _flatFile = new IDTSConnectionManagerFlatFile100();

        internal string CreationName
        {
            get { return _creationName; }
            set { _creationName = value; }
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        internal Dictionary<string, object> PropertyValues
        {
            get { return _properties; }
        }

        public DtsProperties Properties
        {
            // Each read gives a new DtsProperties whose indexer takes any name, where SSIS looks
            // the name up among the connection manager's own properties.
            get { return new DtsProperties(); }
        }

        /// <summary>The flat-file connection of a FLATFILE connection manager.</summary>
        public object InnerObject
        {
            get { return CreationName == "FLATFILE" ? _flatFile : null; }
        }
    }

    public class DtsProperties
    {
        public DtsProperty this[string name]
        {
            get { return new DtsProperty(name); }
        }
    }

    /// <summary>Name and ConnectionString set the connection manager's own; other properties are kept as given.</summary>
    public class DtsProperty
    {
        private string _name;

        public DtsProperty(string name)
        {
            _name = name;
        }

        public void SetValue(object o, object value)
        {
            ConnectionManager connectionManager = (ConnectionManager)o;
            if (_name == "Name")
            {
                connectionManager.Name = (string)value;
            }
            else if (_name == "ConnectionString")
            {
                connectionManager.ConnectionString = (string)value;
            }
            else
            {
                // Other names are only kept in PropertyValues, which SaveToXml writes out, where
                // SSIS sets that property on the connection manager itself.
                connectionManager.PropertyValues[_name] = value;
            }
        }
    }

    public class DtsConvert
    {
        public static ConnectionManager GetExtendedInterface(ConnectionManager connectionManager)
        {
            // Returns its argument unchanged, where SSIS returns the connection manager's native
            // wrapper interface.
            return connectionManager;
        }
    }

    /// <summary>
    /// Has no members here, unlike the SSIS collection of a container's variables.
    /// </summary>
    public class Variables
    {
    }

    public class Application
    {
        /// <summary>
        /// The events argument is ignored here, where SSIS reports to it while saving.
        /// </summary>
        public void SaveToXml(string fileName, Package package, object events)
        {
            new XElement("Package", named(package),
                new XAttribute("CreatorName", package.CreatorName ?? ""),
                new XAttribute("CreatorComputerName", package.CreatorComputerName ?? ""),
                package.Connections.Select(cm => new XElement("ConnectionManager", named(cm),
                    new XAttribute("CreationName", cm.CreationName),
                    new XAttribute("ConnectionString", cm.ConnectionString ?? ""),
                    cm.PropertyValues.Select(property => new XElement("Property", new XAttribute("Name", property.Key), property.Value)),
                    cm.InnerObject == null ? null : ((IDTSConnectionManagerFlatFile100)cm.InnerObject).Columns.Select(column => new XElement("FlatFileColumn", named(column),
                        new XAttribute("DataType", column.DataType),
                        new XAttribute("ColumnDelimiter", column.ColumnDelimiter ?? ""),
                        new XAttribute("ColumnType", column.ColumnType ?? ""))))),
                package.Executables.Select(task => new XElement("TaskHost", named(task),
                    ((MainPipe)task.InnerObject).ComponentMetaDataCollection.Select(component => new XElement("Component", named(component),
                        new XAttribute("ComponentClassID", component.ComponentClassID),
                        new XAttribute("Description", component.Description ?? ""),
                        component.CustomProperties.Select(property => new XElement("Property", new XAttribute("Name", property.Key), property.Value)),
                        component.RuntimeConnectionCollection.Select(connection => new XElement("RuntimeConnection", new XAttribute("ConnectionManagerID", connection.ConnectionManagerID))),
                        component.InputCollection.Select(input => new XElement("Input", named(input),
                            input.InputColumnCollection.Select(column => new XElement("InputColumn", flowing(column),
                                new XAttribute("ExternalMetadataColumnID", column.ExternalMetadataColumnID),
                                column.Properties.Select(property => new XElement("Property", new XAttribute("Name", property.Key), property.Value)))),
                            input.ExternalMetadataColumnCollection.Select(column => new XElement("ExternalMetadataColumn", flowing(column))))),
                        component.OutputCollection.Select(output => new XElement("Output", named(output),
                            output.OutputColumnCollection.Select(column => new XElement("OutputColumn", flowing(column))))))),
                    ((MainPipe)task.InnerObject).PathCollection.Select(path => new XElement("Path", named(path),
                        new XAttribute("StartID", path.StartPoint.ID),
                        new XAttribute("EndID", path.EndPoint.ID))))))
                .Save(fileName);
        }

        private static object[] named(DtsObject o)
        {
            return new object[] { new XAttribute("ID", o.ID), new XAttribute("Name", o.Name ?? "") };
        }

        private static object[] flowing(DtsColumn column)
        {
            return new object[] { named(column), new XAttribute("LineageID", column.LineageID), new XAttribute("DataType", column.DataType),
                new XAttribute("Precision", column.Precision), new XAttribute("Scale", column.Scale) };
        }
    }
}

namespace Microsoft.SqlServer.Dts.Runtime.Wrapper
{
    /// <summary>
    /// Holds only six of SSIS's data types, numbered in declaration order rather than with SSIS's
    /// values.
    /// </summary>
    public enum DataType
    {
        DT_WSTR,
        DT_I4,
        DT_I8,
        DT_R8,
        DT_NUMERIC,
        DT_DBTIMESTAMP
    }

    public interface IDTSName100
    {
        string Name { get; set; }
    }

    public class IDTSConnectionManagerFlatFile100
    {
        private IDTSConnectionManagerFlatFileColumns100 _columns = new IDTSConnectionManagerFlatFileColumns100();

        public IDTSConnectionManagerFlatFileColumns100 Columns
        {
            get { return _columns; }
        }
    }

    public class IDTSConnectionManagerFlatFileColumns100 : DtsCollection<IDTSConnectionManagerFlatFileColumn100>
    {
        public IDTSConnectionManagerFlatFileColumn100 Add()
        {
            return New();
        }
    }

    public class IDTSConnectionManagerFlatFileColumn100 : DtsObject
    {
        private string _columnDelimiter;
        private string _columnType;
        private DataType _dataType;
        private int _dataPrecision;
        private int _dataScale;

        public string ColumnDelimiter
        {
            get { return _columnDelimiter; }
            set { _columnDelimiter = value; }
        }

        public string ColumnType
        {
            get { return _columnType; }
            set { _columnType = value; }
        }

        public DataType DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }

        public int DataPrecision
        {
            get { return _dataPrecision; }
            set { _dataPrecision = value; }
        }

        public int DataScale
        {
            get { return _dataScale; }
            set { _dataScale = value; }
        }
    }
}
