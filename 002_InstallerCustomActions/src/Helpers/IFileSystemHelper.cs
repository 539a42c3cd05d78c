/*
 * Declares the directory operations both AppData cleanup actions rely on: listing, existence,
 * emptiness, recursive-by-default deletion and path joining.
 */
using System.Collections.Generic;

namespace InstallerCustomActions.Helpers
{
    public interface IFileSystemHelper
    {
        IEnumerable<string> GetDirectories(string path);
        bool DirectoryExists(string path);
        void DeleteDirectory(string path, bool recursive = true);
        bool IsDirectoryEmpty(string path);
        string CombinePath(params string[] paths);
    }
}
