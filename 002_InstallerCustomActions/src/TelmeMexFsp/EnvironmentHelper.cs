using System;

namespace InstallerCustomActions.TelmeMexFsp
{
    public class EnvironmentHelper : IEnvironmentHelper
    {
        public string GetFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }
    }
}
