// A stand-in for WMI (System.Management), which is a Windows service: it answers
// "SELECT * FROM Win32_Process" from /proc on this machine. It holds only the members that
// ProviderDataQuery calls, with the real API's signatures.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        /// <summary>
        /// Returns one object per running process. A query for another class throws.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (!Regex.IsMatch(_queryString, @"^\s*SELECT\s+\*\s+FROM\s+Win32_Process\s*$", RegexOptions.IgnoreCase))
            {
                throw new ArgumentException("This stand-in answers only SELECT * FROM Win32_Process: " + _queryString);
            }

            List<ManagementBaseObject> processes = new List<ManagementBaseObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                uint processId;
                if (uint.TryParse(Path.GetFileName(folder), out processId))
                {
                    try
                    {
                        processes.Add(new ManagementObject(processId, File.ReadAllText(Path.Combine(folder, "comm")).TrimEnd('\n')));
                    }
                    catch (IOException)
                    {
                        // the process ended after the folder was listed
                    }
                }
            }
            return new ManagementObjectCollection(processes);
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects.GetEnumerator());
        }

        public class ManagementObjectEnumerator
        {
            private List<ManagementBaseObject>.Enumerator _objects;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return _objects.Current; }
            }

            public bool MoveNext()
            {
                return _objects.MoveNext();
            }
        }
    }

    public class ManagementBaseObject
    {
        protected readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
        }
    }

    /// <summary>
    /// One Win32_Process: its ProcessId and Name (the command name of /proc/ID/comm).
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>WMI's return code for a method that failed for an unknown reason.</summary>
        private const uint UnknownFailure = 8;

        internal ManagementObject(uint processId, string name)
        {
            Properties["ProcessId"] = processId;
            Properties["Name"] = name;
        }

        /// <summary>
        /// GetOwner: fills args[0] with the account name of the process owner's uid and args[1] with
        /// the machine name, and returns 0; a process that can't be read returns a non-zero code.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner")
            {
                throw new ArgumentException("This stand-in has no method " + methodName);
            }

            try
            {
                string uid = File.ReadLines("/proc/" + Properties["ProcessId"] + "/status")
                    .First(line => line.StartsWith("Uid:")).Split('\t')[1];
                args[0] = File.ReadLines("/etc/passwd").Select(line => line.Split(':')).First(fields => fields[2] == uid)[0];
                args[1] = Environment.MachineName;
                return 0u;
            }
            catch (Exception)
            {
                return UnknownFailure;
            }
        }
    }
}
