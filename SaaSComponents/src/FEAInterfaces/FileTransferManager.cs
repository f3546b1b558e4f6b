using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Utilities;

namespace FEAInterfaces
{
    public interface IFileTransferManager
    {
        bool DownloadFolder(string RemoteFolder, string LocalFolder);
    }

    /// <summary>
    /// Copies folders from the storage server, an S3-like bucket that the settings StorageServer
    /// (its URL) and StorageBucket name; a folder is a key prefix, with \ or / between its parts
    /// </summary>
    public class FileTransferManagerClass : IFileTransferManager
    {
        /// <summary>
        /// Copies the files that stand directly in RemoteFolder into LocalFolder, which is made for them
        /// </summary>
        /// <returns>False when the folder holds no file or can't be listed</returns>
        public bool DownloadFolder(string RemoteFolder, string LocalFolder)
        {
            IConfigManager config = new ConfigManagerClass();
            string bucket = config.get_AppSetting("StorageServer") + "/" + config.get_AppSetting("StorageBucket") + "/";
            string prefix = RemoteFolder.Replace('\\', '/').TrimEnd('/') + "/";
            IO_Result list = new IO_Request(bucket + "?list-type=2&delimiter=%2F&prefix=" + Uri.EscapeDataString(prefix), "GET").Send(false, true);
            if (list.state == IO_Result.IO_ResultState.FAILURE)
            {
                return false;
            }
            XNamespace s3 = "http://s3.amazonaws.com/doc/2006-03-01/";
            string[] keys = XDocument.Parse(list.result).Descendants(s3 + "Key").Select(key => key.Value).ToArray();
            foreach (string key in keys)
            {
                IO_Result file = new IO_Request(bucket + string.Join("/", key.Split('/').Select(Uri.EscapeDataString)), "GET").Send(true, false);
                file.TestFailure();
                Directory.CreateDirectory(LocalFolder);
                using (Stream body = file.response.GetResponseStream())
                using (FileStream local = File.Create(Path.Combine(LocalFolder, Path.GetFileName(key))))
                {
                    body.CopyTo(local);
                }
                file.response.Close();
            }
            return keys.Length > 0;
        }
    }
}
