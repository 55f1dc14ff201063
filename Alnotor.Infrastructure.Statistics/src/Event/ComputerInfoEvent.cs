/*
 * Collects a snapshot of the machine as storage records: OS and runtime details from Environment,
 * CPU, memory and OS data from WMI queries, installed .NET Framework versions from the registry,
 * start and creation timestamps, and optionally free and total space for each ready drive. GetData
 * yields the records lazily in a fixed order, so each probe runs while the caller enumerates, not
 * at construction. The WMI, registry and drive probes catch their own exceptions and return what
 * they have, so one failing source does not stop the rest. Send and SendOnlyComputerInfo create an
 * instance and hand it to Statistic.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alnotor.Infrastructure.Statistics.Storage;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Event
{
    public class ComputerInfoEvent : IAggregateEvent
    {
        /// <summary>
        /// Decides whether GetData ends with one "Drive" record per ready drive; the parameterless
        /// constructor keeps it on.
        /// </summary>
        private bool _withDriveInfo = true;
        public ComputerInfoEvent()
        {

        }
        public ComputerInfoEvent(bool withDriveInfo)
        {
            _withDriveInfo = withDriveInfo;
        }
        /// <summary>
        /// Not important, so by the IEvent contract it is not stored at once but goes through the
        /// main event processor.
        /// </summary>
        public bool Important
        {
            get
            {
                return false;
            }
        }

        public string Name
        {
            get
            {
                return "ComputerInfoEvent";
            }
        }

        /// <summary>
        /// An iterator: nothing is queried until enumeration, and enumerating twice queries the
        /// machine twice.
        /// </summary>
        public IEnumerable<IData> GetData()
        {
            yield return GetOSEnvironment();
            yield return GetProcessorInfo();
            yield return GetComputerInfo();
            yield return GetTotalMemory();
            yield return GetFrameworkInstalledVersions();
            yield return GetLastStartDate();
            yield return GetCreateDate();
            if (_withDriveInfo)
            {
                var drive = GetDriveInfo();
                foreach (var param in drive)
                {
                    // Each drive becomes its own record in the "Drive" table, keyed by the
                    // dictionary key, so the drive name is part of the Id.
                    var data = new DictionaryData("Drive", true);
                    data.Id = new IDField("Name", param.Key);
                    data.Add("Value", param.Value);
                    yield return data;
                }
            }
        }

        /// <summary>
        /// Maps each ready drive to "available/total" in megabytes; drives that are not ready are
        /// skipped, and an exception ends the scan and returns the entries added so far.
        /// </summary>
        Dictionary<string, object> GetDriveInfo()
        {
            var info = new Dictionary<string, object>();
            try
            {
                var lstDriveInfo = DriveInfo.GetDrives();
                foreach (var drive in lstDriveInfo)
                {
                    // Example: 1572864 bytes free of 3145728 gives the key "C:\(MB
                    // Avaliable/Total)" with the value "1.50/3.00".
                    if (drive.IsReady)
                        info.Add(drive.Name + "(MB Avaliable/Total)",
                            PerformanceInfoEvent.ConvertBytesToMegabytes(drive.AvailableFreeSpace).ToString("0.00") + "/" +
                            PerformanceInfoEvent.ConvertBytesToMegabytes(drive.TotalSize).ToString("0.00"));
                }
            }
            catch
            { }
            return info;
        }




        /// <summary>
        /// The "o" format writes the current local time as a round-trip ISO 8601 string.
        /// </summary>
        IData GetLastStartDate()
        {
            var data = new DictionaryData("ComputerInfo", true);
            data.Id = new IDField("Name", "LastStartDate");
            data.Add("Value", DateTime.Now.ToString("o"));
            return data;
        }

        /// <summary>
        /// Unlike the other records, it passes false where StoreLocalVar passes its replace flag;
        /// SQLiteFile.Add skips an existing row whose Replace is false, so the first recorded date
        /// is kept while LastStartDate is rewritten each time.
        /// </summary>
        IData GetCreateDate()
        {
            var data = new DictionaryData("ComputerInfo", false);
            data.Id = new IDField("Name", "CreateDate");
            data.Add("Value", DateTime.Now.ToString("o"));
            return data;
        }

        IData GetTotalMemory()
        {
            var data = new DictionaryData("ComputerInfo", true);
            data.Id = new IDField("Name", "TotalMemory");
            try
            {
                // The searcher and its result collection are disposed by the using blocks even
                // when the catch below swallows an exception.
                using (System.Management.ManagementObjectSearcher ObjSearcher = new System.Management.ManagementObjectSearcher("select * from Win32_ComputerSystem"))
                {
                    using System.Management.ManagementObjectCollection ObjCollection = ObjSearcher.Get();
                    foreach (System.Management.ManagementObject Obj in ObjCollection)
                    {
                        // Divides by 1048576 (1024 × 1024) and rounds to whole megabytes:
                        // 17179869184 bytes gives "16384 MB".
                        string Mem = System.Convert.ToString(System.Math.Round(System.Convert.ToDouble(Obj.Properties["TotalPhysicalMemory"].Value) / 1048576 + 0, 0)) + " MB";
                        data.Add("Value", Mem);
                    }
                }
            }
            catch
            { }
            return data;
        }

        /// <summary>
        /// Builds one line per property the OS object reports, skipping null properties; on an
        /// exception the record is returned without a Value field.
        /// </summary>
        IData GetComputerInfo()
        {
            var data = new DictionaryData("ComputerInfo", true);
            data.Id = new IDField("Name", "OS(WMI)");
            try
            {
                using (System.Management.ManagementObjectSearcher ObjSearcher = new System.Management.ManagementObjectSearcher("select * from Win32_OperatingSystem"))
                {

                    using System.Management.ManagementObjectCollection ObjCollection = ObjSearcher.Get();
                    string text = "";
                    foreach (System.Management.ManagementObject obj in ObjCollection)
                    {
                        if (obj["Caption"] != null)
                        {
                            text = text + "Operating System Name: " + obj["Caption"].ToString() + "\n";
                        }
                        if (obj["OSArchitecture"] != null)
                        {
                            text = text + "Operating System Architecture: " + obj["OSArchitecture"].ToString() + "\n";
                        }
                        if (obj["CSDVersion"] != null)
                        {
                            text = text + "Operating System Service Pack: " + obj["CSDVersion"].ToString() + "\n";
                        }
                    }
                    // Added after the loop, so an empty result set still stores an empty string.
                    data.Add("Value", text);
                }
            }
            catch
            { }
            return data;
        }

        /// <summary>
        /// Numbers processors from 1 in query order, for example "CPU1: name\nCPU2: name\n"; if any
        /// step throws, no Value is added.
        /// </summary>
        IData GetProcessorInfo()
        {
            var data = new DictionaryData("ComputerInfo", true);
            data.Id = new IDField("Name", "CPU");
            try
            {
                using (System.Management.ManagementObjectSearcher ObjSearcher = new System.Management.ManagementObjectSearcher("select * from Win32_Processor"))
                {

                    using System.Management.ManagementObjectCollection ObjCollection = ObjSearcher.Get();
                    string text = "";
                    int count = 1;
                    foreach (System.Management.ManagementObject obj in ObjCollection)
                    {
                        text += "CPU" + count++ + ": ";
                        text += obj["Name"].ToString();
                        text += "\n";
                    }
                    data.Add("Value", text);
                }
            }
            catch { }
            return data;
        }

        /// <summary>
        ///Checks whether the current process is 64-bit. 
        /// </summary>
        public static Boolean Is64Bit()
        {

            // IntPtr is 8 bytes only in a 64-bit process, so this reports the process, not the
            // operating system.
            if (IntPtr.Size == 8)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Uses only Environment, so there is no try block here.
        /// </summary>
        IData GetOSEnvironment()
        {
            var data = new DictionaryData("ComputerInfo", true);
            data.Id = new IDField("Name", "OS(Environment)");
            StringBuilder str = new StringBuilder(String.Empty);
            str.AppendFormat("Operation System:  {0}", Environment.OSVersion);
            str.Append("\n");
            str.AppendFormat("Framework:  {0}", Environment.Version);
            str.Append("\n");
            str.AppendFormat("ProcessorCount {0}", Environment.ProcessorCount);
            str.Append("\n");
            str.AppendFormat("Is64BitProcess {0}", Is64Bit());
            data.Add("Value", str);
            return data;
        }

        /// <summary>
        /// Lists .NET Framework versions found under the NDP registry key, one line per version,
        /// with a service pack suffix where one is recorded; on an exception the lines collected so
        /// far are still stored.
        /// </summary>
        IData GetFrameworkInstalledVersions()
        {
            var data = new DictionaryData("ComputerInfo", true);
            data.Id = new IDField("Name", "Frameworks");
            StringBuilder str = new StringBuilder(String.Empty);
            try
            {

                using (Microsoft.Win32.RegistryKey base_key = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, ""))
                using (Microsoft.Win32.RegistryKey installed_versions = base_key.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    foreach (string key_name in installed_versions.GetSubKeyNames())
                    {
                        // Only subkeys whose names start with "v" are version keys; other entries
                        // are ignored.
                        if (key_name.StartsWith("v"))
                        {
                            using var key = installed_versions.OpenSubKey(key_name);
                            string name = (string)key.GetValue("Version", "");
                            var sp = key.GetValue("SP", "").ToString();
                            var install = key.GetValue("Install", "").ToString();
                            // Example: "v2.0" with Version "2.0.1", SP "2" and Install "1" adds
                            // "v2.0  2.0.1  SP2".
                            if (install == "" && name != "") //no install info, must be later.
                                str.AppendLine(key_name + "  " + name);
                            else if (sp != "" && install == "1")
                            {
                                str.AppendLine(key_name + "  " + name + "  SP" + sp);
                            }
                            // A key that has its own Version is complete; only keys without one
                            // are searched one level deeper.
                            if (name != "")
                            {
                                continue;
                            }
                            // Sub-entries are reported as "key  subkey  version", with "  SP" plus
                            // the number when both SP and Install "1" are set.
                            foreach (string sub_key_name in key.GetSubKeyNames())
                            {
                                using Microsoft.Win32.RegistryKey sub_key = key.OpenSubKey(sub_key_name);
                                name = (string)sub_key.GetValue("Version", "");
                                if (name != "")
                                    sp = sub_key.GetValue("SP", "").ToString();
                                install = sub_key.GetValue("Install", "").ToString();
                                if (install == "") //no install info, must be later.
                                    str.AppendLine(key_name + "  " + name);
                                else if (sp != "" && install == "1")
                                {
                                    str.AppendLine(key_name + "  " + sub_key_name + "  " + name + "  SP" + sp);
                                }
                                else if (install == "1")
                                {
                                    str.AppendLine(key_name + "  " + sub_key_name + "  " + name);
                                }
                            }
                        }
                    }
                }
            }
            catch
            { }
            data.Add("Value", str);
            return data;
        }

        /// <summary>
        /// Full snapshot, drive records included.
        /// </summary>
        public static void Send()
        {
            Statistic.Instance.SendEvent(new ComputerInfoEvent(true));
        }
        /// <summary>
        /// Same snapshot without the drive records.
        /// </summary>
        public static void SendOnlyComputerInfo()
        {
            Statistic.Instance.SendEvent(new ComputerInfoEvent(false));
        }

        /// <summary>
        /// Keeps the event it is called on and discards the earlier one of the same Name, so the
        /// newest snapshot wins.
        /// </summary>
        public IAggregateEvent Aggregate(IAggregateEvent data)
        {
            return this;
        }
    }
}
