using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalsaNex.Technical.BI.ETL.Pipeline.XmlDestination;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Design;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace XmlDestinationHost
{
    // The host's part, as SSIS plays it: runs the XML Destination on the rows of a comma-delimited text file
    // whose first line names the columns (an empty field is a null).
    // Usage: mono XmlDestinationHost.exe <text file> [<output file>]: without an output file, the editor opens.
    class Program
    {
        static void Main(string[] args)
        {
            string[] lines = File.ReadAllLines(args[0]);
            IDTSComponentMetaData90 metaData = new IDTSComponentMetaData90();
            metaData.Name = "XML Destination Adapter";
            metaData.ErrorFired += (subComponent, description) => Console.WriteLine("error: " + subComponent + ": " + description);
            XmlDestinationAdapter component = new XmlDestinationAdapter();
            component.ComponentMetaData = metaData;
            component.BufferManager = new IDTSBufferManager90(metaData);
            component.ProvideComponentProperties();
            IDTSInput90 input = metaData.InputCollection[0];
            foreach (string name in lines[0].Split(','))
            {
                IDTSInputColumn90 column = input.InputColumnCollection.New();
                column.Name = name;
                column.LineageID = column.ID;
                column.DataType = DataType.DT_WSTR;
            }

            if (args.Length > 1)
            {
                metaData.CustomPropertyCollection["Filename"].Value = args[1];
            }
            else
            {
                // As the designer does: the editor is the type that UITypeName names, in the component's assembly.
                DtsPipelineComponentAttribute attribute = (DtsPipelineComponentAttribute)Attribute.GetCustomAttribute(typeof(XmlDestinationAdapter), typeof(DtsPipelineComponentAttribute));
                IDtsComponentUI editor = (IDtsComponentUI)Activator.CreateInstance(typeof(XmlDestinationAdapter).Assembly.GetType(attribute.UITypeName.Split(',')[0]));
                editor.Initialize(metaData, null);
                Console.WriteLine("Edit: " + editor.Edit(null, null, null));
            }

            DTSValidationStatus status = component.Validate();
            Console.WriteLine("Validate: " + status);
            if (status != DTSValidationStatus.VS_ISVALID)
            {
                return;
            }
            component.PreExecute();
            List<object[]> rows = lines.Skip(1).Select(line => line.Split(',').Select(field => field.Length == 0 ? null : field).ToArray<object>()).ToList();
            component.ProcessInput(input.ID, new PipelineBuffer(rows, false));
            component.ProcessInput(input.ID, new PipelineBuffer(new List<object[]>(), true));
            component.PostExecute();
            Console.WriteLine("wrote " + rows.Count + " rows to " + metaData.CustomPropertyCollection["Filename"].Value);
        }
    }
}
