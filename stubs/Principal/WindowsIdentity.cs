/*
 * Stand-in for Windows identities (the framework's System.Security.Principal.Windows) on Linux,
 * with only the members CDM.Control calls: the current user is an administrator only as root.
 */
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    public enum WindowsBuiltInRole
    {
        Administrator = 544
    }

    public class WindowsIdentity
    {
        private WindowsIdentity(uint userId)
        {
            UserId = userId;
        }

        internal uint UserId { get; }

        [DllImport("libc")]
        private static extern uint geteuid();

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity(geteuid());
        }
    }

    public class WindowsPrincipal
    {
        private readonly WindowsIdentity _identity;

        public WindowsPrincipal(WindowsIdentity ntIdentity)
        {
            _identity = ntIdentity;
        }

        public virtual bool IsInRole(WindowsBuiltInRole role)
        {
            return role == WindowsBuiltInRole.Administrator && _identity.UserId == 0;
        }
    }
}
