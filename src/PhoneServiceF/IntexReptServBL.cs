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
        public ImageResult GetInfo(string para)
        {
            ImageResult img = new ImageResult();
            try
            {
                XDocument xml = XDocument.Parse(para);
                Dictionary<string, string> dic = new Dictionary<string, string>();
                var rows = from item in xml.Elements() select item;
                var Lsit = rows.ToList();
                foreach (XElement Temp in Lsit)
                {
                    var rows2 = from itemx in Temp.Elements() select itemx;
                    foreach (XElement TempCon in rows2)
                    {
                        dic.Add(TempCon.Name.ToString(), TempCon.Value);
                    }
                }
                System.Data.DataSet dstx = GetDataSetByQuery(dic);
                string resultx = "";
                string timespan = DateTime.Now.ToFileTime().ToString();
                resultx = DataToXml.Convert2XML("PhoneData", dstx.Tables[0], timespan, null, true);
                img.str0 = resultx;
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
                String CommandType = "CommandText";
                String DBType = "Oracle";
                if (dicSrcParamater.ContainsKey("DBTYPE"))
                {
                    DBType = dicSrcParamater["DBTYPE"].ToString();
                }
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
                            if (scrConectString.ToUpper().Contains("INTEX"))
                            {
                                conectString = ("user id=intex;" + ("data source=" + (scrConectString + (";password=YOUR_PASSWORD;Unicode=True;Persist Security Info=True;"))));

                            }
                            objSelect.Connection = new OracleConnection(conectString);
                            if (objSelect.Connection.State == ConnectionState.Closed)
                                objSelect.Connection.Open();
                            break;
                        case "CommandType":
                            string resource = dicSrcParamater["CommandType"];

                            switch (resource)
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
                                default:
                                    objSelect.CommandType = System.Data.CommandType.Text;
                                    break;
                            }
                            break;
                        default:
                            OracleParameter objorc = new OracleParameter();
                            objorc.ParameterName = Parameter.Key;
                            objorc.Value = Parameter.Value;
                            objSelect.Parameters.Add(objorc);
                            break;
                    }
                }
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
                OracleDataAdapter da = new OracleDataAdapter(objSelect);
                da.Fill(result);
                if (result.Tables.Count > 0)
                {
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
                if (objSelect.Connection != null)
                    objSelect.Connection.Close();
            }
            return result;
        }
    }
}
