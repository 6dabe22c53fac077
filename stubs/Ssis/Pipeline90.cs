// Stand-in for the SSIS 2005 pipeline (Microsoft.SqlServer.Dts.Pipeline, .Pipeline.Wrapper, .Pipeline.Design):
// the members that a data-flow component and its editor call, and that the host calls on them. SSIS does
// not run here; a host (the example, a test) creates the metadata, the buffer manager and the buffers.
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using StandIn;

namespace Microsoft.SqlServer.Dts.Pipeline
{
    public enum ComponentType
    {
        SourceAdapter,
        Transform,
        DestinationAdapter
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DtsPipelineComponentAttribute : Attribute
    {
        private string _displayName;
        private ComponentType _componentType;
        private string _uiTypeName;

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        public ComponentType ComponentType
        {
            get { return _componentType; }
            set { _componentType = value; }
        }

        public string UITypeName
        {
            get { return _uiTypeName; }
            set { _uiTypeName = value; }
        }
    }

    public class PipelineComponent
    {
        private IDTSComponentMetaData90 _componentMetaData;
        private IDTSBufferManager90 _bufferManager;

        public IDTSComponentMetaData90 ComponentMetaData
        {
            get { return _componentMetaData; }
            set { _componentMetaData = value; }
        }

        public IDTSBufferManager90 BufferManager
        {
            get { return _bufferManager; }
            set { _bufferManager = value; }
        }

        public virtual void ProvideComponentProperties()
        {
            ComponentMetaData.InputCollection.New();
            ComponentMetaData.OutputCollection.New();
        }

        public virtual DTSValidationStatus Validate()
        {
            return DTSValidationStatus.VS_ISVALID;
        }

        public virtual void PreExecute()
        {
        }

        public virtual void ProcessInput(int inputID, PipelineBuffer buffer)
        {
        }

        public virtual void PostExecute()
        {
        }
    }

    /// <summary>Rows of an input, in the order of its columns; the last buffer of a rowset says EndOfRowset.</summary>
    public class PipelineBuffer
    {
        private IList<object[]> _rows;
        private bool _endOfRowset;
        private int _currentRow = -1;

        public PipelineBuffer(IList<object[]> rows, bool endOfRowset)
        {
            _rows = rows;
            _endOfRowset = endOfRowset;
        }

        public bool EndOfRowset
        {
            get { return _endOfRowset; }
        }

        public int RowCount
        {
            get { return _rows.Count; }
        }

        public object this[int columnIndex]
        {
            get { return _rows[_currentRow][columnIndex]; }
        }

        public bool NextRow()
        {
            _currentRow++;
            return _currentRow < _rows.Count;
        }

        public bool IsNull(int columnIndex)
        {
            return this[columnIndex] == null || this[columnIndex] is DBNull;
        }
    }
}

namespace Microsoft.SqlServer.Dts.Pipeline.Wrapper
{
    public enum DTSPersistState
    {
        PS_DEFAULT,
        PS_PERSISTASCDATA
    }

    public enum DTSValidationStatus
    {
        VS_ISVALID,
        VS_ISBROKEN
    }

    public class IDTSComponentMetaData90 : DtsObject
    {
        private DtsCollection<IDTSCustomProperty90> _customPropertyCollection = new DtsCollection<IDTSCustomProperty90>();
        private DtsCollection<IDTSInput90> _inputCollection = new DtsCollection<IDTSInput90>();
        private IDTSOutputCollection90 _outputCollection = new IDTSOutputCollection90();

        /// <summary>The host's handler of FireError: sub-component, description.</summary>
        public event Action<string, string> ErrorFired;

        public DtsCollection<IDTSCustomProperty90> CustomPropertyCollection
        {
            get { return _customPropertyCollection; }
        }

        public DtsCollection<IDTSInput90> InputCollection
        {
            get { return _inputCollection; }
        }

        public IDTSOutputCollection90 OutputCollection
        {
            get { return _outputCollection; }
        }

        public void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext, out bool cancel)
        {
            cancel = false;
            if (ErrorFired != null)
            {
                ErrorFired(subComponent, description);
            }
        }
    }

    public class IDTSCustomProperty90 : DtsObject
    {
        private DTSPersistState _state;
        private string _uiTypeEditor;
        private object _value;

        public DTSPersistState State
        {
            get { return _state; }
            set { _state = value; }
        }

        public string UITypeEditor
        {
            get { return _uiTypeEditor; }
            set { _uiTypeEditor = value; }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    public class IDTSInput90 : DtsObject
    {
        private DtsCollection<IDTSInputColumn90> _inputColumnCollection = new DtsCollection<IDTSInputColumn90>();

        public DtsCollection<IDTSInputColumn90> InputColumnCollection
        {
            get { return _inputColumnCollection; }
        }

        /// <summary>The handle of the input's buffer: here the input's ID.</summary>
        public int Buffer
        {
            get { return ID; }
        }
    }

    public class IDTSInputColumn90 : DtsColumn
    {
    }

    public class IDTSOutput90 : DtsObject
    {
    }

    public class IDTSOutputCollection90 : DtsCollection<IDTSOutput90>
    {
        public void RemoveAll()
        {
            Clear();
        }
    }

    /// <summary>Finds a column in the buffer of an input: the buffer holds the input's columns in their order.</summary>
    public class IDTSBufferManager90
    {
        private IDTSComponentMetaData90 _componentMetaData;

        public IDTSBufferManager90(IDTSComponentMetaData90 componentMetaData)
        {
            _componentMetaData = componentMetaData;
        }

        public int FindColumnByLineageID(int hBuffer, int lineageID)
        {
            IDTSInput90 input = _componentMetaData.InputCollection.Find(candidate => candidate.Buffer == hBuffer);
            return input.InputColumnCollection.FindIndex(column => column.LineageID == lineageID);
        }
    }
}

#if NETFRAMEWORK
namespace Microsoft.SqlServer.Dts.Pipeline.Design
{
    public interface IDtsComponentUI
    {
        void Initialize(IDTSComponentMetaData90 dtsComponentMetadata, IServiceProvider serviceProvider);

        bool Edit(System.Windows.Forms.IWin32Window parentWindow, Microsoft.SqlServer.Dts.Runtime.Variables vars, Microsoft.SqlServer.Dts.Runtime.Connections cons);

        void New(System.Windows.Forms.IWin32Window parentWindow);

        void Delete(System.Windows.Forms.IWin32Window parentWindow);

        void Help(System.Windows.Forms.IWin32Window parentWindow);
    }
}
#endif
