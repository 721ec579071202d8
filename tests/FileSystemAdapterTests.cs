// Tests of FileSystemAdapter, used through IFileSystemAdapter as its callers use it.
using System;
using System.IO;
using TELRAVIK.VLM.DatabaseCommon;
using Xunit;

namespace TELRAVIK.VLM.Licensing.Tests
{
    /// <summary>
    /// FileSystemAdapter is reached through IFileSystemAdapter, as its callers use it, and each
    /// result is checked against a real temporary folder with a fresh GUID name, so runs never
    /// share files.
    /// </summary>
    public class FileSystemAdapterTests
    {
        [Fact]
        public void FileOperations_PassStraightToSystemIO()
        {
            IFileSystemAdapter files = new FileSystemAdapter();
            var folder = Path.Combine(Path.GetTempPath(), "vlm-files-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(folder, "a.txt");
            var copy = Path.Combine(folder, "b.txt");

            files.CreateDirectory(folder);
            File.WriteAllText(source, "hello");
            files.CopyFile(source, copy);

            Assert.True(files.DirectoryExists(folder));
            Assert.True(files.FileExists(copy));
            // "hello" is five ASCII characters, and File.WriteAllText writes UTF-8 without a
            // byte-order mark, so the copy must be exactly 5 bytes.
            Assert.Equal(5, files.GetFileSize(copy));
            var listed = files.GetFilesInDirectory(folder);
            // Listing order is not fixed, so it is sorted ordinally before comparing; "a.txt"
            // sorts before "b.txt", which puts source first.
            Array.Sort(listed, StringComparer.Ordinal);
            Assert.Equal(new[] { source, copy }, listed);
            Assert.True(files.GetDriveEmptySpace(folder) > 0);
            // A second copy onto the existing b.txt must fail with IOException rather than
            // overwrite it.
            Assert.Throws<IOException>(() => files.CopyFile(source, copy));

            files.DeleteFile(copy);
            Assert.False(files.FileExists(copy));
            // The folder still holds a.txt, so the recursive flag is needed for the delete to
            // succeed.
            files.DeleteDirectory(folder, true);
            Assert.False(files.DirectoryExists(folder));
        }
    }
}
