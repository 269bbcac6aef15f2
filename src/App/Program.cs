using System;
using System.Windows.Forms;
using PCHealthCheck.Core;

namespace PCHealthCheck.App
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppPaths paths = AppPaths.Default();
            Log.FilePath = paths.LogFile;
            Settings settings = Settings.Load(paths);
            // Disposing the engine runs its Shutdown, which cancels and waits for what is still running.
            using (Engine engine = new Engine(paths, settings))
            {
                Application.Run(new MainForm(engine));
            }
        }
    }
}
