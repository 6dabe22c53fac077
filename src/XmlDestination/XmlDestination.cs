using System;
using System.Text;
using System.Xml;

using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime;

using CalsaNex.Technical.BI.ETL.Pipeline.Common;

namespace CalsaNex.Technical.BI.ETL.Pipeline.XmlDestination
{
    /// <summary>
    /// Writes every input row as one element under a single root element, with one child element
    /// per input column. The UITypeName must match the editor class and the strong name of its
    /// assembly, or the designer cannot load the editor.
    /// </summary>
    [DtsPipelineComponent(DisplayName = "XML Destination Adapter",
       ComponentType = ComponentType.DestinationAdapter,
       UITypeName = "CalsaNex.Technical.BI.ETL.Pipeline.XmlDestination.XmlDestinationAdapterUI,XmlDestination,Version=1.0.0.0,Culture=neutral,PublicKeyToken=e4e8dcd3244436f2")]
    public class XmlDestinationAdapter : PipelineComponent
    {
        //Constants containing metadata column names.
        private const string Const_FileName_AttributeName = "Filename";
        /// <summary>
        /// These names are also the keys of the persisted custom properties. Renaming one breaks
        /// the by-name lookups below in packages saved earlier.
        /// </summary>
        private const string Const_XmlRootTag_AttributeName = "Xml Root Tag";
        private const string Const_XmlRowTag_AttributeName = "Xml Row Tag";
        private const string Const_XmlNbOfRowsTag_AttributeName = "Xml Number of Rows Tag";
        private const string Const_OutputNbOfRows_AttributeName = "Output Number Of Rows";


        public override void ProvideComponentProperties()
        {
            //This method is called once, when the component is first added to the data flow task,
            //or when the task is loaded and it contains existing instances of this component.

            //Remove any outputs added by default.
            base.ProvideComponentProperties();
            // The base adds one input and one output. Only the output is removed, because
            // PreExecute reads the kept input as InputCollection[0].
            ComponentMetaData.OutputCollection.RemoveAll();

            //Add a custom property for Filename.
            IDTSCustomProperty90 customPropFileName = ComponentMetaData.CustomPropertyCollection.New();
            customPropFileName.Name = Const_FileName_AttributeName;
            customPropFileName.State = DTSPersistState.PS_PERSISTASCDATA;
            customPropFileName.UITypeEditor = "System.Windows.Forms.Design.FileNameEditor, System.Design, Version=1.0.3300.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
            // An empty default makes Validate report the component as broken until a file is
            // chosen.
            customPropFileName.Value = "";

            //Add a custom property for Xml Root tag.
            IDTSCustomProperty90 customPropXmlRootTag = ComponentMetaData.CustomPropertyCollection.New();
            customPropXmlRootTag.Name = Const_XmlRootTag_AttributeName;
            customPropXmlRootTag.State = DTSPersistState.PS_PERSISTASCDATA;
            customPropXmlRootTag.Value = "XmlDestination";

            //Add a custom property for Xml Row tag.
            IDTSCustomProperty90 customPropXmlRowTag = ComponentMetaData.CustomPropertyCollection.New();
            customPropXmlRowTag.Name = Const_XmlRowTag_AttributeName;
            customPropXmlRowTag.State = DTSPersistState.PS_PERSISTASCDATA;
            customPropXmlRowTag.Value = "DataRow";

            //Add a custom property for Xml Output number of rows boolean.
            IDTSCustomProperty90 customPropOutputNbOfRows = ComponentMetaData.CustomPropertyCollection.New();
            customPropOutputNbOfRows.Name = Const_OutputNbOfRows_AttributeName;
            customPropOutputNbOfRows.State = DTSPersistState.PS_PERSISTASCDATA;
            // Validate and PostExecute cast this value with (bool), so it must stay a boolean.
            customPropOutputNbOfRows.Value = true;

            //Add a custom property for the Xml number of rows tag.
            IDTSCustomProperty90 customPropXmlNbOfRowsTag = ComponentMetaData.CustomPropertyCollection.New();
            customPropXmlNbOfRowsTag.Name = Const_XmlNbOfRowsTag_AttributeName;
            customPropXmlNbOfRowsTag.State = DTSPersistState.PS_PERSISTASCDATA;
            customPropXmlNbOfRowsTag.Value = "NumberOfRows";


        }

        public override DTSValidationStatus Validate()
        {
            //This method is called when the editor is closed.
            //Only when new fields are added to the custom properties should the code here be updated.

            // Do not delete, override base class Validate method to return VS_ISVALID if
            // conditions are correct
            bool bCancel = false;
            // These fields are loaded only here. PreExecute opens the root element and PostExecute
            // writes the count tag from them, so Validate must run first on the same instance.
            FileName = ComponentMetaData.CustomPropertyCollection[Const_FileName_AttributeName].Value.ToString();
            Xml_RootTag = (string)ComponentMetaData.CustomPropertyCollection[Const_XmlRootTag_AttributeName].Value;
            Xml_RowTag = (string)ComponentMetaData.CustomPropertyCollection[Const_XmlRowTag_AttributeName].Value;

            DoOutputNumberOfRows = (bool)ComponentMetaData.CustomPropertyCollection[Const_OutputNbOfRows_AttributeName].Value;
            Xml_NbOfRowsTag = (string)ComponentMetaData.CustomPropertyCollection[Const_XmlNbOfRowsTag_AttributeName].Value;

            // The custom checks run only when the base result is VS_ISVALID. Any other base result
            // is returned unchanged.
            DTSValidationStatus vs = base.Validate();

            //If the base class is valid, perform specific validation
            if (vs == DTSValidationStatus.VS_ISVALID)
            {
                // Validate filename was set
                if (FileName.Length == 0)
                {
                // Each check returns at the first empty value, so one validation reports at most
                // one error.
                ComponentMetaData.FireError(0, ComponentMetaData.Name, Resource.FilenameNotSet, string.Empty, 0, out bCancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
                if (Xml_RootTag.Length == 0)
                {
                    ComponentMetaData.FireError(0, ComponentMetaData.Name, Resource.XmlRootTagNotSet, string.Empty, 0, out bCancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
                if (Xml_RowTag.Length == 0)
                {
                    ComponentMetaData.FireError(0, ComponentMetaData.Name, Resource.XmlRowTagNotSet, string.Empty, 0, out bCancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
                if (Xml_NbOfRowsTag.Length == 0)
                {
                    ComponentMetaData.FireError(0, ComponentMetaData.Name, Resource.XmlNbRowsTagNotSet, string.Empty, 0, out bCancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
            }

            return vs;
        }

        public override void PreExecute()
        {
            //Called after the task containing the component has validated, but before the ProcessInput method is called, 
            //so that component-level initialization can be completed before execution. 
            //Before execution, all components are validated simultaneously.

            //Do file stuff here as we load up the variable information we need to write the file.
            //Open up the file.
            // Check and eventually delete file if it already exists.
            FileName = ComponentMetaData.CustomPropertyCollection[Const_FileName_AttributeName].Value.ToString();
            // An existing file is replaced, never appended to. A failed delete, such as on a
            // locked file, throws out of PreExecute.
            if (System.IO.File.Exists(FileName))
            {
                System.IO.File.Delete(FileName);
            }
            
            // Document creation
            XmlWriterSettings xmlsettings = new XmlWriterSettings();
            // Encoding.UTF8 makes the writer emit a byte order mark at the start of the file.
            xmlsettings.Encoding = Encoding.UTF8;
            xmlsettings.Indent = true;
            Xml = XmlWriter.Create(FileName, xmlsettings);
            // The true argument writes standalone="yes" in the XML declaration.
            Xml.WriteStartDocument(true);
            //Write our root tag.
            Xml.WriteStartElement(_Xml_RootTag);

            //Continue with Pre Execute.
            base.PreExecute();

            // Create ColInfo array to hold information about input columns
            //Inputs is called a collection. 
            //Our component has only one input. Our Input collection is 0 based so use [0].
            IDTSInput90 MyInput = ComponentMetaData.InputCollection[0];
            // Create ColumnInformation array to index through rather than calling methods on the input object
            // This should be more efficient
            colInfos = new ColumnInformation[MyInput.InputColumnCollection.Count];
            // colInfos keeps the input column order, and that order sets the order of child
            // elements in every row.
            for (int icol = 0; icol < MyInput.InputColumnCollection.Count; icol++)
            {
                //Create a new column information object.
                ColumnInformation columnInformation = new ColumnInformation();
                //Begin populating column information object.
                columnInformation.ColumnName = MyInput.InputColumnCollection[icol].Name;
                // A buffer position can differ from the input column's position, so every value is
                // read through this lineage-based index.
                columnInformation.BufferIndex = BufferManager.FindColumnByLineageID(MyInput.Buffer, MyInput.InputColumnCollection[icol].LineageID);
                columnInformation.DataType = MyInput.InputColumnCollection[icol].DataType;
                colInfos[icol] = columnInformation;
            }
        }

        public override void ProcessInput(int inputID, PipelineBuffer buffer)
        {
            // Declare Variables
            int i;
            String colData;
            string columnName = "";
            int iteration = -1;

            // If there is no data to process, exit
            if (buffer.EndOfRowset && buffer.RowCount == 0)
            {
                return;
            }

            try
            {
                // Loop through available rows
                while (buffer.NextRow())
                {
                    //Start the row element.
                    Xml.WriteStartElement(_Xml_RowTag);

                    // Loop through available columns
                    for (i = 0; i < colInfos.Length; i++)
                    {
                        // Null is written as an empty element, so null and an empty string give
                        // the same output.
                        if (buffer.IsNull(colInfos[i].BufferIndex))
                        {
                            colData = "";
                        }
                        else
                        {
                            //Cast the data to string. This is critical.
                            colData = (buffer[colInfos[i].BufferIndex]).ToString();
                        }
                        columnName = colInfos[i].ColumnName;

                        // Characters not allowed in XML names are escaped. For example, "Order
                        // Date" becomes "Order_x0020_Date".
                        Xml.WriteElementString(XmlConvert.EncodeLocalName(columnName), colData);
                        //For debugging purposes.
                        iteration = i;
                    }
                    Xml.WriteEndElement();
                    // The count accumulates over every buffer and is written in PostExecute.
                    LineCounter = LineCounter + 1;
                }
            }
            catch (Exception Ex)
            {
                //Debugging purposes.
                bool blnCancel = false;
                StringBuilder exceptionBuilder = new StringBuilder();
                exceptionBuilder.Append("Caught Exception : ");
                exceptionBuilder.Append(Ex.Message);
                exceptionBuilder.Append(" - iteration : ");
                // This is the index of the last column written, or -1 if none was written in this
                // call.
                exceptionBuilder.Append(iteration);
                exceptionBuilder.Append(" - Nb of columns : ");
                exceptionBuilder.Append(colInfos.Length);
                ComponentMetaData.FireError(0, ComponentMetaData.Name, exceptionBuilder.ToString(), string.Empty, 0, out blnCancel);
                // The detail goes out only in the fired error. The thrown exception carries no
                // inner exception and fails the data flow.
                throw new ApplicationException(Resource.CouldNotProcessInput);
            }
        }

        public override void PostExecute()
        {
            //Xml data has been written. Now we just need to write out the root closing tag and close the document.
            if (((bool)ComponentMetaData.CustomPropertyCollection[Const_OutputNbOfRows_AttributeName].Value) == true)
            {
                // The count element follows the last row inside the root. For example, 3 rows give
                // <NumberOfRows>3</NumberOfRows>.
                Xml.WriteElementString(_Xml_NbOfRowsTag, Convert.ToString(LineCounter));
                //Write the root closing element.
                Xml.WriteEndElement();
            }
            Xml.WriteEndDocument();
            // Close flushes buffered output and releases the file.
            Xml.Close();

            base.PostExecute();
        }

        private ColumnInformation[] colInfos;
        private int _lineCounter;

        //This component writes out an xml file.
        //Filename is declared as a custom property so that the user can configure it using the UI.
        private string _fileName;

        //To maintain our DataWriter as state
        private XmlWriter _xml;
        private string _Xml_RootTag;
        private string _Xml_NbOfRowsTag;
        private string _Xml_RowTag;
        private bool _doOutputNumberOfRows=false;

        #region Private Properties
        //Our properties are declared as private because we want to control their access and use them within
        // the component only.
        //These are custom properties that the user can manipulate when they set-up the data flow for this component.

        public bool DoOutputNumberOfRows
        {
            get { return _doOutputNumberOfRows; }
            set { _doOutputNumberOfRows = value; }
        }
        private string Xml_RowTag
        {
            get { return _Xml_RowTag; }
            set { _Xml_RowTag = value; }
        }
        private string Xml_NbOfRowsTag
        {
            get { return _Xml_NbOfRowsTag; }
            set { _Xml_NbOfRowsTag = value; }
        }

        private string Xml_RootTag
        {
            get { return _Xml_RootTag; }
            set { _Xml_RootTag = value; }
        }

        private XmlWriter Xml
        {
            get { return _xml; }
            set { _xml = value; }
        }
        private string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        private int LineCounter
        {
            get { return _lineCounter; }
            set { _lineCounter = value; }
        }
        #endregion
    }
}
