// Stand-in for System.Management (WMI), used when not building on Windows: Mono's copy throws
// NotImplementedException. Only the members the Priridex library calls. Instances are read from
// this machine: Win32_Processor from /proc/cpuinfo, Win32_BIOS and Win32_BaseBoard from
// /sys/class/dmi/id (absent -> no instance), Win32_OperatingSystem as one instance. There is no
// MSI database here, so Win32_Product has no instance. Win32Shutdown is recorded in the tool log
// (WINTOOL_LOG, as the Windows tool stand-in uses), never performed.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ConnectionOptions Options { get; } = new ConnectionOptions();
    }

    public class InvokeMethodOptions
    {
    }

    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }

        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values) { this.values = values; }

        public PropertyData this[string propertyName]
        {
            get
            {
                if (!values.ContainsKey(propertyName))
                    throw new ManagementException("Not found");
                return new PropertyData(values[propertyName]);
            }
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(values); } }

        public object this[string propertyName]
        {
            // An unknown name gives null in this stub, unlike System.Management, whose indexer
            // throws ManagementException.
            get { object v; return values.TryGetValue(propertyName, out v) ? v : null; }
            set { values[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return Properties[propertyName].Value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            string args = inParameters == null ? string.Empty : string.Join(" ", inParameters.values.Select(p => p.Key + "=" + p.Value));
            string log = Environment.GetEnvironmentVariable("WINTOOL_LOG");
            if (string.IsNullOrEmpty(log))
                log = Path.Combine(Path.GetTempPath(), "ivue-tools.log");
            // Only appends the call to the log and returns an empty object. System.Management runs
            // the WMI method and returns its out parameters, so ReturnValue reads as null here.
            File.AppendAllText(log, ClassName + "." + methodName + " " + args + Environment.NewLine);
            return new ManagementBaseObject();
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public int Count { get { return objects.Count; } }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementScope Scope { get; } = new ManagementScope();

        public ManagementClass(string path) { ClassName = path; }

        /// <summary>
        /// Does nothing in this stub, whereas System.Management binds to the WMI class here.
        /// </summary>
        public void Get()
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Returns an empty object for any method name, unlike System.Management, which gives
            // the method's in-parameters.
            return new ManagementBaseObject();
        }

        public ManagementObjectCollection GetInstances()
        {
            var found = new List<ManagementObject>();
            var values = ReadInstance(ClassName);
            if (values != null)
            {
                var mo = new ManagementObject { ClassName = ClassName };
                foreach (var pair in values)
                    mo.values[pair.Key] = pair.Value;
                found.Add(mo);
            }
            return new ManagementObjectCollection(found);
        }

        private static Dictionary<string, object> ReadInstance(string className)
        {
            switch (className)
            {
                case "Win32_Processor":
                    return FromCpuInfo();
                case "Win32_BIOS":
                    return FromDmi(new Dictionary<string, string> {
                        { "Manufacturer", "bios_vendor" }, { "SMBIOSBIOSVersion", "bios_version" },
                        { "Version", "bios_version" }, { "ReleaseDate", "bios_date" }, { "SerialNumber", "product_serial" } });
                case "Win32_BaseBoard":
                    return FromDmi(new Dictionary<string, string> {
                        { "Manufacturer", "board_vendor" }, { "Name", "board_name" },
                        { "Model", "board_version" }, { "SerialNumber", "board_serial" } });
                case "Win32_OperatingSystem":
                    return new Dictionary<string, object> { { "Name", Environment.OSVersion.VersionString } };
                default:
                    return null;
            }
        }

        private static Dictionary<string, object> FromCpuInfo()
        {
            const string cpuInfo = "/proc/cpuinfo";
            if (!File.Exists(cpuInfo))
                return null;
            var fields = new Dictionary<string, string>();
            foreach (string line in File.ReadLines(cpuInfo))
            {
                if (line.Trim().Length == 0 && fields.Count > 0)
                    break;    // the first processor only
                int colon = line.IndexOf(':');
                if (colon > 0 && !fields.ContainsKey(line.Substring(0, colon).Trim()))
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            var result = new Dictionary<string, object>();
            string value;
            if (fields.TryGetValue("model name", out value)) result["Name"] = value;
            if (fields.TryGetValue("vendor_id", out value)) result["Manufacturer"] = value;
            return result;
        }

        private static Dictionary<string, object> FromDmi(Dictionary<string, string> map)
        {
            const string dmi = "/sys/class/dmi/id";
            if (!Directory.Exists(dmi))
                return null;
            var result = new Dictionary<string, object>();
            foreach (var pair in map)
            {
                try
                {
                    string file = Path.Combine(dmi, pair.Value);
                    if (File.Exists(file))
                        result[pair.Key] = File.ReadAllText(file).Trim();
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
            return result;
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            int from = queryString.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            // Keeps only the first word after FROM. The selected properties and any WHERE clause
            // are ignored, unlike System.Management, which runs the whole WQL query.
            className = queryString.Substring(from + 6).Trim().Split(' ')[0];
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementClass(className).GetInstances();
        }
    }
}
