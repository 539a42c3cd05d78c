/*
 * Declares read-only file version and product version strings.
 */
namespace InstallerCustomActions.Helpers
{
    public interface IFileVersionInfo
    {
        string FileVersion { get; }
        string ProductVersion { get; }
    }
}
