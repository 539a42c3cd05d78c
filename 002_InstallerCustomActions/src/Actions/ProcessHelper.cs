using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace InstallerCustomActions.Actions
{
    public class ProcessHelper : IProcessHelper
    {
        public IEnumerable<IProcess> GetProcessesByName(string name)
        {
            return Process.GetProcessesByName(name).Select(process => new ProcessWrapper(process)).ToList();
        }

        public void Kill(IProcess process)
        {
            ((ProcessWrapper)process).Kill();
        }
    }
}
