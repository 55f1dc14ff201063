/*
 * Carries an update check's outcome: a state value together with the version description record
 * produced by CheckUpdate.
 */
namespace Alnotor.Infrastructure
{
    public enum CheckUpdateState
    {
        None,
        UpdateAvailable,
        UpdateUnAvailable,
    }

    public class CheckUpdateStatus
    {
        public CheckUpdateState State { get; set; }
        public CheckUpdate.SoftwareVersionDescription SoftwareVersionDescription { get; set; }
    }
}
