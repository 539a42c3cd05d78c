/*
 * Declares a file existence check and a lookup returning version information for a path.
 */
namespace InstallerCustomActions.Helpers
{
    public interface IFileHelper
    {
        bool Exists(string path);
        IFileVersionInfo GetVersionInfo(string path);
    }
}
