using System.Windows.Forms;

namespace Quametec.CashAudit.Installer;

/// <summary>The start-up configuration that newer .NET's Windows Forms template generates, for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
