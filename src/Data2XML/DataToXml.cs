using System.Data;
using System.IO;
using System.Xml.Linq;

namespace Data2XML
{
    public class DataToXml
    {
        /// <summary>
        /// The rows of table as XML under a root element named rootName that carries the time
        /// stamp, with the table's schema first when withSchema is true. When fileName is not
        /// null, the same XML is also saved to that file.
        /// </summary>
        public static string Convert2XML(string rootName, DataTable table, string timeStamp, string fileName, bool withSchema)
        {
            DataSet data = new DataSet(rootName);
            data.Tables.Add(table.Copy());
            StringWriter writer = new StringWriter();
            data.WriteXml(writer, withSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);

            XElement xml = XElement.Parse(writer.ToString());
            xml.SetAttributeValue("TimeStamp", timeStamp);
            if (fileName != null)
            {
                xml.Save(fileName);
            }
            return xml.ToString();
        }
    }
}
