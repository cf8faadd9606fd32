/*
 * Turns an XML request into an Oracle query and returns the first result table serialized as XML.
 * GetInfo flattens the root's child elements into a name-to-text dictionary and passes it to
 * GetDataSetByQuery. GetDataSetByQuery treats the keys DBTYPE, DataTable, CommandText,
 * ConnectionString and CommandType as settings and every other key as a bound parameter. A
 * CommandType of BatchJob skips the data adapter and instead dispatches on the command text to
 * BATCHUPLOAD methods. Both methods catch their own exceptions, so callers get a default
 * ImageResult or whatever DataSet was built rather than an exception.
 */
using SkyDriveAPI;
using System;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.Linq;
using System.Xml.Linq;
using System.Data;
using System.ServiceModel;
using Data2XML;
namespace PhoneServiceF
{
    public class IntexReptServBL : IIntexWPServiceBL
    {
        /// <summary>
        /// Returns a fresh ImageResult whose str0 is set only when parsing, querying and conversion
        /// all succeed; any exception leaves it at its defaults.
        /// </summary>
        public ImageResult GetInfo(string para)
        {
            ImageResult img = new ImageResult();
            try
            {
                XDocument xml = XDocument.Parse(para);
                Dictionary<string, string> dic = new Dictionary<string, string>();
                // Only elements two levels deep are read: for
                // <Query><CommandText>x</CommandText><ACCT>5</ACCT></Query> the dictionary gets
                // CommandText="x" and ACCT="5". Attributes and deeper nesting are ignored, and a
                // repeated element name makes Add throw, which ends the request.
                foreach (XElement query in xml.Elements())
                {
                    foreach (XElement element in query.Elements())
                    {
                        dic.Add(element.Name.ToString(), element.Value);
                    }
                }
                System.Data.DataSet dataSet = GetDataSetByQuery(dic);
                // ToFileTime gives the current time as 100-nanosecond ticks since 1601 UTC, passed
                // on as a numeric string.
                string timeStamp = DateTime.Now.ToFileTime().ToString();
                // Only the first table is converted; a result with no tables throws here and str0
                // stays unset.
                img.str0 = DataToXml.Convert2XML("PhoneData", dataSet.Tables[0], timeStamp, null, true);
            }
            catch (Exception ex)
            {
            }
            return img;

        }
        public DataSet GetDataSetByQuery(Dictionary<string, string> dicSrcParamater)
        {
            System.Data.DataSet result = new DataSet();
            string TableName = "Table";
            OracleCommand objSelect = new OracleCommand();
            try
            {
                // Tracks the requested mode separately from objSelect.CommandType, because
                // BatchJob runs as Text on the command yet must still be recognized after the
                // loop.
                String CommandType = "CommandText";
                String DBType = "Oracle";
                if (dicSrcParamater.ContainsKey("DBTYPE"))
                {
                    DBType = dicSrcParamater["DBTYPE"].ToString();
                }
                // Settings are applied in dictionary enumeration order, so the connection is
                // opened as soon as its key is reached, before any later keys are handled.
                foreach (KeyValuePair<string, string> Parameter in dicSrcParamater)
                {
                    switch (Parameter.Key)
                    {
                        case "DBTYPE":
                            break;
                        case "DataTable":
                            TableName = dicSrcParamater["DataTable"];
                            break;
                        case "CommandText":
                            objSelect.CommandText = dicSrcParamater["CommandText"];
                            break;
                        case "ConnectionString":
                            string scrConectString = dicSrcParamater["ConnectionString"];
                            string conectString = "";
                            // Only a value containing INTEX, in any case, is expanded into a full
                            // connection string with the fixed intex user; any other value leaves
                            // the string empty.
                            if (scrConectString.ToUpper().Contains("INTEX"))
                            {
                                conectString = "user id=intex;data source=" + scrConectString + ";password=YOUR_PASSWORD;Unicode=True;Persist Security Info=True;";

                            }
                            objSelect.Connection = new OracleConnection(conectString);
                            if (objSelect.Connection.State == ConnectionState.Closed)
                                objSelect.Connection.Open();
                            break;
                        case "CommandType":
                            string strCommandType = dicSrcParamater["CommandType"];

                            switch (strCommandType)
                            {
                                case "Text":
                                    objSelect.CommandType = System.Data.CommandType.Text;
                                    CommandType = "CommandText";
                                    break;
                                case "StoredProcedure":
                                    objSelect.CommandType = System.Data.CommandType.StoredProcedure;
                                    CommandType = "StoredProcedure";
                                    break;
                                case "TableDirect":
                                    objSelect.CommandType = System.Data.CommandType.TableDirect;
                                    CommandType = "TableDirect";
                                    break;
                                case "BatchJob":
                                    objSelect.CommandType = System.Data.CommandType.Text;
                                    CommandType = "BatchJob";
                                    break;
                                // Unrecognized types fall back to Text but leave the tracked mode
                                // unchanged.
                                default:
                                    objSelect.CommandType = System.Data.CommandType.Text;
                                    break;
                            }
                            break;
                        // Any key that is not a reserved setting becomes a parameter named exactly
                        // like the XML element, with the element text as a string value.
                        default:
                            OracleParameter objorc = new OracleParameter();
                            objorc.ParameterName = Parameter.Key;
                            objorc.Value = Parameter.Value;
                            objSelect.Parameters.Add(objorc);
                            break;
                    }
                }
                // In batch mode the command text names a job rather than SQL; an unknown name
                // returns the empty DataSet without using the adapter.
                if (CommandType == "BatchJob")
                {
                    switch (objSelect.CommandText)
                    {
                        case "BatchLoadIntexKeyTable":
                            result = BATCHUPLOAD.BatchLoadIntexKeyTable("LE");
                            break;
                        case "GetSkyDriveFileList":
                            result = BATCHUPLOAD.GetSkyDriveFileList();
                            break;
                        default:
                            break;
                    }
                    return result;
                }
                // Fill runs the command on the connection that is already open, and the adapter
                // leaves an already open connection open, which is why the finally block closes
                // it.
                OracleDataAdapter da = new OracleDataAdapter(objSelect);
                da.Fill(result);
                if (result.Tables.Count > 0)
                {
                    // Only the first table is renamed, keeping "Table" when no DataTable key was
                    // given.
                    result.Tables[0].TableName = TableName;
                }
                return result;
            }
            catch (Exception ex)
            {
                Console.Write(ex.StackTrace, ex);
            }
            finally
            {
                // Runs on every path, including the early batch return, so a connection opened by
                // the ConnectionString key gets closed.
                if (objSelect.Connection != null)
                    objSelect.Connection.Close();
            }
            return result;
        }
    }
}
