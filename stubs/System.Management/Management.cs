// Stand-in for System.Management (WMI), which Mono only throws NotImplementedException from. It
// answers Win32_ComputerSystem's Manufacturer and Model with this machine's firmware identity from
// /sys/class/dmi/id (sys_vendor, product_name); DMI_ID_DIR moves that folder.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances = new List<ManagementObject>();

        internal ManagementObjectCollection(string className)
        {
            // Only Win32_ComputerSystem gets an instance in this stub; WMI would also list the
            // instances of any other class asked for.
            if (className == "Win32_ComputerSystem")
            {
                instances.Add(new ManagementObject(new Dictionary<string, object>
                {
                    { "Manufacturer", ReadDmi("sys_vendor") },
                    { "Model", ReadDmi("product_name") },
                }));
            }
        }

        private static string ReadDmi(string name)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("DMI_ID_DIR") ?? "/sys/class/dmi/id", name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    public class ManagementClass
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(path);
        }
    }
}
