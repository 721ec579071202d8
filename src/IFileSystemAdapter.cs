/*
 * Declares the file and folder operations that database code needs, so callers can take
 * FileSystemAdapter or a substitute instead of calling System.IO directly.
 */
namespace TELRAVIK.VLM.DatabaseCommon
{
    /// <summary>
    /// Wrapper for system.io file functions
    /// </summary>
    public interface IFileSystemAdapter
    {
        bool FileExists(string path);
        bool DirectoryExists(string path);
        long GetFileSize(string path);
        /// <summary>
        /// Free bytes on the drive that holds path.
        /// </summary>
        long GetDriveEmptySpace(string path);
        void DeleteDirectory(string path, bool recursive);
        void DeleteFile(string path);
        string[] GetFilesInDirectory(string path);
        void CreateDirectory(string path);
        void CopyFile(string sourceFilePath, string destinationFilePath, bool overwrite = false);
    }
}
