// Stand-in for System.Management (WMI) under Mono, whose WMI queries all throw
// NotImplementedException. Only the members the project's code uses, answered from this machine's
// own data:
//   Win32_Processor.ProcessorId   - from /proc/cpuinfo: the CPUID feature flags (EDX) and signature
//                                   (EAX) as Windows shows them on x86, the MIDR fields on ARM
//                                   (the key of the launcher's AesEncryption of the share password);
//   Win32_MappedLogicalDisk       - the network mounts of /proc/mounts: Name = mount point,
//                                   ProviderName = remote source (CommonServices' mapped-drive lookup).
// Any other class fails with ManagementException "Invalid class", as WMI answers for a class it
// lacks. Conditions: only "property = 'value'". Mono loads this assembly from the application folder
// before its own (the build copies it there, see IstaLauncherCore.csproj); .NET on Windows keeps
// loading the real one.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ObjectQuery
    {
        internal string ClassName;
        internal string Condition;
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string className, string condition, string[] selectedProperties)
        {
            ClassName = className;
            Condition = condition;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly string[] EdxFlags =
            "fpu vme de pse tsc msr pae mce cx8 apic - sep mtrr pge mca cmov pat pse36 pn clflush - dts acpi mmx fxsr sse sse2 ss ht tm ia64 pbe".Split(' ');

        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString)
        {
            var match = Regex.Match(queryString ?? string.Empty, @"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            query = new ObjectQuery { ClassName = match.Groups[1].Value, Condition = match.Groups[2].Success ? match.Groups[2].Value : null };
        }

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            IEnumerable<Dictionary<string, object>> instances;
            switch (query.ClassName.ToLowerInvariant())
            {
                case "win32_processor":
                    instances = new[] { Processor() };
                    break;
                case "win32_mappedlogicaldisk":
                    instances = File.ReadAllLines("/proc/mounts").Select(line => line.Split(' '))
                        .Where(fields => Regex.IsMatch(fields[2], "^(cifs|smb3|smbfs|nfs4?)$"))
                        .Select(fields => Instance("Name", fields[1], "ProviderName", fields[0]));
                    break;
                default:
                    throw new ManagementException("Invalid class");
            }

            if (!string.IsNullOrEmpty(query.Condition))
            {
                var condition = Regex.Match(query.Condition, @"^\s*(\w+)\s*=\s*'((?:[^'\\]|\\.)*)'\s*$");
                if (!condition.Success)
                {
                    throw new ManagementException("Invalid query");
                }

                var value = Regex.Unescape(condition.Groups[2].Value);
                instances = instances.Where(instance => instance.TryGetValue(condition.Groups[1].Value, out var actual) &&
                                                        string.Equals(actual as string, value, StringComparison.OrdinalIgnoreCase));
            }

            return new ManagementObjectCollection(instances.Select(instance => new ManagementBaseObject(instance)).ToList());
        }

        public void Dispose()
        {
        }

        private static Dictionary<string, object> Instance(params object[] namesAndValues)
        {
            var instance = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                instance[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }

            return instance;
        }

        /// <summary>
        /// The first processor of /proc/cpuinfo.
        /// </summary>
        private static Dictionary<string, object> Processor()
        {
            var cpu = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.None)[0].Split('\n')
                .Select(line => line.Split(new[] { ':' }, 2)).Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0].Trim()).ToDictionary(group => group.Key, group => group.First()[1].Trim());
            string id = null;
            if (cpu.ContainsKey("cpu family"))
            {
                int family = int.Parse(cpu["cpu family"]), model = int.Parse(cpu["model"]), stepping = int.Parse(cpu["stepping"]);
                var signature = stepping | (model & 0xF) << 4 | Math.Min(family, 15) << 8 | (model >> 4) << 16 | Math.Max(family - 15, 0) << 20;
                var flags = cpu["flags"].Split(' ');
                var features = Enumerable.Range(0, 32).Where(bit => flags.Contains(EdxFlags[bit])).Aggregate(0u, (sum, bit) => sum | 1u << bit);
                id = features.ToString("X8") + signature.ToString("X8");
            }
            else if (cpu.ContainsKey("CPU part"))
            {
                Func<string, int> field = key => Convert.ToInt32(cpu[key], cpu[key].StartsWith("0x") ? 16 : 10);
                id = (field("CPU implementer") << 24 | field("CPU variant") << 20 | field("CPU architecture") << 16 | field("CPU part") << 4 | field("CPU revision")).ToString("X8");
            }

            return id == null ? Instance() : Instance("ProcessorId", id);
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                if (!properties.TryGetValue(propertyName, out var value))
                {
                    throw new ManagementException("Not found");
                }

                return value;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly IList<ManagementBaseObject> objects;

        internal ManagementObjectCollection(IList<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly IEnumerator<ManagementBaseObject> inner;

            internal ManagementObjectEnumerator(IEnumerator<ManagementBaseObject> inner)
            {
                this.inner = inner;
            }

            public ManagementBaseObject Current
            {
                get { return inner.Current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return inner.MoveNext();
            }

            public void Reset()
            {
                inner.Reset();
            }

            public void Dispose()
            {
                inner.Dispose();
            }
        }
    }
}
