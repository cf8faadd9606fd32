using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Data2XML;
using PhoneServiceF;

namespace SkyDriveAPI
{
    /// <summary>
    /// The work shared by the batch jobs; each job class only names its job.
    /// </summary>
    public class BATCHJOB
    {
        public const string PhoneDB = "C:\\IntexReport\\PhoneDB";

        /// <summary>
        /// Loads the job's INTEX key table with the SQL of the appSetting named after the job,
        /// the key bound as :KEY. A table that comes back is written to PhoneDB\JOB\JOB.XML with
        /// its marker beside it, so that the watcher uploads it.
        /// </summary>
        public static DataSet BatchLoadIntexKeyTable(string job, string key)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("ConnectionString", "INTEX");
            dic.Add("CommandText", new Config("PhoneServiceWF.exe.config").GetSettingDefault(job, null));
            dic.Add("DataTable", job);
            dic.Add("KEY", key);
            DataSet result = new IntexReptServBL().GetDataSetByQuery(dic);

            if (result.Tables.Count > 0)
            {
                string folder = Directory.CreateDirectory(Path.Combine(PhoneDB, job)).FullName;
                string xmlFileName = Path.Combine(folder, job + ".XML");
                string timeStamp = DateTime.Now.ToFileTime().ToString();
                DataToXml.Convert2XML("PhoneData", result.Tables[0], timeStamp, xmlFileName, true);
                File.WriteAllText(xmlFileName + ".TOSKY", "");
            }
            return result;
        }
    }

    public class MONTHLYUPDATE
    {
        public static DataSet BatchLoadIntexKeyTable(string key)
        {
            return BATCHJOB.BatchLoadIntexKeyTable("MONTHLYUPDATE", key);
        }
    }

    public class DAILYMORNING
    {
        public static DataSet BatchLoadIntexKeyTable(string key)
        {
            return BATCHJOB.BatchLoadIntexKeyTable("DAILYMORNING", key);
        }
    }

    public class DAILYNOON
    {
        public static DataSet BatchLoadIntexKeyTable(string key)
        {
            return BATCHJOB.BatchLoadIntexKeyTable("DAILYNOON", key);
        }
    }

    public class DAILYSUMMARY
    {
        public static DataSet BatchLoadIntexKeyTable(string key)
        {
            return BATCHJOB.BatchLoadIntexKeyTable("DAILYSUMMARY", key);
        }
    }

    public class WEEKLYUPDATE
    {
        public static DataSet BatchLoadIntexKeyTable(string key)
        {
            return BATCHJOB.BatchLoadIntexKeyTable("WEEKLYUPDATE", key);
        }
    }

    public class DAILYUPDATE
    {
        public static DataSet BatchLoadIntexKeyTable(string key)
        {
            return BATCHJOB.BatchLoadIntexKeyTable("DAILYUPDATE", key);
        }
    }

    public class BATCHUPLOAD
    {
        public static DataSet BatchLoadIntexKeyTable(string key)
        {
            return BATCHJOB.BatchLoadIntexKeyTable("BATCHUPLOAD", key);
        }

        /// <summary>
        /// Lists the files in the first-level folders of PhoneDB, the local copy of the SkyDrive
        /// folders: one row a file, with its FOLDER and NAME.
        /// </summary>
        public static DataSet GetSkyDriveFileList()
        {
            DataSet result = new DataSet();
            DataTable table = result.Tables.Add("FileList");
            table.Columns.Add("FOLDER");
            table.Columns.Add("NAME");
            foreach (string folder in Directory.GetDirectories(BATCHJOB.PhoneDB))
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    table.Rows.Add(Path.GetFileName(folder), Path.GetFileName(file));
                }
            }
            return result;
        }
    }
}
