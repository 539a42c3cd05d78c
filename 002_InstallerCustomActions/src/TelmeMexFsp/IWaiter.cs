/*
 * Declares a single Sleep call taking a duration in milliseconds.
 */
namespace InstallerCustomActions.TelmeMexFsp
{
    public interface IWaiter
    {
        void Sleep(int milliseconds);
    }
}
