// Stand-in for the Live Connect client of SkyDrive, a cloud service behind sign-in that can't be
// had here. The SkyDrive is the folder "SkyDrive" under the working folder, and a folder's ID is
// its full path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Live
{
    public enum OverwriteOption
    {
        Overwrite
    }

    public class LiveOperationResult
    {
        public Exception Error { get; set; }
    }

    public class LiveConnectClient
    {
        private string RootID = Path.Combine(Directory.GetCurrentDirectory(), "SkyDrive");

        private Dictionary<string, string> FolderIDs = new Dictionary<string, string>();

        public LiveConnectClient()
        {
            Directory.CreateDirectory(RootID);
        }

        /// <summary>
        /// Resolves the SkyDrive folder named by the last segment of folder, creating it when
        /// missing, and remembers its ID.
        /// </summary>
        public Task GetFolderID(string folder)
        {
            string folderID = Directory.CreateDirectory(Path.Combine(RootID, Path.GetFileName(folder))).FullName;
            lock (FolderIDs)
            {
                FolderIDs[folder] = folderID;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The remembered ID, or the SkyDrive root's ID for a folder never resolved.
        /// </summary>
        public string CheckFolderID(string folder)
        {
            string folderID;
            lock (FolderIDs)
            {
                return FolderIDs.TryGetValue(folder, out folderID) ? folderID : RootID;
            }
        }

        public async Task<LiveOperationResult> UploadAsync(string folderID, string fileName, Stream stream, OverwriteOption option)
        {
            LiveOperationResult result = new LiveOperationResult();
            try
            {
                using (FileStream file = File.Create(Path.Combine(folderID, fileName)))
                {
                    await stream.CopyToAsync(file);
                }
            }
            catch (Exception ex)
            {
                result.Error = ex;
            }
            return result;
        }

        /// <summary>
        /// Copies into localFolder, folder by folder, each SkyDrive file that it lacks.
        /// </summary>
        public void RefreshFileList(string localFolder)
        {
            foreach (string folder in Directory.GetDirectories(RootID))
            {
                string localPath = Directory.CreateDirectory(Path.Combine(localFolder, Path.GetFileName(folder))).FullName;
                foreach (string file in Directory.GetFiles(folder))
                {
                    string localFile = Path.Combine(localPath, Path.GetFileName(file));
                    if (!File.Exists(localFile))
                    {
                        File.Copy(file, localFile);
                    }
                }
            }
        }
    }
}
