/*
 * Declares a single parameterless method that returns text as a string.
 */
namespace InstallerCustomActions.Actions
{
    public interface IClipboardReader
    {
        string GetText();
    }
}
