/*
 * File system helpers that create, clear, move and delete folders and files. Creating is
 * idempotent because Directory.CreateDirectory does nothing when the folder already exists.
 */
using System.IO;

namespace Calmezo.Connector.IO
{
    public static class IOHelper
    {
        public static void EnsureDirectoryForFile(string filePath)
        {
            EnsureExistingDirectory(Path.GetDirectoryName(filePath));
        }

        public static void DeleteFileIfExists(string filePath)
        {
            if (File.Exists(filePath))
                File.Delete(filePath);
        }

        /// <summary>
        /// A path under the system's temporary folder.
        /// </summary>
        public static string GetTempPath(string folderName, string subFolderName)
        {
            return Path.Combine(Path.GetTempPath(), folderName, subFolderName);
        }

        public static void EnsureEmptyDirectory(string dirPath)
        {
            // The delete is recursive, so all contents are lost before the folder is created
            // again, empty.
            if (Directory.Exists(dirPath))
                Directory.Delete(dirPath, true);
            Directory.CreateDirectory(dirPath);
        }

        public static void EnsureExistingDirectory(string dirPath)
        {
            Directory.CreateDirectory(dirPath);
        }

        public static void MoveDirectory(string sourceDirPath, string targetDirPath)
        {
            // Directory.Move throws IOException when the target already exists, so clear or delete
            // the target first.
            Directory.Move(sourceDirPath, targetDirPath);
        }
    }
}
