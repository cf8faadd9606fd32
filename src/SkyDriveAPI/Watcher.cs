/*
 * Schedules batch jobs from XML setup tables and uploads files that appear in watched folders
 * through a LiveConnectClient, deleting each file once its upload succeeds. The constructor reads
 * the watch paths, loads the setup tables into SetUser, registers timer jobs from the user's MENU
 * table and starts a FileSystemWatcher on each path. A Created event for a *.TOSKY* name queues a
 * (file path, folder) pair in jobQ and runs ExecuteJob, which drains the queue while the shared
 * running counter stays under 50 uploads in flight. Two fixed marker names instead rescan every
 * subfolder of C:\IntexReport\PhoneDB or refresh its file list. ImageResult at the end is a
 * separate data contract.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Microsoft.Live;
using System.Threading;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Configuration;
using System.Data;
using Schedule;

namespace SkyDriveAPI
{
    public class Watcher
    {
        /// <summary>
        /// With readconfig false nothing is loaded or started: SetUser stays null, watchpath stays
        /// empty and no timer or watcher runs.
        /// </summary>
        public Watcher(bool readconfig = true)
        {
            if (readconfig)
            {
                // Must come first, because it fills watchpath for StartWatcher and creates the
                // C:\IntexReport\PhoneDB root the upload paths rely on.
                ReadConfig();

                _Config = new Config("PhoneServiceWF.exe.config");

                company = _Config.GetSettingDefault("Company", "ZENVAREL");
                user = _Config.GetSettingDefault("User", "WPSVC");
                // Must come before StartQueueWork, which reads the MENU table from the SetUser
                // this call builds; if the call is skipped, SetUser is null and the outer catch in
                // StartQueueWork swallows the failure.
                LoadSetSETUP(company, user);

                StartQueueWork();

                StartWatcher(watchpath);

            }
        }

        /// <summary>
        /// Rebuilds the whole schedule: stops and clears the timer, adds one job per usable MENU
        /// row, then restarts it, so calling it again replaces the old jobs rather than adding to
        /// them.
        /// </summary>
        void StartQueueWork() {
            try
            {
                _AlarmTimer.Stop();
                _AlarmTimer.ClearJobs();

                DateTime SetTime = DateTime.Now;
                TimeSpan SetCycle;

                SetCycle = TimeSpan.FromDays(1);

                // If the MENU file for this user was not found, this table is missing, the lookup
                // throws and no job is scheduled. A row that throws is skipped alone.
                foreach (DataRow item in SetUser.Tables["MENU" + user].Rows)
                {
                    try
                    {
                        string strType = item["TYPE"].ToString();
                        string strFrequency = item["FREQUENCY"].ToString();
                        string strTime = item["TIME"].ToString();
                        string strJob = item["JOB"].ToString();

                        // Only SingleEvent and AlarmTimer rows schedule anything; SimpleInterval,
                        // ScheduledTimer and any other TYPE are accepted and ignored.
                        switch (strType)
                        {
                            case "SimpleInterval":
                                break;
                            case "ScheduledTimer":
                                break;
                            case "SingleEvent":
                                DateTime TimeEvent = DateTime.Now;
                                // For SingleEvent, TIME holds a minute offset from now, not a clock
                                // time. For example, "15" at 10:00 gives 10:15, which is then
                                // scheduled as a Daily event. A value outside the Int16 range or not a
                                // number throws, and the row is skipped.
                                TimeEvent = TimeEvent.AddMinutes(Convert.ToInt16(strTime));
                                // The shifted moment is passed on as DateTime.ToString() text in
                                // the current culture.
                                strTime = TimeEvent.ToString();
                                ScheduledTime scheduleSingle = new ScheduledTime("Daily", strTime);
                                SetAlarmTimer(scheduleSingle, strJob);
                                break;
                            case "AlarmTimer":
                                // FREQUENCY and TIME go to ScheduledTime unchanged, so their
                                // format is whatever that type accepts; a value it rejects throws
                                // and only this row is skipped.
                                ScheduledTime scheduleAlarm = new ScheduledTime(strFrequency, strTime);

                                SetAlarmTimer(scheduleAlarm, strJob);
                                break;
                        }
                    }
                    catch (Exception except)
                    {
                        Console.WriteLine(except.Message);
                    }
                }
                _AlarmTimer.Start();

            }
            catch (Exception except)
            {
            }
        }

        /// <summary>
        /// Maps a JOB name to its handler by exact, case-sensitive match; a name not listed here
        /// adds no job and raises no error.
        /// </summary>
        void SetAlarmTimer(ScheduledTime AlarmTime, string job)
        {
            switch (job) {
                case "GetSkyDriveFileList":
                    _AlarmTimer.AddAsyncJob(AlarmTime, new TickHandler(_GetSkyDriveFileList));
                    break;

                case "BATCHVKVV":
                    _AlarmTimer.AddAsyncJob(AlarmTime, new TickHandler(_BATCHVKVV));
                    break;

                case "BATCHUPLOAD":
                    _AlarmTimer.AddAsyncJob(AlarmTime, new TickHandler(_BATCHUPLOAD));
                    break;

                case "DAILYUPDATE":
                    _AlarmTimer.AddAsyncJob(AlarmTime, new TickHandler(_DAILYUPDATE));
                    break;

                case "WEEKLYUPDATE":
                    _AlarmTimer.AddAsyncJob(AlarmTime, new TickHandler(_WEEKLYUPDATE));
                    break;

                case "MONTHLYUPDATE":
                    _AlarmTimer.AddAsyncJob(AlarmTime, new TickHandler(_MONTHLYUPDATE));
                    break;

                case "DAILYMORNING":
                    _AlarmTimer.AddAsyncJob(AlarmTime, new TickHandler(_DAILYMORNING));
                    break;

                case "DAILYNOON":
                    _AlarmTimer.AddAsyncJob(AlarmTime, new TickHandler(_DAILYNOON));
                    break;

                case "DAILYSUMMARY":
                    _AlarmTimer.AddAsyncJob(AlarmTime, new TickHandler(_DAILYSUMMARY));
                    break;

            }

        }

        /// <summary>
        /// Each handler matches TickHandler, so it receives the tick time but does not use it.
        /// </summary>
        private void _MONTHLYUPDATE(DateTime time)
        {
            MONTHLYUPDATE.BatchLoadIntexKeyTable("LE");
        }

        private void _DAILYMORNING(DateTime time)
        {
            DAILYMORNING.BatchLoadIntexKeyTable("LE");
        }

        private void _DAILYNOON(DateTime time)
        {
            DAILYNOON.BatchLoadIntexKeyTable("LE");
        }

        private void _DAILYSUMMARY(DateTime time)
        {
            DAILYSUMMARY.BatchLoadIntexKeyTable("LE");
        }
        
        private void _WEEKLYUPDATE(DateTime time)
        {
            WEEKLYUPDATE.BatchLoadIntexKeyTable("LE");
        }
        
        private void _DAILYUPDATE(DateTime time)
        {
            // The only handler that passes "EQ"; every other BatchLoadIntexKeyTable call here
            // passes "LE".
            DAILYUPDATE.BatchLoadIntexKeyTable("EQ");
        }
        
        private void _BATCHUPLOAD(DateTime time)
        {
            BATCHUPLOAD.BatchLoadIntexKeyTable("LE");
        }
        
        public void _BATCHVKVV(DateTime time)
        {
            // The instance is built on the first tick and reused by every later tick.
            if (this.BATCHVKVV == null) this.BATCHVKVV = new WPFExcelReport.BATCHVKVV(null,null,"        ");

            BATCHVKVV.Execute(null);
        }

        private void _GetSkyDriveFileList(DateTime time)
        {
            // Goes through the BATCHUPLOAD object even though this job is scheduled under its own
            // name.
            BATCHUPLOAD.GetSkyDriveFileList();
        }
        
        /// <summary>
        /// Reads FUNCTION.XML and MENU&lt;user&gt;.XML from the Documents folder beside the
        /// executable and merges them into a fresh SetUser; a missing file is skipped without
        /// error.
        /// </summary>
        public DataSet LoadSetSETUP(string company, string user)
        {
            DataSet SetPatSETUP = new DataSet();
            DataSet SetFile = new DataSet();
            SetUser = new DataSet();

            string xmlFileName = "";

            try
            {
                ArrayList fileNames = new ArrayList();

                // For an executable in C:\App this gives C:\App\Documents\, so the files read are
                // C:\App\Documents\FUNCTION.XML and, for user WPSVC, MENUWPSVC.XML.
                string xmlSetup = Path.Combine(ApplicationPath, "Documents") + Path.DirectorySeparatorChar;

                fileNames.Add("FUNCTION");
                // The user name is trimmed here, so " WPSVC " still finds MENUWPSVC.XML.
                fileNames.Add("MENU" + user.Trim());

                foreach (string fileName in fileNames)
                {
                    xmlFileName = xmlSetup + fileName + ".XML";

                    if (File.Exists(xmlFileName))
                    {
                        SetFile = new DataSet();
                        SetFile.ReadXml(xmlFileName);
                        // Merge adds the tables of each file to SetUser, so the MENU table name
                        // comes from the XML content rather than the file name.
                        SetUser.Merge(SetFile);
                    }
                }

                // tbFileList keeps its previous value when no FUNCTION table was loaded.
                if (SetUser.Tables.Contains("FUNCTION"))
                {
                    tbFileList = SetUser.Tables["FUNCTION"];
                }
            }
            catch (Exception ex)
            {
            }

            return SetPatSETUP;
        }

        /// <summary>
        /// Assigning a client asks it for the ID of each name collected in folders, so StartWatcher
        /// should run first for those folders to be looked up; the calls are not awaited.
        /// </summary>
        public Microsoft.Live.LiveConnectClient LiveClient
        {
            get { return client; }
            set { 
                client = value;
                foreach (string folder in folders)
                {
                    client.GetFolderID(folder);
                }
            }
        }
        
        public string ApplicationPath
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }
        
        /// <summary>
        /// Each entry pairs the full path of a file to upload (Key) with its remote folder name
        /// (Value); the queue object itself also serves as the lock for every enqueue, dequeue and
        /// clear.
        /// </summary>
        public System.Collections.Generic.Queue<KeyValuePair<string, string>> jobQ = new Queue<KeyValuePair<string, string>>();

        private System.Data.DataTable tbFileList = null;

        /// <summary>
        /// Paths that do not exist are skipped; for each one that does, the text of every immediate
        /// subdirectory is added to folders before its watcher starts.
        /// </summary>
        public void StartWatcher(List<string> watchpaths)
        {
            foreach (string vpath in watchpaths)
            {
                if (Directory.Exists(vpath))
                {

                    DirectoryInfo dstinfo = new DirectoryInfo(vpath);
                    FileInfo[] Files = dstinfo.GetFiles();

                    DirectoryInfo dir = new DirectoryInfo(vpath);
                    DirectoryInfo[] dirs = dir.GetDirectories();

                    try
                    {
                        for (int i = 0; i < dirs.Length; i++)
                        {
                            folders.Add(dirs[i].ToString());
                        }
                    }
                    catch
                    { }

                    Run(vpath);
                }
            }
        }

        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public void Run(string path)
        {
            System.IO.FileSystemWatcher watcher2 = new System.IO.FileSystemWatcher();
            watcher2.Path = path;
            watcher2.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite
                                 | NotifyFilters.FileName | NotifyFilters.DirectoryName;

            // The pattern also matches names that only contain .TOSKY, and IncludeSubdirectories
            // lets files in every subfolder raise events.
            watcher2.Filter = "*.TOSKY*";
            // Only Created events queue uploads; Renamed events go to OnRenamed, which just logs
            // them.
            watcher2.Created += new FileSystemEventHandler(OnChanged);
            watcher2.Renamed += new RenamedEventHandler(OnRenamed);
            watcher2.EnableRaisingEvents = true;
            watcher2.IncludeSubdirectories = true;
        }
        
        // Define the event handlers.
        private async void OnChanged(object source, FileSystemEventArgs e)
        {
            string fPath = e.FullPath;
            if (jobQ == null) jobQ = new Queue<KeyValuePair<string, string>>();

            FileInfo fileInfo = new FileInfo(fPath);
            if (fileInfo.Name == "BatchLoadIntexKeyTable.TOSKY")
            {
                // BatchUpload is async void, so the marker is deleted as soon as BatchUpload
                // reaches its first await, before its uploads finish.
                BatchUpload();
                File.Delete(fPath);
            }
            else if (fileInfo.Name == "ReadSkydrive.TOSKY")
            {
                ReadSkydrive();
                File.Delete(fPath);
            }
            else
            {
                string folder = fileInfo.DirectoryName;
                // For C:\IntexReport\PhoneDB\Sales\a.xls.TOSKY the folder becomes "Sales", and a
                // deeper file gives "Sales\2024"-style nested names. A file directly in the root
                // has DirectoryName C:\IntexReport\PhoneDB with no trailing separator, so nothing
                // is replaced and the folder lookup below is skipped.
                folder = folder.Replace("C:\\IntexReport\\PhoneDB\\", "");

                if (folder != "C:\\IntexReport\\PhoneDB")
                {
                    // Awaited so the remote folder ID is known before the job reaches ExecuteJob,
                    // which reads it back with CheckFolderID.
                    await LiveClient.GetFolderID(folder);
                }

                // ExecuteJob dequeues under the same lock.
                lock (jobQ)
                {
                    jobQ.Enqueue(new KeyValuePair<string, string>(fPath, folder));
                }
                // Each event starts its own drain loop, so several ExecuteJob calls can run at
                // once and share the queue and the running counter.
                ExecuteJob();

            }
        }
        
        // queue worker
        string RemoteName = "";
        
        /// <summary>
        /// Counts uploads in flight across all concurrent ExecuteJob loops; a loop takes a new job
        /// only while it is below 50.
        /// </summary>
        private int running = 0; //if > xx, delay

        async void ExecuteJob(string localfile, string folder)
        {
            LiveOperationResult result = null;

            string folderID = LiveClient.CheckFolderID(folder);

            string toPlain = localfile.Replace(".TOSKY", "");
            MemoryStream ms = new MemoryStream();
            FileInfo fileInfo = new FileInfo(toPlain);
            var fileName = fileInfo.Name;

            using (var fileStream = File.OpenRead(toPlain))
            {
                ms.SetLength(fileStream.Length);
                fileStream.Read(ms.GetBuffer(), 0, Convert.ToInt32(fileStream.Length));
            }

            result = await LiveClient.UploadAsync(folderID, fileName, ms, OverwriteOption.Overwrite);
            
            // Here the counter goes up after the upload and down again whether it succeeds or not.
            Interlocked.Increment(ref running);
            if (result.Error == null)
            {
                File.Delete(toPlain);
                File.Delete(toPlain + ".TOSKY");
            }
            Interlocked.Decrement(ref running);
        }

        /// <summary>
        /// Clears the queue, then queues every file found in each immediate subfolder of the root,
        /// whatever its extension; files directly in the root are not queued.
        /// </summary>
        public async void BatchUpload()
        {
            // Empties the queue, dropping any jobs still waiting in it.
            lock (jobQ)
            {
                jobQ.Clear();
            }

            try
            {
                string[] folderList = Directory.GetDirectories("C:\\IntexReport\\PhoneDB");

                string[] fileList;
                string folder;
                foreach (string pFolder in folderList)
                {
                    fileList = Directory.GetFiles(pFolder);
                    folder = pFolder.Replace("C:\\IntexReport\\PhoneDB\\", "");

                    if (folder != "C:\\IntexReport\\PhoneDB")
                    {
                        // Awaited once per folder, before any of its files are queued.
                        await LiveClient.GetFolderID(folder);
                    }

                    foreach (string pFile in fileList)
                    {
                        lock (jobQ)
                        {
                            jobQ.Enqueue(new KeyValuePair<string, string>(pFile, folder));
                        }
                    }//foreach (string pFile in fileList)
                }

                // One drain run starts only after all subfolders are queued; an exception anywhere
                // above is swallowed, and the files queued by then stay in jobQ.
                ExecuteJob();
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Contains no await, so the refresh runs synchronously and the caller deletes the marker
        /// only after it returns; errors are swallowed.
        /// </summary>
        private async void ReadSkydrive()
        {
            try
            {
                LiveClient.RefreshFileList("C:\\IntexReport\\PhoneDB");
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Drains jobQ one upload at a time; when 50 uploads are already in flight the loop keeps
        /// spinning, without waiting, until the count drops.
        /// </summary>
        public async void ExecuteJob()
        {
            try
            {
                while (jobQ.Count > 0)
                {
                    
                    if (running < 50)
                    {
                        KeyValuePair<string, string> item;
                        lock (jobQ)
                        {
                            // Checked again under the lock because another ExecuteJob loop may
                            // have taken the last item after the while test.
                            if (jobQ.Count == 0) break;
                            item = jobQ.Dequeue();
                        }

                        try
                        {
                            string localfile = item.Key;
                            string folder = item.Value;

                            LiveOperationResult result = null;

                            string folderID = LiveClient.CheckFolderID(folder);

                            // Removes every ".TOSKY" in the path, so a.xls.TOSKY uploads a.xls; a
                            // key without the suffix is uploaded as it is.
                            string toPlain = localfile.Replace(".TOSKY", "");
                            MemoryStream ms = new MemoryStream();
                            FileInfo fileInfo = new FileInfo(toPlain);
                            var fileName = fileInfo.Name;

                            using (var fileStream = File.OpenRead(toPlain))
                            {
                                // SetLength sizes the stream's buffer and leaves Position at 0, so
                                // the upload reads the bytes from the start.
                                ms.SetLength(fileStream.Length);
                                fileStream.Read(ms.GetBuffer(), 0, Convert.ToInt32(fileStream.Length));
                            }
                            // The counter brackets the awaited upload, whether it ends or throws.
                            Interlocked.Increment(ref running);
                            try
                            {
                                // OverwriteOption.Overwrite replaces a remote file of the same
                                // name in that folder.
                                result = await LiveClient.UploadAsync(folderID, fileName, ms, OverwriteOption.Overwrite);
                            }
                            finally
                            {
                                Interlocked.Decrement(ref running);
                            }

                            if (result.Error == null)
                            {
                                File.Delete(toPlain);
                                // The marker path is rebuilt from the plain name, so both the data
                                // file and its marker are removed only after a successful upload.
                                File.Delete(toPlain + ".TOSKY");
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }//if (running < 50)
                    
                }//while (jobQ.Count > 0)
            }
            catch (Exception)
            {
            }
            
            return ;
        }//ExecuteJob()

        private void OnRenamed(object source, RenamedEventArgs e)
        {
            // Specify what is done when a file is renamed.
            Console.WriteLine("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);
        }
        
        /// <summary>
        /// Shared by StartQueueWork, which stops, clears and restarts it, and by SetAlarmTimer,
        /// which adds the jobs.
        /// </summary>
        private Schedule.ScheduleTimer _AlarmTimer = new Schedule.ScheduleTimer();

        private delegate void TickHandler(DateTime tick);

        /// <summary>
        /// Creates the C:\IntexReport\PhoneDB root if needed, then adds the value of every
        /// appSettings key starting with "wpath" (for example wpath1 and wpath2) to watchpath in
        /// config order; any error is swallowed.
        /// </summary>
        private void ReadConfig()
        {
            string sKey="";
            try
            {
                if (!System.IO.Directory.Exists("C:\\IntexReport"))
                {
                    System.IO.Directory.CreateDirectory("C:\\IntexReport");
                }
                if (!System.IO.Directory.Exists("C:\\IntexReport\\PhoneDB"))
                {
                    System.IO.Directory.CreateDirectory("C:\\IntexReport\\PhoneDB");
                }

                foreach (string skeyAppSetting in System.Configuration.ConfigurationSettings.AppSettings)
                {
                    sKey = skeyAppSetting.ToString();
                    if (sKey.StartsWith("wpath"))
                    {
                        watchpath.Add(System.Configuration.ConfigurationSettings.AppSettings[sKey].ToString());
                    }
                }
            }
            catch (Exception e)
            { }

        }
        public delegate void ReportEventHandler(object sender, Schedule.ReportEventArgs e);
        /// <summary>
        /// Filled by ReadConfig and handed to StartWatcher by the constructor.
        /// </summary>
        List<string> watchpath = new List<string>();
        /// <summary>
        /// Subdirectory texts collected by StartWatcher; the LiveClient setter looks up the remote
        /// ID of each.
        /// </summary>
        private System.Collections.ArrayList folders = new System.Collections.ArrayList();

        /// <summary>
        /// Null until LoadSetSETUP builds it; StartQueueWork reads the MENU table from it.
        /// </summary>
        DataSet SetUser = null;

        Config _Config = null;
        /// <summary>
        /// Backing field of LiveClient; OnChanged, BatchUpload, ReadSkydrive and ExecuteJob all
        /// call through it.
        /// </summary>
        Microsoft.Live.LiveConnectClient client = null;
        System.Threading.Timer DailyTimer = null;
        System.Threading.Timer WeeksTimer = null;

        WPFExcelReport.BATCHVKVV BATCHVKVV = null;
        
        /// <summary>
        /// Defaults that the constructor overwrites with the Company and User settings when
        /// readconfig is true.
        /// </summary>
        string company = "ZENVAREL";
        string user = "WPSVC";

        string file = "";
    }
}

/// <summary>
/// Data contract whose five DataMember properties are serialized; DataContractSerializer writes the
/// Image bytes as base64 text in XML.
/// </summary>
[DataContract]
public class ImageResult
{ 
    [DataMember]
    public int num0 { get; set; } 
    [DataMember]
    public int num2 { get; set; } 
    [DataMember]
    public string str0 { get; set; } 
    [DataMember]
    public string str1 { get; set; } 
    [DataMember]
    public byte[] Image { get; set; } 
}
