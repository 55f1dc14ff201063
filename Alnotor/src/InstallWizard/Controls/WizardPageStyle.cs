/*
 * Style choices for a wizard page: standard, welcome, finish or custom.
 */
using System.Windows.Forms;

namespace InstallWizard.Controls
{
    public enum WizardPageStyle
    {
        Standard,
        Welcome,
        Finish,
        Custom
    }
}
