// Stand-in for WMI (System.Management), whose searcher Mono does not implement. Mono loads an
// assembly of this name from the program's folder before its own. It holds only the members that
// VolumeHelper calls and answers its three queries from the simulated machine of the drive file
// named by FENLENO_DRIVES (stubs/drives.txt): a disk drive for each drive with a disk_number, of
// disk_size bytes (no Size without it, as for a removable drive with no media); a partition for
// each of its volume= lines; that partition's logical disk, whose DeviceID is the volume's mount
// point on this machine.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException here, unlike System.Management,
            // which throws ManagementException.
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }

            /// <summary>
            /// Releases nothing here, unlike System.Management, whose enumerator frees its WMI
            /// objects.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementBaseObject>();
            var disks = ReadDrives().Where(drive => drive.ContainsKey("disk_number")).ToList();
            Match associators = Regex.Match(queryString, @"^ASSOCIATORS OF \{(\w+)\.DeviceID='([^']*)'\} WHERE AssocClass=(\w+)$");

            // Only these three query texts are answered, and they must match exactly. Any other
            // query throws NotSupportedException, unlike System.Management, which passes any WQL
            // query to WMI.
            if (queryString == "SELECT * FROM Win32_DiskDrive")
            {
                foreach (var disk in disks)
                {
                    objects.Add(Object(DiskDriveId(disk), "Size", disk.ContainsKey("disk_size") ? (object)UInt64.Parse(disk["disk_size"][0]) : null));
                }
            }
            else if (associators.Success && associators.Groups[3].Value == "Win32_DiskDriveToDiskPartition")
            {
                foreach (var disk in disks.Where(disk => DiskDriveId(disk) == associators.Groups[2].Value))
                {
                    for (int k = 0; disk.ContainsKey("volume") && k < disk["volume"].Count; k++)
                    {
                        objects.Add(Object(String.Format("Disk #{0}, Partition #{1}", disk["disk_number"][0], k)));
                    }
                }
            }
            else if (associators.Success && associators.Groups[3].Value == "Win32_LogicalDiskToPartition")
            {
                Match partition = Regex.Match(associators.Groups[2].Value, @"^Disk #(\d+), Partition #(\d+)$");
                foreach (var disk in disks.Where(disk => partition.Success && disk["disk_number"][0] == partition.Groups[1].Value))
                {
                    int k = Int32.Parse(partition.Groups[2].Value);
                    if (disk.ContainsKey("volume") && k < disk["volume"].Count)
                    {
                        objects.Add(Object(disk["volume"][k]));
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Query not supported by the WMI stand-in: " + queryString);
            }
            return new ManagementObjectCollection(objects);
        }

        private static string DiskDriveId(Dictionary<string, List<string>> disk)
        {
            return @"\\.\PHYSICALDRIVE" + disk["disk_number"][0];
        }

        private static ManagementObject Object(string deviceId, string key = null, object value = null)
        {
            var properties = new Dictionary<string, object> { { "DeviceID", deviceId } };
            if (key != null)
            {
                properties[key] = value;
            }
            return new ManagementObject(properties);
        }

        // One dictionary a [section] of the drive file: each key with its values in file order.
        private static List<Dictionary<string, List<string>>> ReadDrives()
        {
            var drives = new List<Dictionary<string, List<string>>>();
            string path = Environment.GetEnvironmentVariable("FENLENO_DRIVES");
            if (path == null || !File.Exists(path))
            {
                return drives;
            }
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    drives.Add(new Dictionary<string, List<string>>());
                }
                else if (!line.StartsWith("#") && eq > 0 && drives.Count > 0)
                {
                    string key = line.Substring(0, eq);
                    if (!drives.Last().ContainsKey(key))
                    {
                        drives.Last()[key] = new List<string>();
                    }
                    drives.Last()[key].Add(line.Substring(eq + 1));
                }
            }
            return drives;
        }
    }
}
