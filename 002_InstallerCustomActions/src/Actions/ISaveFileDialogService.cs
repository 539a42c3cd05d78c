/*
 * Declares one parameterless call that returns a file name string from a dialog.
 */
namespace InstallerCustomActions.Actions
{
    public interface ISaveFileDialogService
    {
        string ShowDialogAndGetFilename();
    }
}
