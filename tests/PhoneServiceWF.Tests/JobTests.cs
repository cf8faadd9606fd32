/*
 * Exercises the service's queries, the batch jobs, the watcher's .TOSKY markers and the whole
 * program against local PostgreSQL and a SkyDrive folder inside each test's working folder. The
 * constructor seeds phonetest and the job SQL. Each test then calls IntexReptServBL in-process,
 * calls a job directly, or starts a Watcher and waits for files to move. Tests run one at a time
 * because they share the current directory, the table and the config.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Data2XML;
using Microsoft.Live;
using Npgsql;
using PhoneServiceF;
using SkyDriveAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhoneServiceWF.Tests
{
    /// <summary>
    /// Each test starts in a new empty working folder, which holds C:\IntexReport\PhoneDB and
    /// SkyDrive, with the table phonetest in the database intex and the job SQL in the config.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// On a Unix host the backslashes are not separators, so this is one relative folder name
        /// inside the working folder.
        /// </summary>
        const string PhoneDB = "C:\\IntexReport\\PhoneDB";

        /// <summary>
        /// DAILYUPDATE with key EQ selects only beta; LE selects alpha and gamma.
        /// </summary>
        const string JobSql = "select * from phonetest where kind = :KEY order by id";

        const string ConnectionString = "Host=localhost;Database=intex;Username=intex;Password=YOUR_PASSWORD";

        public JobTests()
        {
            // Relative paths, and the SkyDrive root a LiveConnectClient fixes when it is
            // constructed, resolve against this new folder, so tests share no files.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PhoneServiceWF" + Guid.NewGuid().ToString("N"))).FullName);
            Directory.CreateDirectory(PhoneDB);

            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                // Cascade also drops phonetestbykind, whose return type depends on the table, so
                // creating it again succeeds.
                new NpgsqlCommand("drop table if exists phonetest cascade;"
                    + "create table phonetest (id int, name varchar(20), kind varchar(2));"
                    + "insert into phonetest values (1, 'alpha', 'LE'), (2, 'beta', 'EQ'), (3, 'gamma', 'LE');"
                    + "create function phonetestbykind(k varchar) returns setof phonetest as 'select * from phonetest where kind = k' language sql;", connection).ExecuteNonQuery();
            }

            // Config reads this file from the base folder; removing old entries first keeps one
            // entry per job key across runs.
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PhoneServiceWF.exe.config");
            XDocument config = XDocument.Load(configPath);
            XElement appSettings = config.Root.Element("appSettings");
            foreach (string job in new string[] { "DAILYUPDATE", "BATCHUPLOAD" })
            {
                appSettings.Elements("add").Where(setting => (string)setting.Attribute("key") == job).Remove();
                appSettings.Add(new XElement("add", new XAttribute("key", job), new XAttribute("value", JobSql)));
            }
            config.Save(configPath);
        }

        /// <summary>
        /// Calls the service class in-process, not over HTTP, and returns str0.
        /// </summary>
        static string GetInfo(string query)
        {
            return new IntexReptServBL().GetInfo("<Query>" + query + "</Query>").str0;
        }

        /// <summary>
        /// Both counts in a test include this counting session, so an equal result means the code
        /// under test left no session open.
        /// </summary>
        static long Connections()
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                return (long)new NpgsqlCommand("select count(*) from pg_stat_activity where usename = 'intex'", connection).ExecuteScalar();
            }
        }

        /// <summary>
        /// Asserts once more after the deadline, so a condition that turns true at the last poll
        /// still passes.
        /// </summary>
        static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(200);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// LiveClient is set after StartWatcher, as in Program.Main, and after the folder change,
        /// so uploads land in this test's SkyDrive.
        /// </summary>
        static Watcher StartWatcher()
        {
            Watcher watcher = new Watcher(false);
            watcher.StartWatcher(new List<string> { PhoneDB });
            watcher.LiveClient = new LiveConnectClient();
            return watcher;
        }

        /// <summary>
        /// The content is the file's own name, so a copy's content can be checked.
        /// </summary>
        static string WriteFile(string folder, string name)
        {
            string path = Path.Combine(Directory.CreateDirectory(folder).FullName, name);
            File.WriteAllText(path, name);
            return path;
        }

        [Fact]
        public void GetInfoAnswersTextStoredProcedureAndTableDirectQueries()
        {
            // OracleConnection turns pooling off, so only a connection the query path leaves open,
            // failing queries included, raises the last count.
            long connections = Connections();
            string text = GetInfo("<ConnectionString>INTEX</ConnectionString><CommandType>Text</CommandType><CommandText>select * from phonetest where id = :ID</CommandText><ID>2</ID><DataTable>Phone</DataTable>");
            Assert.Contains("<Phone>", text);
            Assert.Contains("<name>beta</name>", text);
            Assert.DoesNotContain("alpha", text);

            string procedure = GetInfo("<ConnectionString>INTEX</ConnectionString><CommandType>StoredProcedure</CommandType><CommandText>phonetestbykind</CommandText><k>LE</k>");
            Assert.Contains("<name>gamma</name>", procedure);
            Assert.DoesNotContain("beta", procedure);

            // With no DataTable element, each of the three rows comes back as a Table element.
            string table = GetInfo("<ConnectionString>INTEX</ConnectionString><CommandType>TableDirect</CommandType><CommandText>phonetest</CommandText>");
            Assert.Equal(3, XElement.Parse(table).Elements("Table").Count());

            // An unknown connection name and a failing query both give a null str0 rather than
            // throwing.
            Assert.Null(GetInfo("<ConnectionString>ORACLE</ConnectionString><CommandText>select * from phonetest</CommandText>"));
            Assert.Null(GetInfo("<ConnectionString>INTEX</ConnectionString><CommandText>select * from nosuchtable</CommandText>"));
            Assert.Equal(connections, Connections());
        }

        [Fact]
        public void GetInfoRunsBatchJobs()
        {
            WriteFile(Path.Combine(PhoneDB, "Orders"), "week.xml");

            string fileList = GetInfo("<CommandType>BatchJob</CommandType><CommandText>GetSkyDriveFileList</CommandText>");
            Assert.Contains("<FOLDER>Orders</FOLDER>", fileList);
            Assert.Contains("<NAME>week.xml</NAME>", fileList);

            // Runs BATCHUPLOAD's SQL; the rows take the job's name, and the assertions require the
            // LE rows only.
            string keyTable = GetInfo("<CommandType>BatchJob</CommandType><CommandText>BatchLoadIntexKeyTable</CommandText>");
            Assert.Contains("<BATCHUPLOAD>", keyTable);
            Assert.Contains("<name>alpha</name>", keyTable);
            Assert.DoesNotContain("beta", keyTable);
        }

        [Fact]
        public void MarkerUploadsItsFileToTheSameFolder()
        {
            // The file exists before the watcher starts; the later marker is expected to upload it
            // to the SkyDrive folder of the same name, after which both local files are removed.
            string file = WriteFile(Path.Combine(PhoneDB, "Orders"), "week.xml");
            StartWatcher();
            File.WriteAllText(file + ".TOSKY", "");

            WaitFor(() => File.Exists(Path.Combine("SkyDrive", "Orders", "week.xml")));
            Assert.Equal("week.xml", File.ReadAllText(Path.Combine("SkyDrive", "Orders", "week.xml")));
            WaitFor(() => !File.Exists(file) && !File.Exists(file + ".TOSKY"));
        }

        [Fact]
        public void BatchLoadMarkerUploadsEveryFolder()
        {
            // A BatchLoadIntexKeyTable marker at PhoneDB's top is expected to upload every
            // folder's files and then be removed.
            StartWatcher();
            WriteFile(Path.Combine(PhoneDB, "Orders"), "week.xml");
            WriteFile(Path.Combine(PhoneDB, "Stock"), "day.xml");
            File.WriteAllText(Path.Combine(PhoneDB, "BatchLoadIntexKeyTable.TOSKY"), "");

            WaitFor(() => File.Exists(Path.Combine("SkyDrive", "Orders", "week.xml")) && File.Exists(Path.Combine("SkyDrive", "Stock", "day.xml")));
            WaitFor(() => !File.Exists(Path.Combine(PhoneDB, "BatchLoadIntexKeyTable.TOSKY")));
        }

        [Fact]
        public void ReadSkydriveMarkerBringsSkyDriveFilesIntoPhoneDB()
        {
            // A ReadSkydrive marker is expected to copy SkyDrive files into PhoneDB and then be
            // removed.
            StartWatcher();
            WriteFile(Path.Combine("SkyDrive", "Orders"), "week.xml");
            File.WriteAllText(Path.Combine(PhoneDB, "ReadSkydrive.TOSKY"), "");

            WaitFor(() => File.Exists(Path.Combine(PhoneDB, "Orders", "week.xml")));
            WaitFor(() => !File.Exists(Path.Combine(PhoneDB, "ReadSkydrive.TOSKY")));
        }

        [Fact]
        public void BatchJobWritesItsTableAndMarker()
        {
            // No watcher runs, so the XML and its marker stay in PhoneDB.
            DataSet result = DAILYUPDATE.BatchLoadIntexKeyTable("EQ");

            Assert.Equal("beta", result.Tables["DAILYUPDATE"].Rows.Cast<DataRow>().Single()["name"]);
            string xmlFileName = Path.Combine(PhoneDB, "DAILYUPDATE", "DAILYUPDATE.XML");
            Assert.Contains("<name>beta</name>", File.ReadAllText(xmlFileName));
            Assert.True(File.Exists(xmlFileName + ".TOSKY"));
        }

        [Fact]
        public void Convert2XMLWritesRowsWithOrWithoutSchema()
        {
            DataTable table = new DataTable("Phone");
            table.Columns.Add("id", typeof(int));
            table.Rows.Add(7);
            string fileName = Path.GetFullPath("Phone.XML");

            // With schema, xs:schema comes first under the PhoneData root and lets ReadXml restore
            // id's int type; without it the root holds only the row.
            XElement withSchema = XElement.Parse(DataToXml.Convert2XML("PhoneData", table, "42", fileName, true));
            Assert.Equal("PhoneData", withSchema.Name.LocalName);
            Assert.Equal("42", (string)withSchema.Attribute("TimeStamp"));
            Assert.Equal("schema", withSchema.Elements().First().Name.LocalName);
            Assert.Equal("7", (string)withSchema.Element("Phone").Element("id"));
            DataSet read = new DataSet();
            read.ReadXml(fileName);
            Assert.Equal(typeof(int), read.Tables["Phone"].Columns["id"].DataType);

            XElement withoutSchema = XElement.Parse(DataToXml.Convert2XML("PhoneData", table, "42", null, false));
            Assert.Equal("Phone", withoutSchema.Elements().Single().Name.LocalName);
        }

        [Fact]
        public void ProgramRunsItsScheduledJobAndAnswersOverTheService()
        {
            // Copies the build output, with the rewritten config, so the program runs here with
            // this test's PhoneDB and SkyDrive.
            string folder = Directory.GetCurrentDirectory();
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(Directory.CreateDirectory("Documents").FullName, "MENUWPSVC.XML"),
                "<NewDataSet><MENUWPSVC><TYPE>SingleEvent</TYPE><FREQUENCY>Daily</FREQUENCY><TIME>soon</TIME><JOB>DAILYMORNING</JOB></MENUWPSVC>"
                + "<MENUWPSVC><TYPE>SingleEvent</TYPE><FREQUENCY>Daily</FREQUENCY><TIME>1</TIME><JOB>DAILYUPDATE</JOB></MENUWPSVC></NewDataSet>");
            string exe = Path.Combine(folder, "PhoneServiceWF.exe");

            // xvfb-run gives Windows Forms a display; Application.Run with no form keeps the
            // program alive until it is killed.
            Process program = Process.Start(new ProcessStartInfo("xvfb-run", "-a mono " + exe) { WorkingDirectory = folder, UseShellExecute = false });
            try
            {
                // Allows up to 150 s for the scheduled job and its upload; the content is checked
                // separately, as the file may appear before it is complete.
                WaitFor(() => File.Exists(Path.Combine("SkyDrive", "DAILYUPDATE", "DAILYUPDATE.XML")), 150);
                WaitFor(() => File.ReadAllText(Path.Combine("SkyDrive", "DAILYUPDATE", "DAILYUPDATE.XML")).Contains("<name>beta</name>"));

                IIntexWPServiceBL service = new ChannelFactory<IIntexWPServiceBL>(new BasicHttpBinding(), "http://localhost:8733/IntexWPService").CreateChannel();
                string text = service.GetInfo("<Query><ConnectionString>INTEX</ConnectionString><CommandText>select name from phonetest where id = :ID</CommandText><ID>3</ID></Query>").str0;
                Assert.Contains("<name>gamma</name>", text);
            }
            finally
            {
                // pkill ends the mono process that xvfb-run started; xvfb-run then exits and is
                // waited for.
                Process.Start("pkill", "-f \"^mono " + exe + "\"").WaitForExit();
                program.WaitForExit();
            }
        }
    }
}
