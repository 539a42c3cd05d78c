/*
 * Declares file and directory checks, creation, moves, deletion and listing for the TelmeMexFsp
 * code. It is a separate interface from the same-named one in the Actions namespace.
 */
using System.IO;
using System.Collections.Generic;

namespace InstallerCustomActions.TelmeMexFsp
{
    public interface IFileSystem
    {
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void MoveDirectory(string source, string destination);
        bool FileExists(string path);
        /// <summary>
        /// The defaults mean all entries at the top level only; they apply only when the call is
        /// made through a variable typed as this interface.
        /// </summary>
        string[] GetDirectories(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly);
        string[] GetFiles(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly);
        void DeleteDirectory(string path, bool recursive);
        void MoveFile(string sourceFileName, string destFileName);
        /// <summary>
        /// Unlike GetDirectories, this has no default pattern and returns a sequence rather than an
        /// array.
        /// </summary>
        IEnumerable<string> EnumerateDirectories(string path, string searchPattern);
    }
}
