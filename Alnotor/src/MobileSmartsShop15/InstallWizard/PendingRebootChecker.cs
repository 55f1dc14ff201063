/*
 * Reports whether Windows has a reboot pending by checking two markers under HKEY_LOCAL_MACHINE: a
 * SystemUpdateOnBoot integer equal to 1, or the presence of the Windows Update RebootRequired key
 * in either registry view. Any exception reads as no reboot pending.
 */
using System;
using Microsoft.Win32;

namespace MobileSmartsShop15.InstallWizard
{
    public class PendingRebootChecker
    {
        public static bool IsRebootPending()
        {
            try
            {
                using RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager");

                if (key != null)
                {
                    object value = key.GetValue("SystemUpdateOnBoot");

                    // A value stored as another type, such as the string "1", does not count.
                    if (value != null && value is int && (int)value == 1)
                    {
                        return true;
                    }
                }

                RegistryAccessEx reg = new RegistryAccessEx();
                if (reg.FindKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired"))
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
