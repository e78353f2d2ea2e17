using System.Windows.Forms;

namespace WifiCredentialsLoader
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            // These must run before any window is created, so Main calls this first.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
