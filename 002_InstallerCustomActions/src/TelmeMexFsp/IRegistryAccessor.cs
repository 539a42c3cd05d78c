/*
 * Declares two string reads of a named value at a key path: GetHklmValue and GetHkcuValue.
 */
namespace InstallerCustomActions.TelmeMexFsp
{
    public interface IRegistryAccessor
    {
        string GetHklmValue(string keyPath, string valueName);
        string GetHkcuValue(string keyPath, string valueName);
    }
}
