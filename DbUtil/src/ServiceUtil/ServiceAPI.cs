/*
 * Looks up Windows services by name, case-insensitively, in the local service controller list. It
 * also derives a service's install folder from the command line that WMI reports for it. Every
 * method catches its exceptions and returns its not-found value instead: false, "Non-Service" or
 * null.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.Management;

namespace ServiceUtil
{
    public class ServiceAPI
    {
        public static bool ServiceExists(string serviceName)
        {
            try
            {
                // An enumeration failure lands in the catch and is treated the same as a service
                // that isn't found.
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
            }
            catch (Exception ex)
            {
            }

            return false;
        }

        public static bool IsServiceRunning(string serviceName)
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController service in services)
                {
                    // Any state other than Stopped counts as running, including the start, stop
                    // and pause states.
                    if (service.ServiceName.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase))
                        return service.Status != ServiceControllerStatus.Stopped; 
                }
            }
            catch (Exception ex)
            {
            }

            // if not found
            return false;
        }

        public static string GetServiceStatus(string serviceName)
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController service in services)
                {
                    // Returns the enum name, such as Running or Paused.
                    if (service.ServiceName.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase))
                        return service.Status.ToString();
                }
            }
            catch (Exception ex)
            {
            }

            // if not found
            return "Non-Service";
        }

        // http://stackoverflow.com/questions/65460/find-installation-directory-of-a-windows-service-from-its-name
        public static string GetServiceInstallFolder(string serviceName)
        {
            try
            {
                // Stays empty for a Java service without the working-dir option, so the caller
                // gets an empty string. Null is returned only when the WMI lookup throws.
                string binPath = "";
                using (ManagementObject wmiService = new ManagementObject("Win32_Service.Name='" + serviceName + "'"))
                {
                    wmiService.Get();
                    string PathName = wmiService["PathName"].ToString();
                    // Quotes are stripped so a quoted path can be searched and split as plain
                    // text.
                    PathName = PathName.Replace("\"", "");

                    // for JAVA service
                    if (PathName.StartsWith("java.exe", StringComparison.InvariantCultureIgnoreCase) || PathName.Replace("/", "\\").IndexOf("\\java.exe", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        // For a Java wrapper, the folder is the text after -Dwrapper.working.dir=
                        // up to the next '-'. Example: java.exe -Dwrapper.working.dir=D:\app\
                        // -Xmx512m gives D:\app\ after the trim.
                        int pos = PathName.IndexOf("-Dwrapper.working.dir=",  0, PathName.Length, StringComparison.InvariantCultureIgnoreCase);
                        if (pos >= 0)
                        {
                            PathName = PathName.Substring(pos + "-Dwrapper.working.dir=".Length);
                            pos = PathName.IndexOf("-", 0, PathName.Length, StringComparison.InvariantCultureIgnoreCase);
                            if (pos >= 0)
                            {
                                PathName = PathName.Substring(0, pos);
                            }
                            binPath = PathName.Trim();
                        }
                    }
                    else // for .EXE
                    {
                        // For other services the directory part of the unquoted command line is
                        // used. Example: "C:\Svc\bin\svc.exe" -k becomes C:\Svc\bin\svc.exe -k,
                        // which gives C:\Svc\bin.
                        binPath = Path.GetDirectoryName( PathName );
                    }

                    if (!string.IsNullOrEmpty(binPath))
                    {
                        // Any non-empty result uses backslashes and ends with one, so a file name
                        // can be appended directly.
                        binPath = binPath.Replace("/", "\\");
                        if (!binPath.EndsWith("\\"))
                            binPath += "\\";
                    }  
                    return binPath;                  
                }
            }
            catch (Exception ex)
            {
            }

            // if not found
            return null;
        }


    }
}
