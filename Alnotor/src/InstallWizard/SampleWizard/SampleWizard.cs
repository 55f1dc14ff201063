/*
 * Declares the downloadable file kinds, of which the platform package is the only one, and the
 * wizard page identifiers, listed from welcome and license through the selection steps to finish.
 */
using System.Windows;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using InstallWizard.SampleWizard;
using Alnotor.Infrastructure;

namespace InstallWizard.SampleWizard
{
    public enum DownloadFileType
    {
        MobileSmartsPlatform,
    }

    internal enum pages
    {
        Welcome,
        License,
        SelectGroupConfType,
        SelectProductConfType,
        SelectProductType,
        SelectWorkScheme,
        SelectTSDConnectionType,
        MobileSMARTS,
        Finish,
    }
}
