/*
 * Declares a file existence check and a copy whose overwrite flag defaults to true.
 */
namespace InstallerCustomActions.Actions
{
    public interface IFileSystem
    {
        bool FileExists(string path);
        void FileCopy(string source, string destination, bool overwrite = true);
    }
}
