using System;
using System.Windows.Forms;

using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Design;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime;

namespace CalsaNex.Technical.BI.ETL.Pipeline.XmlDestination
{
    /// <summary>
    /// Design-time editor for the component: the designer hands it the component metadata through
    /// Initialize, then calls Edit when the user opens the component.
    /// </summary>
    class XmlDestinationAdapterUI : IDtsComponentUI
    {
        //MSDN: http://msdn2.microsoft.com/en-us/library/microsoft.sqlserver.dts.pipeline.design.aspx
        #region IDtsComponentUI methods
        IDTSComponentMetaData90 _md;
        //The IServiceProvider instance called Initialize.
        private IServiceProvider _sp;


        //This member function is not utilized.
        public void Help(IWin32Window parentWindow)
        {
        }

        public void New(IWin32Window parentWindow)
        {
            //This member function is not utilized.
            return;
        }

        public void Delete(IWin32Window parentWindow)
        {
            //This member function is not utilized.
            return;
        }

        //Method to provide user interface.
        public bool Edit(IWin32Window parentWindow, Variables vars, Connections cons)
        {
            //Create a Windows Form object.
            XmlDestinationAdapterUIForm userInterfaceForm = new XmlDestinationAdapterUIForm(_md);
            //Show the form to open a file based upon the current setting in the FileComponent custom property.
            DialogResult dlgret = userInterfaceForm.ShowDialog(parentWindow);
            //Save the changes only when the OK button was clicked.
            if (dlgret == DialogResult.OK)
            {
                // True tells the designer that properties changed; the form has already written
                // them to the metadata in its OK handler.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Must run before Edit, because Edit passes the stored metadata straight to the form.
        /// </summary>
        public void Initialize(
                Microsoft.SqlServer.Dts.Pipeline.Wrapper.IDTSComponentMetaData90 dtsComponentMetadata,
                IServiceProvider serviceProvider)
        {
            _md = dtsComponentMetadata;
            _sp = serviceProvider;
        }
        #endregion
    }
}
