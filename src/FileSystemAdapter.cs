/*
 * Implements IFileSystemAdapter by passing each call straight to the System.IO File, Directory,
 * FileInfo and DriveInfo classes, so their exceptions reach the caller unchanged.
 */
using System.IO;

namespace TELRAVIK.VLM.DatabaseCommon
{
    public class FileSystemAdapter : IFileSystemAdapter
    {
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public long GetFileSize(string path)
        {
            // FileInfo.Length throws FileNotFoundException when the file does not exist.
            return new FileInfo(path).Length;
        }

        public long GetDriveEmptySpace(string path)
        {
            // The result counts only the free bytes available to the current user, which can be
            // fewer than the drive's total free space.
            return new DriveInfo(path).AvailableFreeSpace;
        }

        public void DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public string[] GetFilesInDirectory(string path)
        {
            return Directory.GetFiles(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// With overwrite false, an existing destination makes File.Copy throw IOException.
        /// </summary>
        public void CopyFile(string sourceFilePath, string destinationFilePath, bool overwrite = false)
        {
            File.Copy(sourceFilePath, destinationFilePath, overwrite);
        }
    }
}
