/*
 * Drives the XML destination component the way the runtime would: it provides properties,
 * validates, pre-executes, feeds buffers of rows and post-executes, then reads the written file
 * back. Every error the component fires is collected in _errors. The last test opens the
 * component's editor form and works it from an Application.Idle handler while Edit blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using CalsaNex.Technical.BI.ETL.Pipeline.XmlDestination;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Design;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Xunit;

namespace CalsaNex.Technical.BI.ETL.Pipeline.XmlDestination.Tests
{
    public class XmlDestinationTests
    {
        private IDTSComponentMetaData90 _metaData = new IDTSComponentMetaData90();
        private XmlDestinationAdapter _component = new XmlDestinationAdapter();
        /// <summary>
        /// Descriptions of the errors the component fires, in order; most tests require the list to
        /// stay empty.
        /// </summary>
        private List<string> _errors = new List<string>();
        /// <summary>
        /// A unique temporary file name, so runs never share an output file.
        /// </summary>
        private string _fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        public XmlDestinationTests()
        {
            _metaData.ErrorFired += (subComponent, description) => _errors.Add(description);
            _component.ComponentMetaData = _metaData;
            // The buffer manager is built over the same metadata the component holds.
            _component.BufferManager = new IDTSBufferManager90(_metaData);
            // ProvideComponentProperties creates the input, so the columns can only be added after
            // it.
            _component.ProvideComponentProperties();
            foreach (string name in new[] { "Name", "City" })
            {
                IDTSInputColumn90 column = _metaData.InputCollection[0].InputColumnCollection.New();
                column.Name = name;
                // Each column's lineage ID is set to its own ID, which New() makes unique, so Name
                // and City carry distinct lineages.
                column.LineageID = column.ID;
            }
        }

        private object property(string name)
        {
            return _metaData.CustomPropertyCollection[name].Value;
        }

        [Fact]
        public void ProvideComponentPropertiesLeavesOneInputAndTheDefaults()
        {
            Assert.Single(_metaData.InputCollection);
            Assert.Empty(_metaData.OutputCollection);
            // Filename defaults to an empty string, which is why Validate breaks until a test sets
            // it.
            Assert.Equal(new object[] { "", "XmlDestination", "DataRow", true, "NumberOfRows" },
                new[] { "Filename", "Xml Root Tag", "Xml Row Tag", "Output Number Of Rows", "Xml Number of Rows Tag" }.Select(property));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WritesARowElementPerRow(bool outputNumberOfRows)
        {
            _metaData.CustomPropertyCollection["Filename"].Value = _fileName;
            _metaData.CustomPropertyCollection["Output Number Of Rows"].Value = outputNumberOfRows;
            int input = _metaData.InputCollection[0].ID;

            Assert.Equal(DTSValidationStatus.VS_ISVALID, _component.Validate());
            _component.PreExecute();
            // The first buffer holds two rows and is not the last; the second is empty and only
            // marks the end of the rowset.
            _component.ProcessInput(input, new PipelineBuffer(new List<object[]> { new object[] { "Anna", "Paris" }, new object[] { "Bob", null } }, false));
            _component.ProcessInput(input, new PipelineBuffer(new List<object[]>(), true));
            _component.PostExecute();

            XElement root = XDocument.Load(_fileName).Root;
            Assert.Equal("XmlDestination", root.Name.LocalName);
            Assert.Equal(new[] { "AnnaParis", "Bob" }, root.Elements("DataRow").Select(row => string.Concat(row.Elements("Name").Concat(row.Elements("City")).Select(e => e.Value))));
            // Bob's null City must come out as an empty City element.
            Assert.True(root.Elements("DataRow").Last().Element("City").IsEmpty);
            // NumberOfRows holds the row count 2 only when Output Number Of Rows is true;
            // otherwise the element is absent and the cast gives null.
            Assert.Equal(outputNumberOfRows ? "2" : null, (string)root.Element("NumberOfRows"));
            Assert.Empty(_errors);
        }

        [Fact]
        public void WritesTheRowsOfTheLastBufferUnderEncodedColumnNames()
        {
            _metaData.CustomPropertyCollection["Filename"].Value = _fileName;
            // A space is not allowed in an XML name, so Home City must be written as
            // Home_x0020_City.
            _metaData.InputCollection[0].InputColumnCollection[1].Name = "Home City";

            Assert.Equal(DTSValidationStatus.VS_ISVALID, _component.Validate());
            _component.PreExecute();
            // Here the rows and the end flag arrive in one buffer, so the rows of the last buffer
            // must still be written.
            _component.ProcessInput(_metaData.InputCollection[0].ID, new PipelineBuffer(new List<object[]> { new object[] { "Anna", "Paris" } }, true));
            _component.PostExecute();

            Assert.Equal("Paris", (string)XDocument.Load(_fileName).Root.Element("DataRow").Element("Home_x0020_City"));
            Assert.Empty(_errors);
        }

        [Fact]
        public void ValidateBreaksOnAnEmptyFilename()
        {
            // Filename is still the empty default here, so validation breaks with exactly one
            // error.
            Assert.Equal(DTSValidationStatus.VS_ISBROKEN, _component.Validate());
            Assert.Equal(new[] { "The Filename property is not set." }, _errors);
        }

        [Theory]
        [InlineData("PbOk", true, "new.xml")]
        [InlineData("PbCancel", false, "")]
        public void EditShowsThePropertiesAndOkWritesThemBack(string button, bool edited, string fileName)
        {
            DtsPipelineComponentAttribute attribute = (DtsPipelineComponentAttribute)Attribute.GetCustomAttribute(typeof(XmlDestinationAdapter), typeof(DtsPipelineComponentAttribute));
            // UITypeName is assembly-qualified; the part before the first comma is the full type
            // name, looked up in the component's own assembly.
            IDtsComponentUI editor = (IDtsComponentUI)Activator.CreateInstance(typeof(XmlDestinationAdapter).Assembly.GetType(attribute.UITypeName.Split(',')[0]));
            editor.Initialize(_metaData, null);
            string shownRowTag = null;
            EventHandler onIdle = null;
            // Edit shows the form and returns only when it closes, so the test acts from Idle
            // events of the UI loop: each call looks for the open form, and the first one that
            // finds it unsubscribes, so the edits run once.
            onIdle = (sender, e) =>
            {
                Form form = Application.OpenForms["XmlDestinationAdapterUIForm"];
                if (form == null)
                {
                    return;
                }
                Application.Idle -= onIdle;
                shownRowTag = form.Controls["TbXmlRowTag"].Text;
                form.Controls["Tbfilename"].Text = "new.xml";
                ((CheckBox)form.Controls["CheckXmlNbRowsTag"]).Checked = false;
                // Unchecking the number-of-rows box must disable its tag text box.
                Assert.False(form.Controls["TbXmlNbRowsTag"].Enabled);
                ((Button)form.Controls[button]).PerformClick();
            };
            Application.Idle += onIdle;

            // OK returns true and writes back the new Filename and the unchecked box; Cancel
            // returns false and leaves the empty Filename and true.
            Assert.Equal(edited, editor.Edit(null, null, null));
            Assert.Equal("DataRow", shownRowTag);
            Assert.Equal(fileName, property("Filename"));
            Assert.Equal(!edited, property("Output Number Of Rows"));
        }
    }
}
