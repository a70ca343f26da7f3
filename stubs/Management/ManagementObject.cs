// Stand-in for WMI (System.Management), compiled only where the OS is not Windows: Mono does not
// implement it. It answers the queries the code makes: Win32_ComputerSystem and Win32_Processor
// from this machine, and Win32_Service.Name='x' with its PathName from the service list of the
// ServiceController stand-in. Only the members the code calls.
using System.Collections.Generic;
using System.ServiceProcess;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly string _path;

        internal ManagementObject()
        {
        }

        /// <summary>An object by its path, such as Win32_Service.Name='x'.</summary>
        public ManagementObject(string path)
        {
            _path = path;
        }

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
            internal set { _properties[propertyName] = value; }
        }

        /// <summary>Reads the object named by the path; a service that is not listed throws.</summary>
        public void Get()
        {
            const string prefix = "Win32_Service.Name='";
            if (_path == null || !_path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid object path");
            }
            string name = _path.Substring(prefix.Length).TrimEnd('\'');
            foreach (ServiceController service in ServiceController.GetServices())
            {
                if (service.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    this["Name"] = service.ServiceName;
                    this["PathName"] = service.PathName;
                    return;
                }
            }
            throw new ManagementException("Not found");
        }

        public void Dispose()
        {
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>This machine as one processor package holding all its cores.</summary>
        public List<ManagementObject> Get()
        {
            ManagementObject result = new ManagementObject();
            if (_query.IndexOf("Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result["NumberOfProcessors"] = 1;
                result["NumberOfLogicalProcessors"] = Environment.ProcessorCount;
            }
            else if (_query.IndexOf("Win32_Processor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result["NumberOfCores"] = Environment.ProcessorCount;
            }
            else
            {
                throw new ManagementException("Unsupported query: " + _query);
            }
            return new List<ManagementObject>() { result };
        }
    }
}
