// Stand-in for WMI (System.Management) on machines that are not Windows.
// It answers the WQL that CheatDetector.Server sends ("SELECT props FROM class [WHERE prop=value]")
// from this machine's own facts: /proc, /sys, /etc/os-release and its drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _props;

        internal ManagementObject(Dictionary<string, object> props) { _props = props; }

        public object this[string propertyName]
        {
            // An unknown property name gives null in this stub, unlike System.Management, which
            // throws a ManagementException.
            get { object v; return _props.TryGetValue(propertyName, out v) ? v : null; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }

        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }

        /// <summary>
        /// Dispose does nothing here, unlike System.Management, which releases the underlying WMI
        /// objects.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(_query, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*)'?)?", RegexOptions.IgnoreCase);
            List<ManagementObject> result = new List<ManagementObject>();
            // A class other than the four handled below gives an empty collection in this stub,
            // whereas WMI reports an invalid class with a ManagementException.
            foreach (Dictionary<string, object> props in Objects(m.Groups[1].Value))
            {
                if (m.Groups[2].Success && Convert.ToString(props[m.Groups[2].Value], CultureInfo.InvariantCulture) != m.Groups[3].Value.Trim()) continue;
                result.Add(new ManagementObject(props));
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose() { }

        private static List<Dictionary<string, object>> Objects(string className)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            if (className == "Win32_Processor")
            {
                string[] cpuinfo = File.ReadAllLines("/proc/cpuinfo");
                int logical = 0;
                string name = null, cores = null;
                foreach (string line in cpuinfo)
                {
                    if (line.StartsWith("processor")) logical++;
                    else if (name == null && line.StartsWith("model name")) name = Value(line);
                    else if (cores == null && line.StartsWith("cpu cores")) cores = Value(line);
                }
                double load = double.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[0], CultureInfo.InvariantCulture);
                list.Add(new Dictionary<string, object> {
                    { "Name", name }, { "NumberOfCores", uint.Parse(cores ?? logical.ToString()) },
                    { "NumberOfLogicalProcessors", (uint)logical },
                    { "LoadPercentage", (ushort)Math.Min(100, Math.Round(load * 100 / Math.Max(1, logical))) }
                });
            }
            else if (className == "Win32_OperatingSystem")
            {
                Dictionary<string, string> mem = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    mem[line.Substring(0, line.IndexOf(':'))] = Value(line).Split(' ')[0];
                string caption = null;
                foreach (string line in File.ReadAllLines("/etc/os-release"))
                    if (line.StartsWith("PRETTY_NAME=")) caption = line.Substring(12).Trim('"');
                double uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
                DateTime boot = DateTime.Now.AddSeconds(-uptime);
                TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(boot);
                list.Add(new Dictionary<string, object> {
                    { "Caption", caption }, { "Version", File.ReadAllText("/proc/sys/kernel/osrelease").Trim() },
                    { "LastBootUpTime", boot.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < TimeSpan.Zero ? "-" : "+") + ((int)Math.Abs(offset.TotalMinutes)).ToString("000") },
                    { "TotalVisibleMemorySize", ulong.Parse(mem["MemTotal"]) }, { "FreePhysicalMemory", ulong.Parse(mem["MemAvailable"]) }
                });
            }
            else if (className == "Win32_VideoController")
            {
                // PCI display controllers (class 0x03xxxx); the machine has no name database, so the name is its driver and PCI id
                foreach (string dev in Directory.Exists("/sys/bus/pci/devices") ? Directory.GetDirectories("/sys/bus/pci/devices") : new string[0])
                {
                    if (!File.ReadAllText(Path.Combine(dev, "class")).StartsWith("0x03")) continue;
                    string uevent = File.ReadAllText(Path.Combine(dev, "uevent"));
                    list.Add(new Dictionary<string, object> {
                        { "Name", (Regex.Match(uevent, @"DRIVER=(\S+)").Groups[1].Value + " PCI " + Regex.Match(uevent, @"PCI_ID=(\S+)").Groups[1].Value).Trim() }
                    });
                }
            }
            else if (className == "Win32_LogicalDisk")
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (!d.IsReady) continue;
                    list.Add(new Dictionary<string, object> {
                        { "DeviceID", d.Name }, { "DriveType", (int)d.DriveType },
                        { "FreeSpace", (ulong)d.TotalFreeSpace }, { "Size", (ulong)d.TotalSize }
                    });
                }
            }
            return list;
        }

        private static string Value(string line)
        {
            return line.Substring(line.IndexOf(':') + 1).Trim();
        }
    }

    public static class ManagementDateTimeConverter
    {
        // DMTF date-time: yyyyMMddHHmmss.ffffff followed by the UTC offset in minutes (+UUU or -UUU)
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
