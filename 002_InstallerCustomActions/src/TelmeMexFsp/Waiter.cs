using System.Threading;

namespace InstallerCustomActions.TelmeMexFsp
{
    public class Waiter : IWaiter
    {
        public void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
