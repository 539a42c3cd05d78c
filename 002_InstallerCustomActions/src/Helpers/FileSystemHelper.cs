using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace InstallerCustomActions.Helpers
{
    public class FileSystemHelper : IFileSystemHelper
    {
        public IEnumerable<string> GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void DeleteDirectory(string path, bool recursive = true)
        {
            Directory.Delete(path, recursive);
        }

        public bool IsDirectoryEmpty(string path)
        {
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }

        public string CombinePath(params string[] paths)
        {
            return Path.Combine(paths);
        }
    }
}
