/*
 * Declares a lookup from an Environment.SpecialFolder value to its path string.
 */
using System;

namespace InstallerCustomActions.TelmeMexFsp
{
    public interface IEnvironmentHelper
    {
        string GetFolderPath(Environment.SpecialFolder folder);
    }
}
