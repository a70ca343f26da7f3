// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), compiled
// only where the OS is not Windows: Mono does not implement it. The installed services are read
// from a plain list, services.list beside the program: one service a line, its name, status
// (Running, Stopped, ...) and PathName separated by tabs. Only the members the code calls.
using System.Collections.Generic;
using System.IO;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public static string ListFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.list"); }
        }

        public string ServiceName { get; private set; }
        public ServiceControllerStatus Status { get; private set; }
        internal string PathName { get; private set; }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            if (File.Exists(ListFile))
            {
                foreach (string line in File.ReadAllLines(ListFile))
                {
                    string[] fields = line.Split('\t');
                    if (fields.Length >= 3)
                    {
                        ServiceController service = new ServiceController();
                        service.ServiceName = fields[0];
                        service.Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), fields[1], true);
                        service.PathName = fields[2];
                        services.Add(service);
                    }
                }
            }
            return services.ToArray();
        }
    }
}
