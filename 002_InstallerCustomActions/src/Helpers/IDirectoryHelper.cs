/*
 * Declares an existence check and a delete with a required recursive flag for directory paths.
 */
namespace InstallerCustomActions.Helpers
{
    public interface IDirectoryHelper
    {
        bool Exists(string path);
        void Delete(string path, bool recursive);
    }
}
