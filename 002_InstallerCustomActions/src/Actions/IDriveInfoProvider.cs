/*
 * Declares one query mapping a drive letter string to a long free-space value.
 */
namespace InstallerCustomActions.Actions
{
    public interface IDriveInfoProvider
    {
        long GetAvailableFreeSpace(string driveLetter);
    }
}
