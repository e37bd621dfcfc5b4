using System.Windows.Forms;

namespace AutoBak2
{
    /// <summary>
    /// The application setup that the newer WinForms designer generates, written out for net48.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
