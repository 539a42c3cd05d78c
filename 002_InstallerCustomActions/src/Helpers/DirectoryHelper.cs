using System.IO;

namespace InstallerCustomActions.Helpers
{
    public class DirectoryHelper : IDirectoryHelper
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }
    }
}
