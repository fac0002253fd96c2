/*
 * Lists the volumes on one drive, followed by a final entry for its unallocated space. The native
 * library maps the identifier to a disk number. WMI then supplies that physical drive's total size
 * and walks from the drive to its partitions to their logical disks. DriveInfo reads each volume's
 * sizes, which are converted to gigabytes of 10^9 bytes. Each step is also echoed to the console.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;

namespace TalvoNo
{
    class VolumeHelper
    {
        public static List<VolumeInfo> GetVolumeInformation(string identifier)
        {
            DeviceData device = new DeviceData();
            Yadl.GetDeviceData(ref device, identifier);
            List<VolumeInfo> volumeInfoList = new List<VolumeInfo>();
            // An empty device path skips every WMI query and yields an empty list, with no
            // unallocated entry.
            if (!device.device_path.Equals(""))
            {
                Console.WriteLine(String.Format("Disk Number: {0}", device.disk_number));

                // Builds the same form as Win32_DiskDrive.DeviceID (disk number 1 gives
                // \\.\PHYSICALDRIVE1), so both the string comparison and the association query
                // below can match it.
                string physicalDriveName = String.Format(@"\\.\PHYSICALDRIVE{0}", device.disk_number);
                Console.WriteLine("Physical drive name we are looking for: " + physicalDriveName);

                Double diskSize = 0;
                // Query WMI for the Total Size
                ManagementObjectSearcher searcherTotalSize = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                // Walks every disk drive and keeps the size of the one whose DeviceID matches; if
                // none matches, diskSize stays 0.
                foreach (ManagementObject wmi_HD in searcherTotalSize.Get())
                {
                    string physicalDriveNameTemp = wmi_HD["DeviceID"].ToString();
                    if (physicalDriveName.Equals(physicalDriveNameTemp))
                    {
                        diskSize = Convert.ToDouble(wmi_HD["Size"]);
                        Console.WriteLine(String.Format("Total Disk Size is: {0}", diskSize));
                    }
                }

                // Query WMI for the extra fields
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + physicalDriveName + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition");

                // Two-level association walk: each partition of the drive, then each logical disk
                // on that partition. A partition with no logical disk adds no entry.
                foreach (ManagementObject mo in searcher.Get())
                {
                    ManagementObjectSearcher volInfoSearch = new ManagementObjectSearcher(String.Format("ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} WHERE AssocClass=Win32_LogicalDiskToPartition", mo["DeviceID"]));
                    foreach (ManagementObject mo2 in volInfoSearch.Get())
                    {
                        // The replace strips a trailing colon-backslash if one is present, leaving
                        // a form such as C: that DriveInfo accepts.
                        string driveLetter = mo2["DeviceID"].ToString().Replace(":\\", "");
                        Console.WriteLine("\tLogical Disk: {0}", driveLetter);
                        DriveInfo vinfo = new DriveInfo(driveLetter);
                        VolumeInfo driveInfoEntry = new VolumeInfo();
                        Console.WriteLine("Name: " + vinfo.Name.Replace(":\\", ""));
                        Console.WriteLine(String.Format("Drive Type: {0}", vinfo.DriveType));
                        Console.WriteLine(String.Format("Root Directory: {0}", vinfo.RootDirectory));
                        // A drive that is not ready still gets an entry, but every field keeps its
                        // default and its size is not subtracted from diskSize.
                        if (vinfo.IsReady)
                        {
                            Console.WriteLine("Volume Label: " + vinfo.VolumeLabel);
                            Console.WriteLine("Drive Format: " + vinfo.DriveFormat);
                            // Byte counts are divided by 10^9, so 500,107,862,016 bytes reports as
                            // about 500.1 GB.
                            double totalSize = vinfo.TotalSize / 1000000000.0;
                            double availableSpace = vinfo.AvailableFreeSpace / 1000000000.0;
                            double totalFreeSpace = vinfo.TotalFreeSpace / 1000000000.0;
                            // Used space is total minus the space available to the current user,
                            // so space held back by quotas counts as used; TotalFreeSpace is
                            // reported but takes no part in this.
                            double usedSpace = totalSize - availableSpace;
                            // Subtracts each ready volume's byte size from the disk size, and the
                            // remainder after the loops is reported as unallocated. For example, a
                            // 1,000,000,000,000-byte disk with one 999,000,000,000-byte volume
                            // leaves 1,000,000,000 bytes, or 1 GB.
                            diskSize -= vinfo.TotalSize;
                            Console.WriteLine(String.Format("Size: {0} GB", totalSize));
                            Console.WriteLine(String.Format("Available: {0} GB", availableSpace));
                            Console.WriteLine(String.Format("Total Free Space: {0} GB", totalFreeSpace));
                            Console.WriteLine(String.Format("Used: {0} GB", usedSpace));
                            Console.WriteLine(String.Format("Unallocated Space Remaining: {0} GB\n\n", diskSize / 1000000000.0));
                            driveInfoEntry.letter = vinfo.Name.Replace(":\\", "");
                            driveInfoEntry.label = vinfo.VolumeLabel;
                            driveInfoEntry.format = vinfo.DriveFormat;
                            driveInfoEntry.totalSpace = totalSize;
                            driveInfoEntry.availableSpace = availableSpace;
                            driveInfoEntry.totalFreeSpace = totalFreeSpace;
                            driveInfoEntry.usedSpace = usedSpace;
                        }
                        volumeInfoList.Add(driveInfoEntry);
                    }
                }
                // Appended whenever the device path is non-empty, even if the remainder is zero.
                // If no disk size was found, the remainder can be below zero.
                VolumeInfo unallocatedSpace = new VolumeInfo();
                unallocatedSpace.letter = "";
                unallocatedSpace.label = "Unallocated";
                unallocatedSpace.format = "";
                unallocatedSpace.totalSpace = diskSize / 1000000000.0;
                unallocatedSpace.availableSpace = diskSize / 1000000000.0;
                unallocatedSpace.totalFreeSpace = diskSize / 1000000000.0;
                // Nothing is used in unallocated space, so the total, available and free figures
                // all equal the remainder in GB.
                unallocatedSpace.usedSpace = 0;
                volumeInfoList.Add(unallocatedSpace);
                return volumeInfoList;

            }
            else
            {
                return new List<VolumeInfo>();
            }
        }
    }
}
