/*
 * Collects hardware, operating system and .NET Framework facts, and reports them as one aggregate
 * statistics event whose data is a series of rows in the ComputerInfo table, each keyed by Name.
 * GetData yields seven rows in a fixed order, and each row is built by a private helper that reads
 * WMI, the Environment class or the registry. The WMI and registry helpers swallow any exception
 * and return their row without a Value. Send hands the whole event to the shared Statistic
 * instance. SendYandexMetricaEvent walks the same rows and sends each one as a separate Yandex
 * Metrica event.
 */
namespace WH15.InstallWizard.Statistics
{
    using Alnotor.Infrastructure.Statistics;
    using Alnotor.Infrastructure.Statistics.Event;
    using Alnotor.Infrastructure.Statistics.Storage;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Management;
    using System.Text;

    /// <summary>
    /// Sends data about computer 
    /// </summary>
    public class ComputerInfoEvent : IAggregateEvent
    {
        public bool Important => false;
        public string Name => "ComputerInfoEvent";

        /// <summary>
        /// Rows are produced lazily, so each query runs only when a consumer reaches that row.
        /// Enumerating twice queries twice and stamps new dates.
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
        }

        /// <summary>
        /// Every field is stored under the row's Id value, not under the field name. For example,
        /// the CPU row with one Value field becomes a record holding CPU mapped to the processor
        /// text.
        /// </summary>
        private static YandexMetricaData ConvertFromIData(IData data)
        {
            var result = new YandexMetricaData(data.Table);
            foreach (var field in data.Fields)
            {
                result.Add(data.Id.Value.ToString(), field.Value.ToString());
            }

            return result;
        }

        /// <summary>
        /// Builds a fresh event and sends each of its rows as its own Yandex Metrica event, rather
        /// than as one aggregate as Send does.
        /// </summary>
        public static void SendYandexMetricaEvent()
        {
            var computerInfoEvent = new ComputerInfoEvent();
            foreach (var metricaData in computerInfoEvent.GetData())
            {
                var yMetricaEvent = new YandexMetricaEvent(ConvertFromIData(metricaData), true);
                Statistic.Instance.SendEvent(yMetricaEvent);
            }
        }

        /// <summary>
        /// Stamps the current local time in the round-trip "o" format, which keeps the offset. It
        /// differs from GetCreateDate only in using the default DictionaryData constructor.
        /// </summary>
        private IData GetLastStartDate()
        {
            var lastStartDate = new DictionaryData("ComputerInfo")
            {
                Id = new IDField("Name", "LastStartDate"),
            };
            lastStartDate.Add("Value", DateTime.Now.ToString("o"));
            return lastStartDate;
        }

        private IData GetCreateDate()
        {
            // The false second argument is the only thing that sets this row apart from
            // LastStartDate.
            var createDate = new DictionaryData("ComputerInfo", false)
            {
                Id = new IDField("Name", "CreateDate"),
            };
            createDate.Add("Value", DateTime.Now.ToString("o"));
            return createDate;
        }

        private IData GetTotalMemory()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "TotalMemory");
            // Any WMI failure is swallowed, and the row is still returned without a Value.
            try
            {
                using (var insSearch = new ManagementObjectSearcher("select * from Win32_ComputerSystem"))
                {
                    foreach (var ins in insSearch.Get())
                    {
                        // TotalPhysicalMemory is in bytes, so dividing by 1024*1024 and rounding
                        // to whole units gives megabytes. For example, 8589934592 bytes becomes
                        // "8192 MB".
                        var megs_physical = Convert.ToString(Math.Round(Convert.ToDouble(ins.Properties["TotalPhysicalMemory"].Value) / (1024 * 1024), 0)) + " MB";
                        data.Add("Value", megs_physical);
                    }
                }
            }
            catch
            {

            }
            return data;
        }

        /// <summary>
        /// Joins the caption, architecture and service pack of each Win32_OperatingSystem instance
        /// into one newline-separated text. Properties that WMI returns as null are left out of the
        /// text.
        /// </summary>
        private IData GetComputerInfo()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "OS(WMI)");
            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
                {
                    var text = "";

                    foreach (ManagementObject mo in searcher.Get())
                    {
                        if (mo["Caption"] != null)
                            text += "Operating System Name: " + mo["Caption"].ToString() + "\n";

                        if (mo["OSArchitecture"] != null)
                            text += "Operating System Architecture: " + mo["OSArchitecture"].ToString() + "\n";

                        if (mo["CSDVersion"] != null)
                            text += "Operating System Service Pack: " + mo["CSDVersion"].ToString() + "\n";
                    }
                    data.Add("Value", text);
                }
            }
            catch { }

            return data;
        }

        private IData GetProcessorInfo()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "CPU");
            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_Processor"))
                {
                    var text = "";
                    var num = 1;

                    // Each processor instance gets a 1-based label, so two processors give "CPU1:
                    // name" and "CPU2: name" on separate lines.
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        text += "CPU" + (num++).ToString() + ": ";
                        text += mo["Name"].ToString();
                        text += "\n";
                    }

                    data.Add("Value", text);
                }
            }
            catch { }

            return data;
        }

        /// <summary>
        /// IntPtr.Size is 8 only in a 64-bit process, so this reports the bitness of the process,
        /// not of the OS. A 32-bit process on 64-bit Windows gets false.
        /// </summary>
        public static bool Is64Bit()
        {
            if (IntPtr.Size == 8) // 64-bit
                return true;

            return false;
        }

        /// <summary>
        /// Reads only Environment properties, so unlike the WMI helpers it has no try block.
        /// Environment.Version gives the running CLR version, while the installed Framework
        /// releases come from GetFrameworkInstalledVersions.
        /// </summary>
        private IData GetOSEnvironment()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "OS(Environment)");
            var sb = new StringBuilder(string.Empty);
            sb.AppendFormat("Operation System:  {0}", Environment.OSVersion);
            sb.Append("\n");
            sb.AppendFormat("Framework:  {0}", Environment.Version);
            sb.Append("\n");
            sb.AppendFormat("ProcessorCount {0}", Environment.ProcessorCount);
            sb.Append("\n");
            sb.AppendFormat("Is64BitProcess {0}", Is64Bit());
            data.Add("Value", sb);

            return data;
        }

        /// <summary>
        /// Walks the subkeys starting with "v" under the NDP setup key. A version key with its own
        /// Version value is reported directly; otherwise each of its subkeys, such as Client and
        /// Full, is reported on its own line.
        /// </summary>
        private IData GetFrameworkInstalledVersions()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "Frameworks");
            var sb = new StringBuilder(string.Empty);
            try
            {
                // An empty machine name makes OpenRemoteBaseKey open the local machine's
                // HKEY_LOCAL_MACHINE.
                using var regBuildKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "");
                using (var ndpKey = regBuildKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    foreach (var versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        if (versionKeyName.StartsWith("v"))
                        {
                            using var versionKey = ndpKey.OpenSubKey(versionKeyName);
                            var version = (string) versionKey.GetValue("Version", "");
                            var sp      = versionKey.GetValue("SP", "").ToString();
                            var install = versionKey.GetValue("Install", "").ToString();
                            // A key with a Version but no Install value is listed as its name and
                            // version. An installed key with a service pack also gets SP, as in
                            // "v3.5  3.5.30729.4926  SP1". An installed key with a version but no
                            // SP is not listed here.
                            if (install == "" && version != "")
                            {
                                sb.AppendLine(versionKeyName + "  " + version);
                            }
                            else if (sp != "" && install == "1")
                            {
                                sb.AppendLine(versionKeyName + "  " + version + "  SP" + sp);
                            }

                            // Only keys without their own Version value fall through to the subkey
                            // scan.
                            if (version != "") continue;

                            foreach (var subKeyName in versionKey.GetSubKeyNames())
                            {
                                using var subKey = versionKey.OpenSubKey(subKeyName);
                                version = (string) subKey.GetValue("Version", "");
                                // SP is refreshed only when the subkey has a Version, so a subkey
                                // without one keeps the SP value left from before.
                                if (version != "") sp = subKey.GetValue("SP", "").ToString();
                                install = subKey.GetValue("Install", "").ToString();
                                // A subkey without an Install value prints only the parent name
                                // and version. An installed subkey prints the parent, the subkey
                                // and the version, plus SP when one is known.
                                if (install == "")
                                {
                                    sb.AppendLine(versionKeyName + "  " + version);
                                }

                                else if (sp != "" && install == "1")
                                {
                                    sb.AppendLine(versionKeyName + "  " + subKeyName + "  " + version + "  SP" + sp);
                                }
                                else if (install == "1")
                                {
                                    sb.AppendLine(versionKeyName + "  " + subKeyName + "  " + version);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            data.Add("Value", sb);

            return data;

        }

        public static void Send()
        {
            Statistic.Instance.SendEvent(new ComputerInfoEvent());
        }

        /// <summary>
        /// Ignores the incoming event and returns this instance.
        /// </summary>
        public IAggregateEvent Aggregate(IAggregateEvent data)
        {
            return this;
        }
    }
}
