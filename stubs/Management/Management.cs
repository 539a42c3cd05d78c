/*
 * Stand-in for WMI (System.Management) on Linux, with only what CDM.Control calls: the query
 * SELECT * FROM Win32_Process WHERE ProcessId = N, and Win32_Process.GetOwner, which fills in the
 * process owner's user name (from /proc/N/status and the passwd database) and domain.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_queryString, @"^SELECT \* FROM Win32_Process WHERE ProcessId = (\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: only Win32_Process by ProcessId is supported here");
            }

            int processId = int.Parse(match.Groups[1].Value);
            var found = File.Exists($"/proc/{processId}/status") ? new[] { new ManagementObject(processId) } : Array.Empty<ManagementObject>();
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly IEnumerable<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly int _processId;

        internal ManagementObject(int processId)
        {
            _processId = processId;
        }

        // GetOwner: args[0] receives the user name, args[1] the domain; returns 0 on success.
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner")
            {
                throw new ManagementException("Method not supported here: " + methodName);
            }

            string uid = File.ReadLines($"/proc/{_processId}/status")
                .First(line => line.StartsWith("Uid:"))
                .Split('\t', StringSplitOptions.RemoveEmptyEntries)[1];
            string[]? user = File.ReadLines("/etc/passwd")
                .Select(line => line.Split(':'))
                .FirstOrDefault(fields => fields.Length > 2 && fields[2] == uid);
            if (user == null)
            {
                return 2u;
            }

            args[0] = user[0];
            args[1] = Environment.MachineName;
            return 0u;
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
